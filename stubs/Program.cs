// Stand-in server for what cannot be had here: the device panel (the program's licence
// server: /api/device.php, /api/update.php) and an Xtream Codes provider (player_api.php,
// get.php, xmltv.php, stream paths). It never activates a device. Catalogue, playlists,
// notices and the update offer come from data.json; clips and images are made with ffmpeg.
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace ObdaRix.Stub;

public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8090;
        var server = new Server(Path.Combine(AppContext.BaseDirectory, "data.json"), port);
        Console.WriteLine($"Stub: http://localhost:{port}/");
        server.Run();
    }
}

public class Server(string dataFile, int port)
{
    private readonly JsonNode _d = JsonNode.Parse(File.ReadAllText(dataFile))!;
    private readonly string _out = Path.Combine(Path.GetTempPath(), "obdarix-stub");
    private readonly Dictionary<string, (string Secret, string Key)> _devices = [];
    private static readonly SemaphoreSlim Ffmpeg = new(1, 1);
    private readonly HttpListener _http = new();

    private string User => (string)_d["account"]!["username"]!;
    private string Pass => (string)_d["account"]!["password"]!;

    /// <summary>Listens on loopback and serves each request on the thread pool.</summary>
    public void Run()
    {
        Directory.CreateDirectory(_out);
        _http.Prefixes.Add($"http://localhost:{port}/");
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        while (_http.IsListening)
        {
            var ctx = _http.GetContext();
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private async Task Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try { await Route(ctx.Request, res); }
        catch (HttpListenerException) { /* the player closed the connection, e.g. to seek */ }
        catch (Exception e) { Console.Error.WriteLine(e); try { res.StatusCode = 500; } catch { } }
        finally { try { res.Close(); } catch { } }
    }

    private async Task Route(HttpListenerRequest req, HttpListenerResponse res)
    {
        var path = req.Url!.AbsolutePath;
        var q = req.QueryString;
        var host = "http://" + req.Url.Authority;
        var seg = path.Trim('/').Split('/');
        bool Auth() => q["username"] == User && q["password"] == Pass;
        switch (seg[0])
        {
            case "api" when path == "/api/device.php":
                var form = HttpUtility.ParseQueryString(await new StreamReader(req.InputStream).ReadToEndAsync());
                await Json(res, Sync(form, host));
                return;
            case "api" when path == "/api/update.php":
                await Json(res, new JsonObject { ["update"] = Update(host) });
                return;
            case "download":
                // Not a real installer: only the "MZ" mark that Updater checks.
                await Bytes(res, "application/octet-stream", Encoding.ASCII.GetBytes("MZ" + new string('\0', 510)));
                return;
            case "portal":
                await Bytes(res, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Portal urządzenia " + q["mac"]));
                return;
            case "player_api.php":
                await Json(res, Auth() ? Api(q, host) : new JsonObject { ["user_info"] = new JsonObject { ["auth"] = 0 } });
                return;
            case "get.php" when Auth():
                await Bytes(res, "audio/x-mpegurl", Encoding.UTF8.GetBytes(M3u(host, $"{host}/live/{User}/{Pass}/", $"{host}/movie/{User}/{Pass}/", $"{host}/series/{User}/{Pass}/")));
                return;
            case "plain.m3u":
                await Bytes(res, "audio/x-mpegurl", Encoding.UTF8.GetBytes(M3u(host, $"{host}/plain/live/", $"{host}/plain/movie/", $"{host}/plain/series/")));
                return;
            case "xmltv.php" when Auth():
                await Bytes(res, "application/xml", Encoding.UTF8.GetBytes(XmlTv()));
                return;
            case "img":
                // /img/kind/name.png: a picture with the name drawn on it.
                await SendFile(req, res, await Make($"img_{seg[1]}_{Safe(seg[2])}.png", Picture(seg[1], Path.GetFileNameWithoutExtension(seg[2]))), "image/png");
                return;
            case "live" or "movie" or "series" or "timeshift" when seg.Length >= 4 && seg[1] == User && seg[2] == Pass:
            case "plain" when seg.Length == 3:
                await SendClip(req, res, seg[0] == "plain" ? seg[1] : seg[0], seg[^1], host);
                return;
        }
        res.StatusCode = seg[0] is "get.php" or "xmltv.php" or "live" or "movie" or "series" or "timeshift" ? 401 : 404;
    }

    // ------------------------------------------------------------------ panel

    private JsonNode Sync(System.Collections.Specialized.NameValueCollection f, string host)
    {
        string mac = f["mac"] ?? "", secret = f["secret"] ?? "";
        if (f["action"] != "sync" || mac == "" || secret == "")
            return new JsonObject { ["ok"] = false, ["error"] = "Nieprawidłowe zapytanie" };
        (string Secret, string Key) dev;
        lock (_devices)
        {
            if (!_devices.TryGetValue(mac, out dev))
                _devices[mac] = dev = (secret, Convert.ToHexString(Guid.NewGuid().ToByteArray())[..6]);
        }
        if (dev.Secret != secret)
            return new JsonObject { ["ok"] = false, ["error"] = "Ten adres MAC jest przypisany do innego urządzenia" };
        var p = _d["panel"]!;
        var playlists = new JsonArray();
        foreach (var pl in p["playlists"]!.AsArray())
        {
            var o = new JsonObject();
            foreach (var (k, v) in pl!.AsObject()) o[k] = Fill((string)v!, host);
            playlists.Add(o);
        }
        return new JsonObject
        {
            ["ok"] = true,
            // The licence server's stand-in never activates a device.
            ["device"] = new JsonObject { ["mac"] = mac, ["key"] = dev.Key, ["status"] = "inactive", ["expires_at"] = null },
            ["message"] = p["message"]!.DeepClone(),
            ["portal_url"] = host + "/portal",
            ["playlists"] = playlists,
            ["notices"] = p["notices"]!.DeepClone(),
            ["remind_days"] = p["remind_days"]!.DeepClone(),
            ["branding"] = new JsonObject { ["logo_url"] = host + "/img/brand/ObdaRix.png", ["background_url"] = host + "/img/bg/Tlo.png" },
            ["update"] = Update(host),
        };
    }

    private string Fill(string s, string host) => s.Replace("{host}", host).Replace("{user}", User).Replace("{pass}", Pass);

    private JsonObject Update(string host)
    {
        var u = _d["panel"]!["update"]!.DeepClone().AsObject();
        u["url"] = $"{host}/download/ObdaRix-Setup-{u["version_code"]}.exe";
        return u;
    }

    // ------------------------------------------------------------------ Xtream

    private IEnumerable<JsonNode> Arr(string k) => _d[k]!.AsArray().Select(x => x!);
    private static string S(JsonNode n, string k) => n[k]?.ToString() ?? "";
    private static long Unix(DateTime t) => new DateTimeOffset(t).ToUnixTimeSeconds();

    private JsonNode Api(System.Collections.Specialized.NameValueCollection q, string host)
    {
        JsonArray Cats(string k) => new(Arr(k).Select(c => (JsonNode)new JsonObject
            { ["category_id"] = S(c, "id"), ["category_name"] = S(c, "name"), ["parent_id"] = 0 }).ToArray());
        switch (q["action"])
        {
            case null or "":
                var a = _d["account"]!;
                return new JsonObject
                {
                    ["user_info"] = new JsonObject
                    {
                        ["username"] = User, ["password"] = Pass, ["auth"] = 1, ["status"] = "Active",
                        ["exp_date"] = Unix(DateTime.Today.AddDays((int)a["exp_days"]!)).ToString(),
                        ["max_connections"] = S(a, "max_connections"), ["active_cons"] = S(a, "active_cons"),
                    },
                    ["server_info"] = new JsonObject { ["url"] = host, ["timestamp_now"] = Unix(DateTime.Now) },
                };
            case "get_live_categories": return Cats("live_categories");
            case "get_vod_categories": return Cats("vod_categories");
            case "get_series_categories": return Cats("series_categories");
            case "get_live_streams":
                return new JsonArray(Arr("channels").Select(c => (JsonNode)new JsonObject
                {
                    ["num"] = c["num"]!.DeepClone(), ["name"] = S(c, "name"), ["stream_type"] = "live", ["stream_id"] = S(c, "id"),
                    ["stream_icon"] = $"{host}/img/logo/{Uri.EscapeDataString(S(c, "name"))}.png", ["epg_channel_id"] = S(c, "epg"),
                    ["category_id"] = S(c, "category"), ["tv_archive"] = (bool)c["archive"]! ? 1 : 0, ["tv_archive_duration"] = 3,
                }).ToArray());
            case "get_vod_streams":
                return new JsonArray(Arr("movies").Select(m => (JsonNode)new JsonObject
                {
                    ["num"] = S(m, "id"), ["name"] = S(m, "name"), ["stream_type"] = "movie", ["stream_id"] = S(m, "id"),
                    ["stream_icon"] = Poster(host, m), ["rating"] = S(m, "rating"), ["year"] = S(m, "year"), ["added"] = S(m, "added"),
                    ["category_id"] = S(m, "category"), ["container_extension"] = S(m, "ext"),
                }).ToArray());
            case "get_series":
                return new JsonArray(Arr("series").Select(s => (JsonNode)new JsonObject
                {
                    ["series_id"] = S(s, "id"), ["name"] = S(s, "name"), ["cover"] = Poster(host, s), ["plot"] = S(s, "plot"),
                    ["cast"] = S(s, "cast"), ["director"] = S(s, "director"), ["genre"] = S(s, "genre"), ["releaseDate"] = S(s, "release"),
                    ["rating"] = S(s, "rating"), ["category_id"] = S(s, "category"), ["last_modified"] = Unix(DateTime.Today).ToString(),
                }).ToArray());
            case "get_vod_info":
                var mv = Arr("movies").FirstOrDefault(m => S(m, "id") == q["vod_id"]);
                if (mv is null) return new JsonObject { ["info"] = new JsonArray() };
                return new JsonObject
                {
                    ["info"] = Info(host, mv, S(mv, "year") + "-01-01", $"{host}/movie/{User}/{Pass}/{S(mv, "id")}.{S(mv, "ext")}"),
                    ["movie_data"] = new JsonObject { ["stream_id"] = S(mv, "id"), ["name"] = S(mv, "name"), ["container_extension"] = S(mv, "ext") },
                };
            case "get_series_info":
                var sr = Arr("series").FirstOrDefault(s => S(s, "id") == q["series_id"]);
                if (sr is null) return new JsonObject { ["episodes"] = new JsonObject() };
                var eps = new JsonObject();
                foreach (var (season, list) in sr["seasons"]!.AsObject())
                    eps[season] = new JsonArray(list!.AsArray().Select((e, i) => (JsonNode)new JsonObject
                    {
                        ["id"] = S(e!, "id"), ["episode_num"] = i + 1, ["title"] = S(e!, "title"), ["season"] = int.Parse(season),
                        ["container_extension"] = "mp4",
                        ["info"] = new JsonObject { ["movie_image"] = $"{host}/img/still/{S(e!, "id")}.png", ["plot"] = S(sr, "plot"), ["duration"] = "00:02:00" },
                    }).ToArray());
                return new JsonObject
                {
                    ["seasons"] = new JsonArray(sr["seasons"]!.AsObject().Select(s => (JsonNode)new JsonObject { ["season_number"] = int.Parse(s.Key) }).ToArray()),
                    ["info"] = Info(host, sr, S(sr, "release"), ""),
                    ["episodes"] = eps,
                };
            case "get_simple_data_table":
                var ch = Arr("channels").FirstOrDefault(c => S(c, "id") == q["stream_id"]);
                if (ch is null) return new JsonObject { ["epg_listings"] = new JsonArray() };
                var now = DateTime.Now;
                static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
                return new JsonObject
                {
                    ["epg_listings"] = new JsonArray(Programmes(S(ch, "name")).Select(p => (JsonNode)new JsonObject
                    {
                        ["epg_id"] = S(ch, "epg"), ["channel_id"] = S(ch, "epg"),
                        ["title"] = B64(p.Title), ["description"] = B64(p.Desc),
                        ["start"] = p.Start.ToString("yyyy-MM-dd HH:mm:ss"), ["end"] = p.End.ToString("yyyy-MM-dd HH:mm:ss"),
                        ["start_timestamp"] = Unix(p.Start).ToString(), ["stop_timestamp"] = Unix(p.End).ToString(),
                        ["now_playing"] = p.Start <= now && now < p.End ? 1 : 0,
                        ["has_archive"] = (bool)ch["archive"]! && p.End <= now ? 1 : 0,
                    }).ToArray()),
                };
        }
        return new JsonArray();
    }

    private static string Poster(string host, JsonNode n) => $"{host}/img/poster/{Uri.EscapeDataString(S(n, "name"))}.png";

    private JsonObject Info(string host, JsonNode n, string release, string trailer) => new()
    {
        ["name"] = S(n, "name"), ["movie_image"] = Poster(host, n), ["cover"] = Poster(host, n), ["plot"] = S(n, "plot"),
        ["cast"] = S(n, "cast"), ["director"] = S(n, "director"), ["genre"] = S(n, "genre"), ["releasedate"] = release,
        ["duration"] = S(n, "duration"), ["rating"] = S(n, "rating"), ["youtube_trailer"] = trailer,
        ["backdrop_path"] = new JsonArray($"{host}/img/backdrop/{Uri.EscapeDataString(S(n, "name"))}.png"),
    };

    /// <summary>A programme every 30 minutes from 3 days back to 1 day ahead.</summary>
    private IEnumerable<(string Title, string Desc, DateTime Start, DateTime End)> Programmes(string channel)
    {
        var titles = _d["programmes"]!.AsArray().Select(t => (string)t!).ToArray();
        var now = DateTime.Now;
        var t0 = now.Date.AddHours(now.Hour).AddDays(-3);
        for (var t = t0; t < now.AddDays(1); t = t.AddMinutes(30))
        {
            var title = titles[(int)((t - DateTime.UnixEpoch).TotalMinutes / 30) % titles.Length];
            yield return (title, $"{title} na kanale {channel}, {t:HH:mm}.", t, t.AddMinutes(30));
        }
    }

    private string XmlTv()
    {
        var x = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<tv>\n");
        string E(string s) => System.Security.SecurityElement.Escape(s);
        foreach (var c in Arr("channels"))
            x.Append($"<channel id=\"{E(S(c, "epg"))}\"><display-name>{E(S(c, "name"))}</display-name></channel>\n");
        foreach (var c in Arr("channels"))
            foreach (var p in Programmes(S(c, "name")))
                x.Append($"<programme start=\"{p.Start.ToUniversalTime():yyyyMMddHHmmss} +0000\" stop=\"{p.End.ToUniversalTime():yyyyMMddHHmmss} +0000\" channel=\"{E(S(c, "epg"))}\">"
                       + $"<title>{E(p.Title)}</title><desc>{E(p.Desc)}</desc></programme>\n");
        return x.Append("</tv>\n").ToString();
    }

    private string M3u(string host, string live, string movie, string series)
    {
        var m = new StringBuilder($"#EXTM3U url-tvg=\"{host}/xmltv.php?username={User}&password={Pass}\"\n");
        string Cat(string list, string id) => S(Arr(list).First(c => S(c, "id") == id), "name");
        void Add(string id, string name, string logo, string group, string url, string extra = "") =>
            m.Append($"#EXTINF:-1 tvg-id=\"{id}\" tvg-name=\"{name}\" tvg-logo=\"{logo}\" group-title=\"{group}\"{extra},{name}\n{url}\n");
        foreach (var c in Arr("channels"))
            Add(S(c, "epg"), S(c, "name"), $"{host}/img/logo/{Uri.EscapeDataString(S(c, "name"))}.png", Cat("live_categories", S(c, "category")),
                $"{live}{S(c, "id")}.ts", (bool)c["archive"]! ? " catchup=\"default\" catchup-days=\"3\"" : "");
        foreach (var v in Arr("movies"))
            Add("", S(v, "name"), Poster(host, v), Cat("vod_categories", S(v, "category")), $"{movie}{S(v, "id")}.{S(v, "ext")}");
        foreach (var s in Arr("series"))
            foreach (var (season, list) in s["seasons"]!.AsObject())
                foreach (var (e, i) in list!.AsArray().Select((e, i) => (e!, i)))
                    Add("", $"{S(s, "name")} S{int.Parse(season):00}E{i + 1:00}", Poster(host, s), Cat("series_categories", S(s, "category")), $"{series}{S(e, "id")}.mp4");
        return m.ToString();
    }

    // ------------------------------------------------------------------ media

    private static string Safe(string s) => string.Concat(Uri.UnescapeDataString(s).Select(c => char.IsLetterOrDigit(c) ? c : '_'));

    private async Task SendClip(HttpListenerRequest req, HttpListenerResponse res, string kind, string file, string host)
    {
        var id = Path.GetFileNameWithoutExtension(file);
        var ext = Path.GetExtension(file).TrimStart('.');
        if (ext == "m3u8")
        {
            // One-segment HLS playlist around the same clip.
            var seg = req.Url!.AbsolutePath[..^4] + "ts";
            await Bytes(res, "application/vnd.apple.mpegurl", Encoding.UTF8.GetBytes(
                $"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:30\n#EXT-X-MEDIA-SEQUENCE:0\n#EXTINF:30.0,\n{host}{seg}\n#EXT-X-ENDLIST\n"));
            return;
        }
        var name = kind switch
        {
            "live" or "timeshift" => Arr("channels").FirstOrDefault(c => S(c, "id") == id) is { } c ? S(c, "name") : null,
            "movie" => Arr("movies").FirstOrDefault(m => S(m, "id") == id) is { } m ? S(m, "name") : null,
            _ => Arr("series").SelectMany(s => s["seasons"]!.AsObject().SelectMany(x => x.Value!.AsArray()
                .Select((e, i) => (Id: S(e!, "id"), Name: $"{S(s, "name")} S{x.Key}E{i + 1}")))).FirstOrDefault(e => e.Id == id).Name,
        };
        if (name is null) { res.StatusCode = 404; return; }
        if (kind == "timeshift") name = "Archiwum " + name;
        // Live clips are short; movies and episodes run past a minute so a position can be saved.
        var secs = kind is "live" or "timeshift" ? 30 : kind == "movie" ? 150 : 120;
        var fmt = ext is "mkv" ? "matroska" : ext is "mp4" ? "mp4" : "mpegts";
        var path = await Make($"{kind}_{id}.{ext}", ["-f", "lavfi", "-i", $"testsrc=size=480x270:rate=15:duration={secs}",
            "-f", "lavfi", "-i", $"sine=frequency={300 + id.Sum(c => c) % 400}:duration={secs}",
            "-vf", $"drawtext=text='{name.Replace("'", "")}':fontsize=28:fontcolor=white:box=1:boxcolor=black@0.6:x=(w-tw)/2:y=h-60",
            "-c:v", "libx264", "-preset", "ultrafast", "-g", "15", "-c:a", "aac", "-b:a", "64k", "-movflags", "+faststart", "-f", fmt]);
        await SendFile(req, res, path, fmt == "mpegts" ? "video/mp2t" : "video/" + (ext == "mkv" ? "x-matroska" : "mp4"));
    }

    private static string[] Picture(string kind, string name)
    {
        var (size, color) = kind switch
        {
            "poster" => ("240x360", "0x7a1020"), "backdrop" => ("1280x720", "0x203050"), "bg" => ("1280x720", "0x301018"),
            "brand" => ("400x120", "0xE30613"), "still" => ("240x135", "0x305030"), _ => ("84x56", "0x404040"),
        };
        // The background stays plain so it does not show through the pages.
        var text = kind == "bg" ? "" : Uri.UnescapeDataString(name).Replace("'", "").Replace(":", "");
        return ["-f", "lavfi", "-i", $"color=c={color}:size={size}", "-frames:v", "1",
            "-vf", $"drawtext=text='{text}':fontsize=w/12:fontcolor=white:x=(w-tw)/2:y=(h-th)/2", "-c:v", "png", "-f", "image2"];
    }

    /// <summary>Runs ffmpeg once per output file; later requests get the stored file.</summary>
    private async Task<string> Make(string name, string[] args)
    {
        var path = Path.Combine(_out, name);
        await Ffmpeg.WaitAsync();
        try
        {
            if (System.IO.File.Exists(path)) return path;
            var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
            foreach (var a in new[] { "-nostdin", "-y", "-loglevel", "error" }.Concat(args).Append(path + ".tmp")) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var err = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg: " + err);
            System.IO.File.Move(path + ".tmp", path);
            return path;
        }
        finally { Ffmpeg.Release(); }
    }

    /// <summary>Serves a file with byte ranges, so the player can seek.</summary>
    private static async Task SendFile(HttpListenerRequest req, HttpListenerResponse res, string path, string type)
    {
        await using var fs = System.IO.File.OpenRead(path);
        long start = 0, end = fs.Length - 1;
        if (req.Headers["Range"] is { } r && r.StartsWith("bytes="))
        {
            var p = r[6..].Split('-');
            if (long.TryParse(p[0], out var s)) start = s;
            if (p.Length > 1 && long.TryParse(p[1], out var e)) end = Math.Min(e, end);
            if (start > end) { res.StatusCode = 416; return; }
            res.StatusCode = 206;
            res.AddHeader("Content-Range", $"bytes {start}-{end}/{fs.Length}");
        }
        res.AddHeader("Accept-Ranges", "bytes");
        res.ContentType = type;
        res.ContentLength64 = end - start + 1;
        fs.Position = start;
        var buf = new byte[64 * 1024];
        for (long left = res.ContentLength64; left > 0;)
        {
            var n = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)));
            if (n == 0) break;
            await res.OutputStream.WriteAsync(buf.AsMemory(0, n));
            left -= n;
        }
    }

    private static async Task Bytes(HttpListenerResponse res, string type, byte[] body)
    {
        res.ContentType = type;
        res.ContentLength64 = body.Length;
        await res.OutputStream.WriteAsync(body);
    }

    private static Task Json(HttpListenerResponse res, JsonNode body) =>
        Bytes(res, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToJsonString()));
}
