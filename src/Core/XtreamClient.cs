/*
 * Talks to a player_api.php server. Every request carries the username and password in its query,
 * and the JSON reply is checked for a refused login. Replies are then mapped to Category, Channel,
 * Vod, Episode, Programme and Account records. Stream addresses for live, movie, episode and
 * timeshift playback are built locally from Base, the account and the stream id, not asked from
 * the server.
 */
using System.Text;
using System.Text.Json;

namespace ObdaRix.Core;

/// <summary>Klient API Xtream Codes (player_api.php).</summary>
public class XtreamClient
{
    /// <summary>scheme://host:port of the server, without a path.</summary>
    public string Base { get; }
    public string User { get; }
    public string Pass { get; }

    public XtreamClient(string url, string username, string password)
    {
        Base = new Uri(url).GetLeftPart(UriPartial.Authority);
        User = username;
        Pass = password;
    }

    /// <summary>A get.php-style M3U URL carries the account in its query; any other URL gives null.</summary>
    public static XtreamClient? FromM3uUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        // Each pair is split on its first '='. A key given twice keeps its first value, and a key
        // without '=' gets an empty value. Only values are unescaped, not keys.
        var q = u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(kv => kv.Split('=', 2))
            .GroupBy(kv => kv[0])
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().ElementAtOrDefault(1) ?? ""));
        // Both values must be non-empty, so "?username=a&password=" gives null.
        return q.GetValueOrDefault("username") is { Length: > 0 } user && q.GetValueOrDefault("password") is { Length: > 0 } pass
            ? new XtreamClient(url, user, pass) : null;
    }

    private async Task<JsonElement> Api(string query, CancellationToken ct)
    {
        // query is appended as given, so callers start it with '&' and escape their own values, as
        // VodInfo and SeriesInfo do with the id.
        var body = await Http.Get($"{Base}/player_api.php?username={Uri.EscapeDataString(User)}&password={Uri.EscapeDataString(Pass)}{query}", ct);
        using var doc = JsonDocument.Parse(body);
        // Clone copies the root out of the document's pooled memory, so the element stays valid
        // after the using disposes doc.
        var root = doc.RootElement.Clone();
        // The provider refuses a wrong account with user_info.auth = 0.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("user_info", out var ui) && !ui.B("auth"))
            throw new InvalidOperationException("Serwer odrzucił login lub hasło");
        return root;
    }

    /// <summary>
    /// EnumerateArray throws InvalidOperationException when the reply is not a JSON array, e.g. an
    /// object.
    /// </summary>
    private async Task<List<JsonElement>> List(string action, CancellationToken ct) =>
        (await Api("&action=" + action, ct)).EnumerateArray().ToList();

    private async Task<List<Category>> Cats(string action, CancellationToken ct) =>
        (await List(action, ct)).Select(c => new Category(c.S("category_id"), c.S("category_name"))).ToList();

    public Task<List<Category>> LiveCategories(CancellationToken ct = default) => Cats("get_live_categories", ct);
    public Task<List<Category>> VodCategories(CancellationToken ct = default) => Cats("get_vod_categories", ct);
    public Task<List<Category>> SeriesCategories(CancellationToken ct = default) => Cats("get_series_categories", ct);

    /// <summary>
    /// The extension follows Prefs.LiveFormat at call time, so after a format change the channel
    /// list must be fetched again to get new URLs.
    /// </summary>
    public async Task<List<Channel>> LiveStreams(CancellationToken ct = default) =>
        (await List("get_live_streams", ct)).Select(s => new Channel(
            s.S("stream_id"), s.I("num"), s.S("name"), s.S("stream_icon"),
            $"{Base}/live/{User}/{Pass}/{s.S("stream_id")}.{Prefs.LiveFormat}",
            s.S("category_id"), s.S("epg_channel_id"), s.B("tv_archive"))).ToList();

    /// <summary>
    /// An added value that does not parse as a whole number becomes 0.
    /// </summary>
    public async Task<List<Vod>> VodStreams(CancellationToken ct = default) =>
        (await List("get_vod_streams", ct)).Select(s => new Vod(
            s.S("stream_id"), s.S("name"), s.S("stream_icon"), s.S("category_id"),
            $"{Base}/movie/{User}/{Pass}/{s.S("stream_id")}.{s.S("container_extension", "mp4")}",
            s.S("rating"), s.S("year"), s.S("plot"), long.TryParse(s.S("added"), out var a) ? a : 0)).ToList();

    /// <summary>
    /// Series entries get an empty stream URL because episodes come per show from SeriesInfo. Their
    /// year is cut from releaseDate.
    /// </summary>
    public async Task<List<Vod>> Series(CancellationToken ct = default) =>
        (await List("get_series", ct)).Select(s => new Vod(
            s.S("series_id"), s.S("name"), s.S("cover"), s.S("category_id"), "",
            s.S("rating"), Year(s.S("releaseDate")), s.S("plot"),
            long.TryParse(s.S("last_modified"), out var a) ? a : 0)).ToList();

    /// <summary>
    /// Takes the first four characters, e.g. "2019-05-01" gives "2019". Anything shorter gives an
    /// empty string.
    /// </summary>
    private static string Year(string date) => date.Length >= 4 ? date[..4] : "";

    // Providers send backdrop_path as a list or as one string.
    private static string Backdrop(JsonElement i) =>
        i.TryGetProperty("backdrop_path", out var b) && b.ValueKind == JsonValueKind.Array
            ? b.EnumerateArray().Select(x => x.GetString() ?? "").FirstOrDefault(x => x != "") ?? ""
            : i.S("backdrop_path");

    /// <summary>
    /// seasons is null for movies and filled for series. When the reply has no info, callers pass a
    /// default element whose ValueKind is Undefined.
    /// </summary>
    private static VodInfo Info(JsonElement i, SortedDictionary<int, List<Episode>>? seasons) => new(
        i.S("plot", i.S("description")), i.S("cast"), i.S("director"), i.S("genre"),
        i.S("releasedate", i.S("releaseDate")), i.S("duration"), i.S("rating"),
        Backdrop(i), i.S("youtube_trailer"), seasons);

    public async Task<VodInfo> VodInfo(string id)
    {
        // The token is default, so this request cannot be cancelled by the caller.
        var root = await Api("&action=get_vod_info&vod_id=" + Uri.EscapeDataString(id), default);
        return Info(root.TryGetProperty("info", out var i) ? i : default, null);
    }

    public async Task<VodInfo> SeriesInfo(string id)
    {
        var root = await Api("&action=get_series_info&series_id=" + Uri.EscapeDataString(id), default);
        // SortedDictionary keeps the seasons in ascending number order.
        var seasons = new SortedDictionary<int, List<Episode>>();
        if (root.TryGetProperty("episodes", out var eps) && eps.ValueKind == JsonValueKind.Object)
            foreach (var season in eps.EnumerateObject())
            {
                // Season keys that are not integers are skipped.
                if (!int.TryParse(season.Name, out var n)) continue;
                seasons[n] = season.Value.EnumerateArray().Select(e =>
                {
                    var info = e.TryGetProperty("info", out var x) ? x : default;
                    // The season number comes from the key of the enclosing object, not from the
                    // episode itself. Episodes are then ordered by their number within the season.
                    return new Episode(e.S("id"), e.S("title"), n, e.I("episode_num"),
                        $"{Base}/series/{User}/{Pass}/{e.S("id")}.{e.S("container_extension", "mp4")}",
                        info.S("movie_image"), info.S("plot"), info.S("duration"));
                }).OrderBy(e => e.Number).ToList();
            }
        return Info(root.TryGetProperty("info", out var i) ? i : default, seasons);
    }

    /// <summary>get_simple_data_table: title and description come base64-encoded.</summary>
    public async Task<List<Programme>> Epg(string streamId, CancellationToken ct)
    {
        var root = await Api("&action=get_simple_data_table&stream_id=" + Uri.EscapeDataString(streamId), ct);
        // A reply without an epg_listings array gives an empty list instead of throwing.
        if (!root.TryGetProperty("epg_listings", out var l) || l.ValueKind != JsonValueKind.Array) return [];
        // Programmes are sorted by start time. An unreadable timestamp gives DateTime.MinValue,
        // which sorts first.
        return l.EnumerateArray().Select(p => new Programme(
            Base64(p.S("title")), Base64(p.S("description")),
            Unix(p.S("start_timestamp")) ?? DateTime.MinValue, Unix(p.S("stop_timestamp")) ?? DateTime.MinValue,
            p.B("has_archive"))).OrderBy(p => p.Start).ToList();
    }

    private static string Base64(string s)
    {
        // Text that is not valid base64 is returned unchanged.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch (FormatException) { return s; }
    }

    /// <summary>
    /// Converts seconds since 1970 to local time. Zero, negative or unparsable input gives null,
    /// and a value past year 9999 throws ArgumentOutOfRangeException.
    /// </summary>
    private static DateTime? Unix(string s) =>
        long.TryParse(s, out var t) && t > 0 ? DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime : null;

    public async Task<Account> AccountInfo()
    {
        // GetProperty throws KeyNotFoundException when user_info is missing. A refused login has
        // already thrown inside Api.
        var u = (await Api("", default)).GetProperty("user_info");
        return new Account(u.S("status"), Unix(u.S("exp_date")), u.S("max_connections"), u.S("active_cons"));
    }

    /// <summary>/timeshift/user/pass/minutes/yyyy-MM-dd:HH-mm/id.ts</summary>
    public string TimeshiftUrl(Channel ch, Programme p) =>
        $"{Base}/timeshift/{User}/{Pass}/{(int)Math.Ceiling((p.End - p.Start).TotalMinutes)}/{p.Start.ToString("yyyy-MM-dd:HH-mm", System.Globalization.CultureInfo.InvariantCulture)}/{ch.Id}.ts";
}
