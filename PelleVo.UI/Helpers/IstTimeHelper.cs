using System.Globalization;

namespace PelleVo.UI.Helpers;

/// <summary>India Standard Time (IST, UTC+5:30) — fixed region for user-facing clock and “today” defaults (API still returns UTC ISO for storage/tooling).</summary>
public static class IstTimeHelper
{
    /// <remarks>
    /// Resolves Windows <c>India Standard Time</c> first, then falls back to <c>Asia/Kolkata</c>,
    /// and finally to a custom fixed-offset zone when the system zone data is invalid.
    /// </remarks>
    private static TimeZoneInfo ResolveIstZone()
    {
        // Windows zone ids are tried first; on platforms using IANA data the Windows id is not
        // found and the Asia/Kolkata lookup runs instead.
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata");
        }
        catch (InvalidTimeZoneException)
        {
            // Fixed +5:30 with no daylight rules, so the clock stays correct even when the system
            // zone data cannot be read.
            return TimeZoneInfo.CreateCustomTimeZone("IST", TimeSpan.FromHours(5.5), "India Standard Time", "India Standard Time");
        }
    }

    /// <summary>
    /// Resolved once per process; every Now, Today and ToApiDate call shares this zone.
    /// </summary>
    public static readonly TimeZoneInfo IstZone = ResolveIstZone();

    /// <summary>Current instant expressed in IST.</summary>
    public static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, IstZone);

    /// <summary>Calendar date “today” in IST.</summary>
    public static DateTime Today => Now.Date;

    /// <summary>Format IST calendar date as <c>yyyy-MM-dd</c> for API query/body usage.</summary>
    public static string ToApiDate(DateTime? value = null)
        => (value ?? Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats an API instant (naive IST from SP or ISO 8601 <c>…Z</c>) for the clock column (default 12-hour hh:mm tt).
    /// </summary>
    public static string FormatClock(string istDateTime, string format = "hh:mm tt")
    {
        if (string.IsNullOrWhiteSpace(istDateTime))
            return "";

        var t = istDateTime.Trim();
        // A trailing Z marks a UTC instant, which is converted to IST before formatting.
        if (t.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
            && DateTime.TryParse(t, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
            return TimeZoneInfo.ConvertTimeFromUtc(utc, IstZone).ToString(format, CultureInfo.InvariantCulture);
        if (t.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            t = t[..^1].Trim();

        // Invariant culture first keeps ISO strings stable; the current culture is only a fallback
        // for locale-formatted text.
        if (DateTime.TryParse(
                t,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite |
                DateTimeStyles.AssumeLocal,
                out var dt)
            || DateTime.TryParse(
                t,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite |
                DateTimeStyles.AssumeLocal,
                out dt))
        {
            return dt.ToString(format, CultureInfo.InvariantCulture);
        }

        // Unparseable input yields an empty cell, never the raw text.
        return "";
    }
}
