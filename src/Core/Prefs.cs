/*
 * Keeps every preference in one in-memory JsonObject, loaded by Init from prefs.json in
 * Config.DataDir and accessed through typed getters and setters guarded by a single lock. Each Put
 * or Remove schedules a debounced Flush, which serializes the object under the lock and writes it
 * through a temporary file and a replacing move. List helpers build recent lists and set-like
 * lists on JSON string arrays, and the domain properties map fixed keys to these accessors with
 * their defaults. Before Init runs the store is empty, so every getter returns its default.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace ObdaRix.Core
{
    /// <summary>
    /// Prosty sklep preferencji dla platform bez SharedPreferences (JSON obok danych).
    /// </summary>
    public static class Prefs
    {
        /// <summary>
        /// Guards _o and _saveTimer; file writes in Flush happen outside it, so readers are not
        /// held up by disk I/O.
        /// </summary>
        private static readonly object L = new();
        private static JsonObject _o = new();
        private static Timer? _saveTimer;

        private static string FilePath => Path.Combine(Config.DataDir, "prefs.json");

        public static void Init()
        {
            try
            {
                // An unreadable file, or JSON that is not an object such as an array, leaves an
                // empty store instead of throwing.
                if (File.Exists(FilePath))
                    _o = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject();
            }
            catch { _o = new JsonObject(); }
        }

        // Zapis z opoznieniem 400 ms - seria zmian daje jeden zapis na dysk.
        private static void Save()
        {
            lock (L)
            {
                // Disposing the pending timer restarts the 400 ms wait, so ten changes inside that
                // window produce one Flush after the last.
                _saveTimer?.Dispose();
                _saveTimer = new Timer(_ => Flush(), null, 400, Timeout.Infinite);
            }
        }

        public static void Flush()
        {
            string json;
            // Only serialization holds the lock; the resulting snapshot string is written
            // afterwards.
            lock (L) json = _o.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            try
            {
                // Writing to .tmp and moving it over the target keeps prefs.json whole if the
                // process stops mid-write; errors are swallowed, and the next successful Flush
                // writes the full state again.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, FilePath, true);
            }
            catch { }
        }

        public static string? Str(string k, string def = "")
        {
            // A missing key, or a value that cannot be read as a string such as a number, returns
            // def; PutStr with null removes the key, so it also reads back as def.
            lock (L)
                return _o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : def;
        }

        public static void PutStr(string k, string? v)
        {
            lock (L) { if (v == null) _o.Remove(k); else _o[k] = v; }
            Save();
        }

        public static bool Bool(string k, bool def)
        {
            // A missing key, or a value TryGetValue cannot read as the requested type, falls back
            // to def; Long below follows the same rule.
            lock (L)
                return _o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : def;
        }
        public static void PutBool(string k, bool v) { lock (L) _o[k] = v; Save(); }

        public static long Long(string k, long def = 0)
        {
            lock (L)
                return _o[k] is JsonValue v && v.TryGetValue<long>(out var n) ? n : def;
        }
        public static void PutLong(string k, long v) { lock (L) _o[k] = v; Save(); }

        public static List<string> List(string k)
        {
            // Null items and empty strings are dropped on read, so a list stored with "" reads
            // back without it.
            lock (L)
                return _o[k] is JsonArray a
                    ? a.Select(x => x?.GetValue<string>() ?? "").Where(x => x != "").ToList()
                    : new List<string>();
        }

        public static void PutList(string k, IEnumerable<string> v)
        {
            lock (L) _o[k] = new JsonArray(v.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
            Save();
        }

        /// <summary>
        /// A fresh copy built from List; changing it touches the store only through PutList.
        /// </summary>
        public static HashSet<string> Set(string k) => new(List(k));

        /// <summary>
        /// Returns true when v was added and false when it was present and removed; the set is
        /// written in hash-set order, so the stored order may change.
        /// </summary>
        public static bool ToggleInSet(string k, string v)
        {
            var s = Set(k);
            var added = s.Add(v);
            if (!added) s.Remove(v);
            PutList(k, s);
            return added;
        }

        public static void PushRecent(string k, string v, int max = 40)
        {
            // With max 3 and [a,b,c], pushing b gives [b,a,c], and pushing d gives [d,a,b,c],
            // trimmed to [d,a,b].
            var l = List(k);
            l.Remove(v);
            l.Insert(0, v);
            if (l.Count > max) l.RemoveRange(max, l.Count - max);
            PutList(k, l);
        }

        public static void Remove(string k) { lock (L) _o.Remove(k); Save(); }

        // --- Pola domenowe ---

        public static string? Mac { get => Str("mac") is { Length: > 0 } s ? s : null; set => PutStr("mac", value); }
        /// <summary>
        /// These keys return null for both a missing and an empty stored value, so assigning an
        /// empty string reads back like clearing, though the key stays in the file.
        /// </summary>
        public static string? Secret { get => Str("secret") is { Length: > 0 } s ? s : null; set => PutStr("secret", value); }
        public static string? LastSync { get => Str("last_sync") is { Length: > 0 } s ? s : null; set => PutStr("last_sync", value); }
        public static string? PlaylistId { get => Str("playlist_id") is { Length: > 0 } s ? s : null; set => PutStr("playlist_id", value); }

        /// <summary>
        /// The ! holds because Str returns either a stored string or these non-null defaults; an
        /// empty stored value is returned as is, not replaced by the default.
        /// </summary>
        public static string Pin { get => Str("pin", "0000")!; set => PutStr("pin", value); }
        public static string LiveFormat { get => Str("live_format", "ts")!; set => PutStr("live_format", value); }

        public static bool Time24h { get => Bool("time24h", true); set => PutBool("time24h", value); }
        public static bool AutoLockAdult { get => Bool("auto_lock_adult", true); set => PutBool("auto_lock_adult", value); }
        public static bool HideLocked { get => Bool("hide_locked", false); set => PutBool("hide_locked", value); }
        public static bool HwDecode { get => Bool("hw_decode", true); set => PutBool("hw_decode", value); }
        public static bool LargeBuffer { get => Bool("large_buffer", false); set => PutBool("large_buffer", value); }
        public static bool AutoplayNext { get => Bool("autoplay_next", true); set => PutBool("autoplay_next", value); }
        public static bool StartFullscreen { get => Bool("start_fullscreen", false); set => PutBool("start_fullscreen", value); }

        /// <summary>
        /// Stored as a long and cast back; no range is enforced here.
        /// </summary>
        public static int Volume { get => (int)Long("volume", 100); set => PutLong("volume", value); }
        public static string? LastChannel
        {
            get => Str("last_channel") is { Length: > 0 } s ? s : null;
            set => PutStr("last_channel", value);
        }

        // Pozycje wlasnej odtwarzarki (VOD/seriale/katchup).
        public static long Position(string key) => Long("pos_" + key);
        public static void SetPosition(string key, long pos) => PutLong("pos_" + key, pos);
        /// <summary>
        /// Removes every key starting with recent_ or pos_, so saved positions go too; the keys are
        /// copied to a list first because the object cannot be changed while it is being
        /// enumerated.
        /// </summary>
        public static void ClearHistory()
        {
            lock (L)
                foreach (var k in _o.Select(p => p.Key).Where(k => k.StartsWith("recent_") || k.StartsWith("pos_")).ToList())
                    _o.Remove(k);
            Save();
        }
    }
}
