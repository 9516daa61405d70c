/*
 * Reads an XMLTV stream node by node and collects programmes per channel id. It keeps only
 * programmes whose times overlap the window from seven days back to two days ahead and, when
 * wanted is given, whose channel is in that set. The current programme's fields live in local
 * variables; Flush turns them into a Programme when the programme element ends, and a null ch
 * marks a programme being skipped. Date converts the start and stop attributes to local time.
 */
using System.Xml;

namespace ObdaRix.Core;

/// <summary>
/// Pull-parses XMLTV (&lt;tv&gt; / &lt;programme channel= start= stop= &gt; &lt;title&gt;…)
/// streaming — multi-MB files don't need a DOM. <see cref="Parse"/> returns
/// programs in the −7d…+2d window grouped by channel/EPG-id, sorted by start.
/// </summary>
public static class XmlTv
{
    public static Dictionary<string, List<Programme>> Parse(Stream input, HashSet<string>? wanted)
    {
        var now = DateTime.Now;
        var min = now.AddDays(-7);
        var max = now.AddDays(2);
        var res = new Dictionary<string, List<Programme>>();

        // programme element + <title>/<desc> text — we flush at end of element.
        // Accepts both bare XMLTV ("20260710120000 +0200") and padded variants.
        string? ch = null;
        DateTime start = default, end = default; string title = "", desc = "";

        void Flush()
        {
            // A skipped programme, or a second Flush on the same end tag, adds nothing because ch
            // is already null.
            if (ch is not null)
            {
                if (!res.TryGetValue(ch, out var list)) res[ch] = list = [];
                list.Add(new Programme(title, desc, start, end));
            }
            ch = null;
        }

        using var rdr = XmlReader.Create(input, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true, IgnoreWhitespace = true,
            XmlResolver = null // XXE/SSRF safe: never fetch DTD/entity URLs
        });
        try
        {
            // After reading an element's content the reader already stands on the next node.
            var positioned = false;
            // ReadElementContentAsString already moves past the end tag, so calling Read again
            // would skip the node that follows.
            while (positioned || rdr.Read())
            {
                positioned = false;
                if (rdr.NodeType == XmlNodeType.Element)
                {
                    switch (rdr.Name)
                    {
                        case "programme":
                            ch = rdr.GetAttribute("channel");
                            start = Date(rdr.GetAttribute("start"));
                            end = Date(rdr.GetAttribute("stop"));
                            title = ""; desc = "";
                            // A missing or unreadable stop gives the default time, which is before
                            // min, so the programme is dropped; a missing start still passes when
                            // stop is inside the window.
                            if (ch is null || end < min || start > max || (wanted is not null && !wanted.Contains(ch))) ch = null;
                            // A self-closing programme has no title and no end tag, so it is
                            // skipped.
                            if (rdr.IsEmptyElement) ch = null;
                            break;
                        case "title":
                            // Only the first non-empty title is kept; an empty first title lets a
                            // later one replace it.
                            if (ch is not null && title == "")
                            {
                                title = rdr.ReadElementContentAsString();
                                positioned = true;
                                if (rdr.NodeType == XmlNodeType.EndElement && rdr.Name == "programme") Flush();
                            }
                            break;
                        case "desc":
                            if (ch is not null && desc == "")
                            {
                                desc = rdr.ReadElementContentAsString();
                                positioned = true;
                                if (rdr.NodeType == XmlNodeType.EndElement && rdr.Name == "programme") Flush();
                            }
                            break;
                    }
                }
                else if (rdr.NodeType == XmlNodeType.EndElement && rdr.Name == "programme") Flush();
            }
        }
        catch (XmlException) { /* cut file = what we have */ }
        // Each list is ordered by start; the XmlException catch above keeps whatever was read
        // before a truncated or malformed part.
        foreach (var l in res.Values) l.Sort((a, b) => a.Start.CompareTo(b.Start));
        return res;
    }

    /// <summary>yyyyMMddHHmmss [±HHmm] → local time.</summary>
    private static DateTime Date(string? s)
    {
        // Missing values give default, which Parse treats as outside the window when it is a stop
        // time.
        if (string.IsNullOrWhiteSpace(s)) return default;
        s = s.Trim();
        // First try: the offset form, with a space inserted after the 14 digits.
        if (s.Length >= 19 && DateTimeOffset.TryParseExact(s[..14] + " " + s[14..].Trim(),
                "yyyyMMddHHmmss zzz", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var a))
            return a.LocalDateTime;
        var tz = s.Length > 14 ? s[14..].Trim() : "";
        // Fallback for a five-character offset read by hand; for example, "+0530" gives hh 5 and
        // mm 30, an offset of 5:30, and a leading '-' negates it.
        if (tz.Length == 5 && DateTime.TryParseExact(s[..14], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var b)
            && int.TryParse(tz.AsSpan(1..3), out var hh) && int.TryParse(tz.AsSpan(3..5), out var mm))
        {
            var off = new TimeSpan(hh, mm, 0); if (tz[0] == '-') off = -off;
            return new DateTimeOffset(b, off).LocalDateTime;
        }
        // With no usable offset, the first 14 digits are returned unconverted, as if already local
        // time.
        if (s.Length >= 14 && DateTime.TryParseExact(s[..14], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var c))
            return c;
        // Shorter or non-numeric values give default.
        return default;
    }
}
