using System;
using System.Globalization;

namespace Privabex.App.Services;

/// <summary>
/// The app-wide 12/24-hour preference. A setter event keeps any open page
/// live-updating when the user flips the choice.
/// </summary>
public static class TimeFormatting
{
    /// <summary>
    /// volatile so a change made on one thread is seen by readers on others without locking.
    /// </summary>
    private static volatile bool _use24Hour;

    /// <summary>
    /// True → stored times render as <c>14:00</c>; false → <c>2 PM</c>.
    /// </summary>
    public static bool Use24Hour
    {
        get => _use24Hour;
        set
        {
            // Setting the same value raises no event, so pages don't refresh needlessly.
            if (_use24Hour == value) return;
            _use24Hour = value;
            FormatChanged?.Invoke();
        }
    }

    public static event Action? FormatChanged;

    /// <summary>
    /// The locale's own default, for seeding (never forcing) <see cref="Use24Hour"/>.
    /// </summary>
    public static bool LocalePrefers24Hour =>
        CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('H');

    /// <summary>
    /// Format a stored canonical time (<c>HH:mm</c>) for display under the current
    /// preference. Unset or unparseable values are returned unchanged.
    /// </summary>
    public static string? Format(string? storedTime)
    {
        // Unlike Display, unparseable input comes back unchanged instead of as null.
        if (string.IsNullOrWhiteSpace(storedTime)) return storedTime;
        return TimeFormat.Display(storedTime, Use24Hour) ?? storedTime;
    }

    /// <summary>
    /// Display for a stored time under the current preference.
    /// <c>null</c> rather than raw text for anything that isn't a valid time.
    /// </summary>
    public static string? Display(string? storedTime)
    {
        // Always returns null for invalid input, so no raw stored text is ever shown.
        var parsed = TimeFormat.ParseStored(storedTime);
        return parsed is null
            ? null
            : TimeFormat.Display(parsed.Value.Hour, parsed.Value.Minute, Use24Hour);
    }
}
