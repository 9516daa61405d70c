/*
 * Formats dates, clock times and durations for display, with the clock style chosen by the
 * Prefs.Time24h setting.
 */
using System;
using System.Globalization;

namespace ObdaRix.Core
{
    public static class Fmt
    {
        public static string Date(DateTime d) => d.ToString("dd.MM.yyyy");

        public static string Time(DateTime d) =>
            Prefs.Time24h ? d.ToString("HH:mm") : d.ToString("h:mm tt", CultureInfo.InvariantCulture);

        public static string Duration(long ms)
        {
            if (ms < 0) ms = 0;
            var t = TimeSpan.FromMilliseconds(ms);
            // 3,725,000 ms is 1 h 2 min 5 s and gives 1:02:05, while 65,000 ms gives 01:05;
            // negative input is clamped to zero first.
            return t.TotalHours >= 1
                ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
                : $"{t.Minutes:00}:{t.Seconds:00}";
        }
    }
}
