using System.Globalization;
using System.Text.RegularExpressions;

namespace Privabex.App.Services;

/// <summary>
/// Normalizes the due-time box to canonical zero-padded 24-hour <c>HH:mm</c>, the only
/// form <see cref="RepeatRule"/> can parse, regardless of what model text or legacy
/// sync data supplied. Writers must not store unparsed text as a repeat time: native
/// semantics reject repeats with <c>ARG_REPEAT_TIME_INVALID</c>, and the prior behavior
/// of skipping reschedule on parse failure left the original due date behind after Done.
/// </summary>
public static class DueTimeInput
{
    public const string InvalidMessage = "Enter a time like 9:05, 2pm or 14:30.";

    public static bool TryNormalize(string? input, out string? hhmm)
    {
        hhmm = null;
        var text = (input ?? "").Trim();
        if (text.Length == 0)
        {
            // Empty input is valid and leaves hhmm null, meaning no due time, not a parse failure.
            return true;
        }
        if (String.Equals(text, "noon", StringComparison.OrdinalIgnoreCase))
        {
            hhmm = "12:00";
            return true;
        }
        if (String.Equals(text, "midnight", StringComparison.OrdinalIgnoreCase))
        {
            hhmm = "00:00";
            return true;
        }

        // The twelve-hour form is tried first because its suffix is required. "2pm" would
        // otherwise fail both digit-only patterns.
        var match = TwelveHour.Match(text);
        if (match.Success)
        {
            var hour = Number(match.Groups[1].Value);
            var minute = match.Groups[2].Success ? Number(match.Groups[2].Value) : 0;
            if (hour is < 1 or > 12 || minute > 59)
            {
                return false;
            }

            var pm = Char.ToLowerInvariant(match.Groups[3].Value[0]) == 'p';
            // Modulo maps 12 to 0 before the pm shift. "12am" becomes 00:00, "12pm" becomes 12:00,
            // and "2pm" becomes 14:00.
            hour %= 12;
            if (pm)
            {
                hour += 12;
            }
            hhmm = Canonical(hour, minute);
            return true;
        }

        match = TwentyFourHour.Match(text);
        if (!match.Success)
        {
            // Compact only applies to three or four bare digits. Backtracking splits "930" into 9
            // and 30, giving 09:30, and "1430" into 14:30.
            match = Compact.Match(text);
        }
        if (!match.Success)
        {
            return false;
        }

        var h = Number(match.Groups[1].Value);
        var m = match.Groups[2].Success ? Number(match.Groups[2].Value) : 0;
        // The patterns only limit digit counts, so range checks here reject inputs like "25" or
        // "7:75".
        if (h > 23 || m > 59)
        {
            return false;
        }
        hhmm = Canonical(h, m);
        return true;
    }

    public static string Canonical(int hour, int minute) => $"{hour:D2}:{minute:D2}";

    /// <summary>
    /// NumberStyles.None accepts only digits, which the regex groups already guarantee, so parsing
    /// cannot throw.
    /// </summary>
    private static int Number(string digits) =>
        int.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);

    private static readonly Regex TwentyFourHour = new(
        @"^([0-9]{1,2})(?:[:.]([0-9]{2}))?$",
        RegexOptions.CultureInvariant);

    private static readonly Regex Compact = new(
        @"^([0-9]{1,2})([0-9]{2})$",
        RegexOptions.CultureInvariant);

    private static readonly Regex TwelveHour = new(
        @"^([0-9]{1,2})(?:[:.]([0-9]{2}))?\s*([ap])\.?\s*(?:m\.?)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
