/*
 * Turns instrument date text, plus an optional separate time text, into an invariant "yyyy-MM-dd
 * HH:mm:ss" string, or null. Normalize tries the patterns in a fixed order: year-first, compact
 * digits, day with month name, numeric day/month, then bare numbers. The first regex that matches
 * decides the result, even if Make then rejects its parts. A separate time is applied only when
 * the parsed value sits at midnight, and results outside the 2000 to one-year-ahead window become
 * null.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// Explicit, separator-agnostic date parsing for the heterogeneous formats instrument
/// outputs carry. Never uses <see cref="DateTime.TryParse(string)"/>, whose behaviour is
/// locale-ambiguous: 03/04/2026 is decided by CONTENT (a day &gt; 12 proves
/// day-first, otherwise day-first is assumed), and a value it cannot parse is returned null.
/// </summary>
public static class QcDates
{
    public static string? Normalize(string? date, string? time = null)
    {
        var s = (date ?? "").Trim();
        if (s.Length == 0) return null;

        DateTime? d = null;

        // YYYY-MM-DD <time>  |  YYYY/MM/DD  |  YYYY.MM.DD
        Match m;
        // Iso has no end anchor, so trailing text after the time is ignored.
        if ((m = Iso.Match(s)).Success) d = Make(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value);
        // compact: YYYYMMDD or YYYYMMDDHHmm[ss]
        else if ((m = Compact.Match(s)).Success) d = Make(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value);
        // named month: 04-Mar-2026 / 04 March 2026
        else if ((m = MonName.Match(s)).Success)
        {
            // The month is found by prefix: "March" starts with "Mar", giving index 2, then month
            // 3. The empty thirteenth entry is skipped, and no match yields 0, which leaves d
            // null.
            var mo = Array.FindIndex(CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames,
                x => x.Length > 0 && m.Groups[2].Value.StartsWith(x, StringComparison.OrdinalIgnoreCase)) + 1;
            if (mo > 0) d = Make(Year(m.Groups[3].Value), mo.ToString(), m.Groups[1].Value, m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value);
        }
        // numeric d/m/y or m/d/y — disambiguated by content
        else if ((m = DayFirst.Match(s)).Success)
        {
            var a = int.Parse(m.Groups[1].Value); var b = int.Parse(m.Groups[2].Value);
            // For 04/13/2026, a=4 and b=13, so neither test holds and the month comes first. For
            // 13/13, dayFirst is true and Make returns null.
            var dayFirst = b <= 12 || a > 12; // 13/04/2026 proves DD/MM; 04/13/2026 proves MM/DD
            var h = m.Groups[4].Value; // 12-hour clock + AM/PM
            if (h.Length > 0 && m.Groups[7].Success)
            {
                h = Hour12(int.Parse(h), m.Groups[7].Value).ToString();
            }
            d = dayFirst
                ? Make(Year(m.Groups[3].Value), b.ToString(), a.ToString(), h, m.Groups[5].Value, m.Groups[6].Value)
                : Make(Year(m.Groups[3].Value), a.ToString(), b.ToString(), h, m.Groups[5].Value, m.Groups[6].Value);
        }
        else if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var ms))
        {
            // Ticks, epoch in ms, epoch in s, or an Excel/OLE serial day number.
            try
            {
                // The thresholds pick the unit by size: about 1.7e12 is read as epoch
                // milliseconds, about 1.7e9 as epoch seconds, and about 45000 as an OLE day
                // serial. Values in the gaps stay null, and out-of-range conversions are caught.
                if (ms > 1e17) d = new DateTime((long)ms);
                else if (ms > 1e12) d = DateTimeOffset.FromUnixTimeMilliseconds((long)ms).LocalDateTime;
                else if (ms > 9e8 && ms < 5e9) d = DateTimeOffset.FromUnixTimeSeconds((long)ms).LocalDateTime;
                else if (ms > 30000 && ms < 80000) d = DateTime.FromOADate(ms);
            }
            catch { d = null; }
        }

        if (d is null) return null;

        // A parsed value at exactly midnight is also treated as having no time, so a given time
        // overwrites it.
        if (d.Value.TimeOfDay == TimeSpan.Zero && !string.IsNullOrWhiteSpace(time))
        {
            var tm = TimeOnly.Match(time!);
            if (tm.Success)
            {
                int hh = int.Parse(tm.Groups[1].Value);
                if (tm.Groups[4].Success) hh = Hour12(hh, tm.Groups[4].Value);
                // Hours of 24 or more are dropped and the date is kept at midnight.
                if (hh < 24) d = d.Value.Date.Add(new TimeSpan(hh, int.Parse(tm.Groups[2].Value), tm.Groups[3].Success ? int.Parse(tm.Groups[3].Value) : 0));
            }
            else if (double.TryParse(time, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial > 0 && serial < 1)
            {
                // The time is read as a fraction of a day, so 0.5 becomes 43200 seconds, which is
                // 12:00:00.
                d = d.Value.Date.AddSeconds(Math.Round(serial * 86400));
            }
        }

        // The upper bound uses local now, so the same input can flip to null as time passes.
        return d.Value is { Year: >= 2000 } x && x <= DateTime.Now.AddYears(1)
            ? d.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : null;
    }

    private static string Year(string y) => y.Length == 2 ? "20" + y : y;
    /// <summary>
    /// With the 12-hour rule, 12 AM becomes 0, 12 PM stays 12 and 3 PM becomes 15.
    /// </summary>
    private static int Hour12(int h, string ap) => ap.ToLowerInvariant() == "pm" ? (h < 12 ? h + 12 : h) : (h == 12 ? 0 : h);

    private static DateTime? Make(string y, string mo, string d, string h, string mi, string s)
    {
        int I(string x) => x.Length > 0 ? int.Parse(x) : 0;
        // Empty groups count as 0, and an impossible day or month throws inside the try, so Make
        // returns null instead.
        try { return new DateTime(I(y), I(mo), I(d), I(h), I(mi), I(s)); } catch { return null; }
    }

    private static readonly Regex Iso = new(@"^(\d{4})[-/.](\d{1,2})[-/.](\d{1,2})(?:[ T](\d{1,2}):(\d{2})(?::(\d{2}))?)?", RegexOptions.Compiled);
    private static readonly Regex Compact = new(@"^(\d{4})(\d{2})(\d{2})(?:(\d{2})(\d{2})(\d{2})?)?$", RegexOptions.Compiled);
    private static readonly Regex DayFirst = new(@"^(\d{1,2})[-/.](\d{1,2})[-/.](\d{2,4})(?:[ T](\d{1,2}):(\d{2})(?::(\d{2}))?\s*([AaPp][Mm])?)?", RegexOptions.Compiled);
    private static readonly Regex MonName = new(@"^(\d{1,2})[-/ .]([A-Za-z]{3,9})[-/ .,]+(\d{2,4})(?:[ T](\d{1,2}):(\d{2})(?::(\d{2}))?)?", RegexOptions.Compiled);
    /// <summary>
    /// This pattern is unanchored, so the first h:mm anywhere in the time text is used.
    /// </summary>
    private static readonly Regex TimeOnly = new(@"(\d{1,2}):(\d{2})(?::(\d{2}))?\s*([AaPp][Mm])?", RegexOptions.Compiled);
}
