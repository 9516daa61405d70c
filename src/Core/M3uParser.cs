/*
 * Reads an M3U playlist line by line. Each #EXTINF line stores the attributes and name for the
 * next non-comment line, which is taken as the stream URL. Add then sorts that entry by its URL
 * path into channels, movies or episodes. Categories come from group-title and are created on
 * first use, with their order recorded. Episodes are grouped into shows keyed by category and show
 * title. The EPG address is read from the #EXTM3U header.
 */
using System.Text.RegularExpressions;

namespace ObdaRix.Core;

/// <summary>
/// Parser list M3U / M3U plus: /movie/ to filmy, /series/ to odcinki (grupowane w seriale),
/// reszta to kanały telewizji.
/// </summary>
public static class M3uParser
{
    public class Result
    {
        public string EpgUrl = "";
        public List<Channel> Live = [];
        public List<Vod> Vod = [];
        public List<Vod> Series = [];
        /// <summary>Episodes by the id of their show in Series.</summary>
        public Dictionary<string, List<Episode>> Episodes = [];
        public Dictionary<string, Category> LiveCats = [], VodCats = [], SeriesCats = [];
        /// <summary>Category ids in order of first appearance.</summary>
        public List<string> LiveOrder = [], VodOrder = [], SeriesOrder = [];
    }

    /// <summary>
    /// Matches key="value" pairs. Keys may hold letters, digits, underscores and hyphens, and a
    /// value cannot contain a double quote.
    /// </summary>
    private static readonly Regex Attr = new(@"([\w-]+)=""([^""]*)""");
    /// <summary>
    /// Group 1 is the shortest text before the mark, without trailing spaces, dots, underscores or
    /// hyphens, so "Dom.S02E05" gives "Dom", 2 and 5. Case is ignored, so "Dom s1 e3" also matches.
    /// </summary>
    private static readonly Regex SxE = new(@"^(.*?)[\s._-]*S(\d{1,3})\s*E(\d{1,4})", RegexOptions.IgnoreCase);

    public static Result Parse(Stream input)
    {
        var r = new Result();
        // Disposing the reader also disposes the input stream, so the caller's stream is closed
        // once Parse returns.
        using var rd = new StreamReader(input);
        // Null until an #EXTINF line is seen and reset after each URL, so a URL line with no
        // #EXTINF before it is skipped.
        Dictionary<string, string>? attrs = null;
        var name = "";
        string? line;
        while ((line = rd.ReadLine()) != null)
        {
            // Trimming drops carriage returns and indentation, so files with CRLF line ends parse
            // the same.
            line = line.Trim();
            if (line.StartsWith("#EXTM3U"))
            {
                var a = Attrs(line);
                // url-tvg is taken before x-tvg-url. With neither, EpgUrl is empty.
                r.EpgUrl = a.GetValueOrDefault("url-tvg") ?? a.GetValueOrDefault("x-tvg-url") ?? "";
            }
            else if (line.StartsWith("#EXTINF"))
            {
                attrs = Attrs(line);
                // With the quoted attributes removed, the display name follows the first comma.
                var rest = Attr.Replace(line, "");
                // Example: `#EXTINF:-1 group-title="News",Kanał 1` becomes `#EXTINF:-1 ,Kanał 1`
                // and yields "Kanał 1". With no comma, IndexOf gives -1, so the whole remainder
                // becomes the name.
                name = rest[(rest.IndexOf(',') + 1)..].Trim();
            }
            else if (line.Length > 0 && !line.StartsWith('#') && attrs != null)
            {
                // An empty display name falls back to tvg-name, which may itself be empty.
                Add(r, attrs, name != "" ? name : attrs.GetValueOrDefault("tvg-name", ""), line);
                attrs = null;
            }
        }
        return r;
    }

    private static Dictionary<string, string> Attrs(string line)
    {
        var d = new Dictionary<string, string>();
        // Keys are lowercased, and TryAdd keeps the first value when a key repeats.
        foreach (Match m in Attr.Matches(line)) d.TryAdd(m.Groups[1].Value.ToLowerInvariant(), m.Groups[2].Value);
        return d;
    }

    private static string Cat(Dictionary<string, Category> cats, List<string> order, Dictionary<string, string> a)
    {
        // A missing or empty group-title puts the entry in "Inne". The group text serves as both
        // the id and the name of the category.
        var g = a.GetValueOrDefault("group-title") is { Length: > 0 } t ? t : "Inne";
        // Each group enters the order list once, at its first appearance.
        if (!cats.ContainsKey(g)) { cats[g] = new Category(g, g); order.Add(g); }
        return g;
    }

    private static void Add(Result r, Dictionary<string, string> a, string name, string url)
    {
        var logo = a.GetValueOrDefault("tvg-logo", "");
        // The path test is a plain substring check on the whole URL, so /movie/ is chosen if both
        // /movie/ and /series/ appear.
        if (url.Contains("/movie/"))
            r.Vod.Add(new Vod(url, name, logo, Cat(r.VodCats, r.VodOrder, a), url));
        else if (url.Contains("/series/"))
        {
            var cat = Cat(r.SeriesCats, r.SeriesOrder, a);
            // Season and episode numbers have at most 3 and 4 digits, so the int.Parse calls below
            // cannot overflow.
            var m = SxE.Match(name);
            // If nothing precedes the mark, as in "S01E01", the full name becomes the show title.
            var show = m.Success && m.Groups[1].Value.Trim() != "" ? m.Groups[1].Value.Trim() : name;
            // The same title in two categories makes two shows, e.g. "Seriale/Dom" and
            // "Dzieci/Dom".
            var id = cat + "/" + show;
            if (!r.Episodes.TryGetValue(id, out var eps))
            {
                // A show takes the logo of its first episode and is built from id, title, logo and
                // category only.
                r.Series.Add(new Vod(id, show, logo, cat));
                r.Episodes[id] = eps = [];
            }
            // Without an S01E02 mark the episode goes into season 1, in list order.
            eps.Add(m.Success
                ? new Episode(url, name, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), url, logo)
                : new Episode(url, name, 1, eps.Count + 1, url, logo));
        }
        else
            r.Live.Add(new Channel(url, r.Live.Count + 1, name, logo, url, Cat(r.LiveCats, r.LiveOrder, a),
                a.GetValueOrDefault("tvg-id", ""), a.GetValueOrDefault("catchup", "") != ""));
    }
}
