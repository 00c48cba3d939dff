using System.Globalization;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// The streak rules: the single per-user <c>streak</c> document and its completion/decay updates.
/// One implementation, applied identically on completion and on app
/// open (decay display) — the same grace, decay, and start-date rules.
/// </summary>
/// <remarks>
/// <para>Rule: on a first completion of a new local day, if the last completion was exactly
/// "yesterday" the current streak is <c>current + 1</c>, otherwise the streak
/// restarts at 1 (starting today); if the new current streak reaches the longest, the longest
/// streak is refreshed and its date range moves.
/// On app open, if the streak is not "live" (last completion not today or yesterday) the displayed
/// streak is 0 and the streak document may be rewritten with streak value 0 but retained history (longest streak).</para>
/// </remarks>
public static class StreakRules
{
    private const string IsoDate = "yyyy-MM-dd";

    /// <summary>Formats a calendar day as the streak's <c>yyyy-MM-dd</c> date string.</summary>
    /// <param name="day">The day.</param>
    /// <returns>The <c>yyyy-MM-dd</c> text.</returns>
    public static string Iso(DateTime day) => day.ToString(IsoDate, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the streak document after a completion on <paramref name="today"/>, or
    /// <c>null</c> when today was already counted (the streak is unchanged).
    /// </summary>
    /// <param name="streak">The current streak doc, or <c>null</c> if there is none.</param>
    /// <param name="today">The device-local day the completion happened on.</param>
    /// <param name="timezone">The user's IANA time zone to record, or <c>null</c> for no zone field.</param>
    /// <param name="now">The timestamp to record, or <c>null</c> for no timestamp.</param>
    /// <returns>The updated streak; or <c>null</c> if today was already counted (no change).</returns>
    public static StreakData? OnCompletion(StreakData? streak, DateTime today, string? timezone = null, DateTimeOffset? now = null)
    {
        var todayIso = Iso(today.Date);
        var yesterdayIso = Iso(today.Date.AddDays(-1));
        // A missing document or missing date becomes "", which matches neither today nor
        // yesterday, so the streak restarts at 1.
        var last = streak?.LastCompletionDate ?? "";
        if (last == todayIso)
        {
            // A second completion on the same day leaves the streak unchanged, so nothing is
            // written.
            return null;
        }

        // Stored negative values are treated as 0 before counting up.
        var current = Math.Max(0, streak?.CurrentStreak ?? 0);
        var longest = Math.Max(0, streak?.LongestStreak ?? 0);

        // The day that began the current run; today when none is stored.
        var startedOn = streak?.StreakStartDate is { Length: > 0 } s ? s : todayIso;
        // A streak continues only when the last completion was exactly the previous local day. Any
        // larger gap restarts it. Example: the last completion on the 3rd and today the 5th gives
        // 1, starting on the 5th.
        var report = last == yesterdayIso;
        int newCurrent;
        string nextStart;
        if (report)
        {
            newCurrent = current + 1;
            nextStart = startedOn;
        }
        else
        {
            newCurrent = 1;
            nextStart = todayIso;
        }

        // The condition uses >=, so a run that ties the longest also takes over its date range.
        // The range keeps moving forward while the current run is the longest.
        var setBest = newCurrent >= longest;
        string nextLongestStart;
        if (setBest)
        {
            nextLongestStart = nextStart;
        }
        else
        {
            nextLongestStart = streak?.LongestStreakStartDate ?? "";
        }

        string nextLongestEnd;
        if (setBest)
        {
            nextLongestEnd = todayIso;
        }
        else
        {
            nextLongestEnd = streak?.LongestStreakEndDate ?? "";
        }

        return new StreakData
        {
            CurrentStreak = newCurrent,
            LongestStreak = Math.Max(newCurrent, longest),
            LastCompletionDate = todayIso,
            StreakStartDate = nextStart,
            LongestStreakStartDate = nextLongestStart.Length > 0 ? nextLongestStart : nextStart,
            LongestStreakEndDate = nextLongestEnd.Length > 0 ? nextLongestEnd : todayIso,
            Timezone = timezone,
            UpdatedAt = now,
        };
    }

    /// <summary>
    /// On app open, returns the decayed streak doc when the recorded streak has lapsed (so it
    /// shows 0 and any reconcile carries that), or <c>null</c> when the displayed streak is
    /// unchanged. The decayed doc zeroes <see cref="StreakData.CurrentStreak"/> and
    /// <see cref="StreakData.StreakStartDate"/> but keeps the longest streak and its dates.
    /// </summary>
    /// <param name="streak">The current streak doc, or <c>null</c> if there is none.</param>
    /// <param name="today">The device-local day on app open.</param>
    /// <param name="now">The timestamp to record on a decayed doc, or <c>null</c> for no timestamp.</param>
    /// <returns>The decayed streak, or <c>null</c> if it is already live/zero (no change to write).</returns>
    public static StreakData? OnOpen(StreakData? streak, DateTime today, DateTimeOffset? now = null)
    {
        // A missing or already-zero streak needs no decay write.
        if (streak is null || streak.CurrentStreak <= 0)
        {
            return null;
        }

        if (IsLive(streak, today))
        {
            return null;
        }

        return new StreakData
        {
            CurrentStreak = 0,
            LongestStreak = streak.LongestStreak,
            LastCompletionDate = streak.LastCompletionDate,
            StreakStartDate = "",
            LongestStreakStartDate = streak.LongestStreakStartDate,
            LongestStreakEndDate = streak.LongestStreakEndDate,
            Timezone = streak.Timezone,
            UpdatedAt = now,
        };
    }

    /// <summary>The streak number the UI shows: the current streak, or 0 once it has decayed.</summary>
    /// <param name="streak">The streak doc, or <c>null</c>.</param>
    /// <param name="today">The device-local day for the check.</param>
    /// <returns>The current streak if still live, otherwise 0.</returns>
    public static int Shown(StreakData? streak, DateTime today) =>
        streak is { } s && IsLive(s, today) ? Math.Max(0, s.CurrentStreak) : 0;

    /// <summary>The day/days noun for a streak number: <c>"day"</c> for 1, <c>"days"</c> otherwise.</summary>
    /// <param name="count">The streak number.</param>
    /// <returns><c>"day"</c> or <c>"days"</c>.</returns>
    public static string DayWord(int count) => count == 1 ? "day" : "days";

    /// <summary>The longest-streak noun phrase: <c>"1 day"</c> / <c>"12 days"</c>.</summary>
    /// <param name="streak">The streak doc, or <c>null</c>.</param>
    /// <returns>The phrase, with the day/days noun.</returns>
    public static string LongestLabel(StreakData? streak)
    {
        var n = Math.Max(0, streak?.LongestStreak ?? 0);
        return $"{n} {DayWord(n)}";
    }

    /// <summary>
    /// The "started on" label, or <c>null</c> when there is no active streak. The user-visible date
    /// format, so it follows a format culture.
    /// </summary>
    /// <param name="streak">The streak doc, or <c>null</c>.</param>
    /// <param name="culture">The format culture; <c>null</c> → <c>CultureInfo.CurrentCulture</c>.</param>
    /// <returns>The medium-date text, or <c>null</c> if the start date is unset or unparseable.</returns>
    public static string? StartedLabel(StreakData? streak, CultureInfo? culture = null)
    {
        var s = streak?.StreakStartDate;
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        // The stored date is parsed with the fixed yyyy-MM-dd format and the invariant culture.
        // Only the output follows the display culture. Text that does not parse shows no label
        // instead of throwing.
        return DateTime.TryParseExact(s, IsoDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day.ToString("MMM d, yyyy", culture ?? CultureInfo.CurrentCulture)
            : null;
    }

    /// <summary>The user's IANA time zone id, for the streak doc's time-zone field — the local zone when given none.</summary>
    /// <param name="zone">The zone to read; <c>null</c> → <see cref="TimeZoneInfo.Local"/>.</param>
    /// <returns>The zone's own id when it is an IANA id; otherwise the IANA id mapped from its Windows id; or the zone's id unchanged when no mapping exists.</returns>
    public static string IanaZoneId(TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        if (zone.HasIanaId)
        {
            return zone.Id;
        }

        // When there is no IANA mapping, the Windows id is returned as it is, so the recorded zone
        // is not always an IANA id.
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) && !string.IsNullOrEmpty(iana)
            ? iana
            : zone.Id;
    }

    private static bool IsLive(StreakData streak, DateTime today)
    {
        var last = streak.LastCompletionDate ?? "";
        // A streak is live when the last completion was today or yesterday. Yesterday is the
        // one-day grace period before the streak shows 0.
        return last == Iso(today.Date) || last == Iso(today.Date.AddDays(-1));
    }
}
