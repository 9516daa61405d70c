/*
 * Holds the selected playlist and everything loaded for it: live channels, films and series with
 * their categories, the programme guide and account details. The lists come lazily from the Xtream
 * API or from one shared M3U parse. Select and Reset drop all playlist data, so each loader
 * compares the playlist it started with against the current one before marking its list loaded or
 * caching a result. The three list loaders share Mutex, and the guide and account caches lock
 * their own dictionaries. Favourites, recent items and category locks live in Prefs under keys
 * scoped by the playlist id.
 */
using System.Text.RegularExpressions;

namespace ObdaRix.Core;

/// <summary>
/// Global data hold: current playlist + loaded channel lists. Loaded lazily on
/// first access and cached. Loaders hold Mutex to prevent double-fetch.
/// </summary>
public static class Repo
{
    /// <summary>
    /// Taken only by LoadLive, LoadVod and LoadSeries; with one permit a second loader waits, then
    /// finds its flag set or the M3U already parsed.
    /// </summary>
    private static readonly SemaphoreSlim Mutex = new(1, 1);

    // Cached data
    public static DeviceInfo? Device { get; set; }
    public static Playlist? Playlist { get; private set; }
    public static XtreamClient? Xtream { get; private set; }
    public static List<Category> LiveCats { get; private set; } = [];
    public static List<Channel> Live { get; private set; } = [];
    public static List<Category> VodCats { get; private set; } = [];
    public static List<Vod> Vods { get; private set; } = [];
    public static List<Category> SeriesCats { get; private set; } = [];
    public static List<Vod> SeriesList { get; private set; } = [];

    /// <summary>
    /// Set only when a load finishes for the playlist it started with; Reset clears all three.
    /// </summary>
    private static bool _liveLoaded, _vodLoaded, _seriesLoaded;
    /// <summary>
    /// Epg also reads it: while it is set, the Xtream guide call is skipped.
    /// </summary>
    private static M3uParser.Result? _m3u; // cached M3U parse — shared by all loaders
    /// <summary>
    /// Keyed by channel id; entries older than 15 minutes are fetched again, and Reset empties the
    /// cache.
    /// </summary>
    private static readonly Dictionary<string, (DateTime At, List<Programme> Items)> EpgCache = [];
    /// <summary>
    /// Keyed by playlist id and not cleared by Reset; a null Info is cached too, so a failed lookup
    /// is not retried for 10 minutes.
    /// </summary>
    private static readonly Dictionary<string, (DateTime At, Account? Info)> AccountCache = [];

    private static readonly Regex Adult = new(@"(xxx|adult|\+18|18\+|porn|dorośli|erotic)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Used in preference keys; with no playlist selected the keys fall under "0".
    /// </summary>
    public static string Pid => Playlist?.Id ?? "0";

    public static void Select(Playlist p)
    {
        // Picking the current playlist again keeps every loaded list.
        if (Playlist == p) return;
        Playlist = p;
        Prefs.PlaylistId = p.Id;
        Reset();
        // For a non-Xtream playlist the client comes from XtreamClient.FromM3uUrl; when it is
        // null, every loader reads the M3U instead.
        Xtream = p.IsXtream ? new XtreamClient(p.Url, p.Username, p.Password) : XtreamClient.FromM3uUrl(p.Url);
    }

    public static void Reset()
    {
        _liveLoaded = _vodLoaded = _seriesLoaded = false;
        // Dropping the pending XMLTV task lets XmltvFor notice the change and discard a parse that
        // finishes later.
        _m3u = null; _xmltv = null; _xmltvTask = null; lock (EpgCache) EpgCache.Clear();
        LiveCats = []; Live = []; VodCats = []; Vods = []; SeriesCats = []; SeriesList = [];
        // Rebuilding the client also restores one that ViaXtreamOrM3u set to null after a failed
        // API call.
        if (Playlist is { IsXtream: false }) Xtream = XtreamClient.FromM3uUrl(Playlist.Url);
        else if (Playlist is not null) Xtream = new XtreamClient(Playlist.Url, Playlist.Username, Playlist.Password);
    }

    /// <summary>Download and parse the M3U once; reuse it across all loaders.</summary>
    private static async Task<M3uParser.Result> EnsureM3u(CancellationToken ct)
    {
        // The loaders call this while holding Mutex; SeriesInfo calls it without Mutex.
        if (_m3u is not null) return _m3u;
        var url = Playlist!.Url;
        var m = await Task.Run(async () =>
        {
            await using var s = await Http.Stream(url, ct);
            return M3uParser.Parse(s);
        }, ct);
        // Kept only if no other playlist was picked meanwhile.
        if (Playlist?.Url == url) _m3u = m;
        return m;
    }

    private static async Task ViaXtreamOrM3u(Func<XtreamClient, Task> fromApi, Func<Task> fromM3u)
    {
        var x = Xtream;
        if (x is null) { await fromM3u(); return; }
        // For auto-detected endpoints (player_api.php might exist alongside M3U),
        // fall back to M3U on any error.
        if (Playlist?.IsXtream == true) { await fromApi(x); return; }
        // Cancellation is rethrown rather than treated as a missing API. Any other failure clears
        // Xtream, so VodInfo, SeriesInfo and Epg also take the M3U path until the next Select or
        // Reset.
        try { await fromApi(x); }
        catch (OperationCanceledException) { throw; }
        catch { Xtream = null; await fromM3u(); }
    }

    /// <summary>
    /// order holds the category keys in playlist order; a key missing from d throws
    /// KeyNotFoundException.
    /// </summary>
    private static List<Category> M3uCats(Dictionary<string, Category> d, List<string> order)
        => order.Select(k => d[k]).ToList();

    public static async Task<List<Channel>> LoadLive(CancellationToken ct = default)
    {
        await Mutex.WaitAsync(ct);
        try
        {
            if (!_liveLoaded)
            {
                var pl = Playlist;
                // Both API calls finish before the tuple is assigned, so a failure leaves the
                // category and stream lists unchanged; LoadVod and LoadSeries work the same way.
                await ViaXtreamOrM3u(async x =>
                {
                    (LiveCats, Live) = (await x.LiveCategories(ct), await x.LiveStreams(ct));
                }, async () =>
                {
                    var m = await EnsureM3u(ct);
                    LiveCats = M3uCats(m.LiveCats, m.LiveOrder); Live = m.Live;
                });
                // A list for a playlist that was left meanwhile is loaded again next time.
                _liveLoaded = Playlist == pl;
            }
            return Live;
        }
        finally { Mutex.Release(); }
    }

    public static async Task<List<Vod>> LoadVod(CancellationToken ct = default)
    {
        await Mutex.WaitAsync(ct);
        try
        {
            if (!_vodLoaded)
            {
                var pl = Playlist;
                await ViaXtreamOrM3u(async x =>
                {
                    (VodCats, Vods) = (await x.VodCategories(ct), await x.VodStreams(ct));
                }, async () =>
                {
                    var m = await EnsureM3u(ct);
                    VodCats = M3uCats(m.VodCats, m.VodOrder); Vods = m.Vod;
                });
                _vodLoaded = Playlist == pl;
            }
            return Vods;
        }
        finally { Mutex.Release(); }
    }

    public static async Task<List<Vod>> LoadSeries(CancellationToken ct = default)
    {
        await Mutex.WaitAsync(ct);
        try
        {
            if (!_seriesLoaded)
            {
                var pl = Playlist;
                await ViaXtreamOrM3u(async x =>
                {
                    (SeriesCats, SeriesList) = (await x.SeriesCategories(ct), await x.Series(ct));
                }, async () =>
                {
                    var m = await EnsureM3u(ct);
                    SeriesCats = M3uCats(m.SeriesCats, m.SeriesOrder); SeriesList = m.Series;
                });
                _seriesLoaded = Playlist == pl;
            }
            return SeriesList;
        }
        finally { Mutex.Release(); }
    }

    public static async Task<VodInfo> VodInfo(Vod v)
    {
        if (Xtream != null)
            try { return await Xtream.VodInfo(v.Id); } catch { /* fall back to the list's plot */ }
        return new VodInfo(v.Plot);
    }

    public static async Task<VodInfo> SeriesInfo(Vod v)
    {
        // Unlike VodInfo, errors from the API reach the caller.
        if (Xtream != null) return await Xtream.SeriesInfo(v.Id);
        // M3U: reassemble episodes into seasons.
        var m3u = await EnsureM3u(default);
        // An id with no episodes yields a VodInfo with an empty season map.
        var eps = m3u.Episodes.GetValueOrDefault(v.Id) ?? [];
        // Example: episodes S2E1, S1E2, S1E1 become {1: [E1, E2], 2: [E1]}; seasons are sorted by
        // key, and episodes within a season by Number.
        var seasons = new SortedDictionary<int, List<Episode>>(
            eps.GroupBy(e => e.Season).ToDictionary(g => g.Key, g => g.OrderBy(e => e.Number).ToList()));
        return new VodInfo(v.Plot, Seasons: seasons);
    }

    /// <summary>
    /// Parsed guide keyed by EPG id; once set, it is reused without checking the URL again until
    /// Reset.
    /// </summary>
    private static Dictionary<string, List<Programme>>? _xmltv;
    private static Task<Dictionary<string, List<Programme>>?>? _xmltvTask; // parse for this playlist (started once)

    /// <summary>Programmes for a channel, cached for 15 minutes.</summary>
    public static async Task<List<Programme>> Epg(Channel ch, CancellationToken ct = default)
    {
        // The lock is released before any network call, so two callers for the same channel can
        // both fetch, and the later write wins.
        lock (EpgCache)
            if (EpgCache.TryGetValue(ch.Id, out var hit) && DateTime.Now - hit.At < TimeSpan.FromMinutes(15))
                return hit.Items;
        var list = new List<Programme>();
        var pl = Playlist;
        // The Xtream API is asked only when no M3U was loaded; if it gives
        // nothing, the full XMLTV file is used.
        if (Xtream != null && Live.Count > 0 && _m3u == null)
            try { list = await Xtream.Epg(ch.Id, ct); } catch (OperationCanceledException) { throw; } catch { }
        // An empty result is cached too, so a channel without a guide is not asked again for 15
        // minutes.
        if (list.Count == 0) list = await XmltvFor(ch, ct);
        // A guide that arrives after another playlist was picked is not kept.
        if (Playlist == pl) lock (EpgCache) EpgCache[ch.Id] = (DateTime.Now, list);
        return list;
    }

    private static async Task<List<Programme>> XmltvFor(Channel ch, CancellationToken ct)
    {
        // Channels without an EPG id never start the XMLTV download.
        if (string.IsNullOrWhiteSpace(ch.EpgId)) return [];
        if (_xmltv is null)
        {
            // Sources in order: the playlist's own EPG URL, the one from the parsed M3U, then the
            // Xtream xmltv.php endpoint built from the client's credentials.
            var url = Playlist?.EpgUrl is { Length: > 0 } e ? e
                    : _m3u?.EpgUrl is { Length: > 0 } m3ue ? m3ue
                    : Xtream != null ? $"{Xtream.Base}/xmltv.php?username={Uri.EscapeDataString(Xtream.User)}&password={Uri.EscapeDataString(Xtream.Pass)}"
                    : null;
            if (url is null) return [];
            // The parse keeps only EPG ids of loaded live channels; if Live is still empty, the
            // set is empty, and the resulting empty guide stays in _xmltv until Reset.
            var wanted = Live.Select(c => c.EpgId).Where(s => s != "").ToHashSet();
            // Parse started in a background task (never cancelled) — so a
            // second caller for a different channel doesn't fetch XMLTV again,
            // and if the first caller scrolled away the file is still ready. Reset drops it;
            // a failed download gives null, so a later call tries again.
            var task = _xmltvTask ??= Task.Run(async () =>
            {
                try { await using var s = await Http.Stream(url); return XmlTv.Parse(s, wanted); }
                catch { return null; }
            });
            // WaitAsync lets this caller stop waiting on cancellation while the shared parse keeps
            // running.
            var res = await task.WaitAsync(ct);
            // A different task means Reset ran meanwhile, so the result belongs to the old
            // playlist and is not stored.
            if (task != _xmltvTask) return [];
            if (res is null) { _xmltvTask = null; return []; }
            _xmltv = res;
        }
        return _xmltv.GetValueOrDefault(ch.EpgId) ?? [];
    }

    /// <summary>Picker account badge ("expires in 12 days"). 10 min cache.</summary>
    public static async Task<Account?> AccountFor(Playlist p)
    {
        lock (AccountCache)
            if (AccountCache.TryGetValue(p.Id, out var hit) && DateTime.Now - hit.At < TimeSpan.FromMinutes(10))
                return hit.Info;
        // The client is built from p itself, so badges work for playlists other than the selected
        // one; a null client returns null without caching.
        var x = p.IsXtream ? new XtreamClient(p.Url, p.Username, p.Password) : XtreamClient.FromM3uUrl(p.Url);
        if (x is null) return null;
        Account? info = null;
        try { info = await x.AccountInfo(); } catch { /* M3U or unreachable — no badge */ }
        lock (AccountCache) AccountCache[p.Id] = (DateTime.Now, info);
        return info;
    }

    // -------------------------------------------------- state scoped by playlist

    private static string Key(Section s) => s switch { Section.Live => "live", Section.Vod => "vod", _ => "series" };
    /// <summary>
    /// Keys combine the playlist id and section; for example, playlist 7 in the film section gives
    /// "fav_7_vod", and any section other than Live or Vod maps to "series".
    /// </summary>
    private static string FavKey(Section s) => "fav_" + Pid + "_" + Key(s);
    private static string RecentKey(Section s) => "recent_" + Pid + "_" + Key(s);
    private static string LockKey(Section s) => "lock_" + Pid + "_" + Key(s);

    public static HashSet<string> Favorites(Section s) => Prefs.Set(FavKey(s));
    public static bool IsFavorite(Section s, string id) => Favorites(s).Contains(id);
    public static bool ToggleFavorite(Section s, string id) => Prefs.ToggleInSet(FavKey(s), id);

    public static List<string> Recent(Section s) => Prefs.List(RecentKey(s));
    public static void AddRecent(Section s, string id) => Prefs.PushRecent(RecentKey(s), id, 40);

    /// <summary>
    /// Returns the live list objects, which stay empty until the matching loader has run.
    /// </summary>
    public static List<Category> Categories(Section s) => s switch
    {
        Section.Live => LiveCats, Section.Vod => VodCats, _ => SeriesCats
    };

    public static bool IsLocked(Section s, Category c)
        => Prefs.Set(LockKey(s)).Contains(c.Id) || (Prefs.AutoLockAdult && Adult.IsMatch(c.Name));

    public static bool ToggleLock(Section s, string catId) => Prefs.ToggleInSet(LockKey(s), catId);
}
