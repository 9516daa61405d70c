using System;
using System.Globalization;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObdaRix.Core
{
    public static class PanelApi
    {
        // Wyciagane po Sync/CheckUpdate - sekcja "update" panelu.
        public static UpdateInfo? LatestUpdate { get; private set; }

        public static async Task<DeviceInfo> Sync(CancellationToken ct = default)
        {
            var body = await Http.Post($"{Config.PanelUrl}/api/device.php", new()
            {
                ["action"] = "sync",
                ["mac"] = DeviceId.Mac,
                ["secret"] = DeviceId.Secret,
                ["model"] = DeviceId.Model,
                ["android"] = Environment.OSVersion.VersionString,
                ["platform"] = "windows",
                ["app_version"] = Config.VersionName + " (Windows)",
                ["version_code"] = Config.VersionCode.ToString()
            }, ct);
            var info = Parse(body);
            // Stored only after Parse succeeds, so a failed or not-ok reply leaves the previous
            // body for Cached to use.
            Prefs.LastSync = body;

            // Branding z odpowiedzi sync.
            try
            {
                // The body is parsed again for branding, and Clone gives Branding.Update an
                // element independent of this document; any exception here, including one from
                // Branding.Update, is swallowed so the already parsed info is still returned.
                using var bd = JsonDocument.Parse(body);
                if (bd.RootElement.TryGetProperty("branding", out var b)
                    && b.ValueKind == JsonValueKind.Object)
                    await Branding.Update(b.Clone(), ct);
            }
            catch { /* branding zlej jakosci nie zabija sync */ }

            return info;
        }

        /// <summary>Ostatni znany status z pamieci - offline-first.</summary>
        public static DeviceInfo? Cached()
        {
            var body = Prefs.LastSync;
            if (body == null) return null;
            // Null when nothing was stored or the stored body no longer parses.
            try { return Parse(body); } catch { return null; }
        }

        public static string S(this JsonElement o, string k, string def = "") =>
            o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v)
                ? v.ValueKind switch
                {
                    JsonValueKind.String => v.GetString() ?? def,
                    JsonValueKind.Number => v.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => def
                }
                : def;

        /// <summary>
        /// Parses the S text with invariant culture: "12" and 12 both give 12, while 7.5 or "abc"
        /// fall back to def.
        /// </summary>
        public static int I(this JsonElement o, string k, int def = 0) =>
            int.TryParse(o.S(k), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : def;

        /// <summary>
        /// True only for JSON true, "true", 1 or "1"; anything else, including "True" or "yes", is
        /// false.
        /// </summary>
        public static bool B(this JsonElement o, string k) =>
            o.S(k) is "true" or "1";

        public static DeviceInfo Parse(string body)
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing or false ok flag throws with the panel's error text, which Sync lets
            // propagate and Cached turns into null.
            if (!root.B("ok")) throw new InvalidOperationException(root.S("error", "Błąd panelu"));
            // Set before the device section is read, so it is replaced or cleared even if a later
            // step throws; a reply without an update object clears an older value.
            if (root.TryGetProperty("update", out var u) && u.ValueKind == JsonValueKind.Object)
                LatestUpdate = ForWindows(new UpdateInfo(u.I("version_code"), u.S("version_name"),
                    u.S("notes"), u.B("force"), u.S("url")));
            else LatestUpdate = null;

            // Throws when device is absent, unlike the optional playlists and notices below.
            var d = root.GetProperty("device");
            var playlists = new List<Playlist>();
            // Missing name or type default to Playlista and m3u; connection fields are trimmed of
            // surrounding whitespace.
            if (root.TryGetProperty("playlists", out var pls) && pls.ValueKind == JsonValueKind.Array)
                foreach (var p in pls.EnumerateArray())
                    playlists.Add(new Playlist(
                        p.S("id"), p.S("name", "Playlista"), p.S("type", "m3u"),
                        p.S("url").Trim(), p.S("username").Trim(), p.S("password").Trim(),
                        p.S("epg_url").Trim()));

            var notices = new List<Notice>();
            if (root.TryGetProperty("notices", out var nts) && nts.ValueKind == JsonValueKind.Array)
                foreach (var n in nts.EnumerateArray())
                    notices.Add(new Notice(n.S("id"), n.S("title"), n.S("body"), n.S("created_at")));

            // When absent, status defaults to inactive, portal_url to Config.PanelUrl and
            // remind_days to 7.
            return new DeviceInfo(
                d.S("mac"), d.S("key"), d.S("status", "inactive"),
                ParseDate(d.S("expires_at")), root.S("message"), root.S("portal_url", Config.PanelUrl),
                playlists, notices, root.I("remind_days", 7));
        }

        // Tylko artefakt .exe (najnowszy uploadowany moze byc .apk).
        private static UpdateInfo? ForWindows(UpdateInfo u)
        {
            // The query string is cut before the extension check, so a URL like setup.exe?t=1
            // passes, while a non-.exe path or a version code of zero or less yields null.
            if (u.VersionCode <= 0) return null;
            var path = u.Url.Split('?')[0];
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? u : null;
        }

        private static DateTime? ParseDate(string s)
        {
            // The literal text null counts as empty; the full timestamp format is tried before
            // date-only, a date-only value gives midnight with unspecified kind, and any other
            // text gives null.
            if (string.IsNullOrWhiteSpace(s) || s == "null") return null;
            foreach (var f in new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" })
                if (DateTime.TryParseExact(s, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                    return dt;
            return null;
        }

        /// <summary>Reczne sprawdzenie aktualizacji - update.php dla platformy windows.</summary>
        public static async Task<UpdateInfo?> CheckUpdate(CancellationToken ct = default)
        {
            // No ok check is made here; a reply without an update object clears LatestUpdate, and
            // the returned value is the same filtered one stored there.
            var body = await Http.Get($"{Config.PanelUrl}/api/update.php?platform=windows", ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("update", out var u) && u.ValueKind == JsonValueKind.Object)
                LatestUpdate = ForWindows(new UpdateInfo(u.I("version_code"), u.S("version_name"),
                    u.S("notes"), u.B("force"), u.S("url")));
            else LatestUpdate = null;
            return LatestUpdate;
        }
    }
}
