using System;
using System.Globalization;

namespace Privabex.App.Services;

/// <summary>
/// Parsing and display for stored times (<c>HH:mm</c>, 24-hour).
/// </summary>
public static class TimeFormat
{
    /// <summary>09:00 — the default time.</summary>
    public const int DefaultHour = 9;
    public const int DefaultMinute = 0;

    /// <summary>Zero-padded canonical storage form, always 24-hour, locale-independent.</summary>
    public static string Canonical(int hour, int minute) =>
        string.Create(CultureInfo.InvariantCulture, $"{Math.Clamp(hour, 0, 23):D2}:{Math.Clamp(minute, 0, 59):D2}");

    /// <summary>
    /// Parse a stored time via the canonical validator's own definition of valid.
    /// </summary>
    public static (int Hour, int Minute)? ParseStored(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        if (!DueTimeInput.TryNormalize(stored, out var canonical)) return null;
        // Reads fixed positions, relying on the normalizer's HH:mm output.
        if (canonical is null) return null;
        return (
            int.Parse(canonical.AsSpan(0, 2), NumberStyles.None, CultureInfo.InvariantCulture),
            int.Parse(canonical.AsSpan(3, 2), NumberStyles.None, CultureInfo.InvariantCulture));
    }

    /// <summary>Canonical form of a stored time, or <c>null</c> when unset/invalid.</summary>
    public static string? Normalize(string? stored)
    {
        var parsed = ParseStored(stored);
        return parsed is null ? null : Canonical(parsed.Value.Hour, parsed.Value.Minute);
    }

    /// <summary>
    /// Display for a stored time. <c>null</c> when unset or invalid,
    /// so callers never fall back to showing the raw stored string.
    /// </summary>
    public static string? Display(string? stored, bool use24Hour)
    {
        var parsed = ParseStored(stored);
        return parsed is null ? null : Display(parsed.Value.Hour, parsed.Value.Minute, use24Hour);
    }

    public static string Display(int hour, int minute, bool use24Hour)
    {
        if (use24Hour) return Canonical(hour, minute);
        var (h12, pm) = To12Hour(hour);
        // Whole hours drop the minutes: 14:00 shows as "2 PM", 14:05 as "2:05 PM".
        return minute == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{h12} {(pm ? "PM" : "AM")}")
            : string.Create(CultureInfo.InvariantCulture, $"{h12}:{minute:D2} {(pm ? "PM" : "AM")}");
    }

    /// <summary>24-hour → 12-hour: <c>0→12 AM</c>, <c>12→12 PM</c>, <c>13→1 PM</c>.</summary>
    public static (int Hour12, bool IsPm) To12Hour(int hour24)
    {
        // Wraps any integer into 0–23 first, so -1 becomes 23 and 25 becomes 1.
        var h = ((hour24 % 24) + 24) % 24;
        var pm = h >= 12;
        var h12 = h % 12;
        return (h12 == 0 ? 12 : h12, pm);
    }

    /// <summary>12-hour + meridiem → 24-hour.</summary>
    public static int From12Hour(int hour12, bool isPm)
    {
        // Clamps to 1–12 first; 12 maps to 0 so 12 AM is 0 and 12 PM is 12.
        var h = Math.Clamp(hour12, 1, 12) % 12;
        return isPm ? h + 12 : h;
    }
}
