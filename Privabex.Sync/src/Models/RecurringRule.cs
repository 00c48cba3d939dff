using Privabex.Sync.Parsing;

namespace Privabex.Sync.Models;

public enum RecurringFrequency
{
    Daily,
    Weekly,
    Monthly,
    Yearly,
}

/// <summary>
/// A task's repeat rule. DaysOfWeek are ISO weekdays (Monday 1 … Sunday 7) and only mean anything
/// to a Weekly repeat. Wire: frequency, interval, daysOfWeek, endDate.
/// </summary>
public sealed record RecurringRule(RecurringFrequency Frequency, int Interval, List<int>? DaysOfWeek, DateTimeOffset? EndDate)
{
    /// <summary>
    /// The first occurrence after <paramref name="from"/>'s calendar day, or null once it falls past
    /// EndDate. Steps are taken on the local calendar day and rebuilt with
    /// <see cref="DueDates.ForCalendarDay"/>, so a step never drifts across a DST change.
    /// </summary>
    public DateTimeOffset? NextOccurrence(DateTimeOffset from)
    {
        var day = DateOnly.FromDateTime(from.LocalDateTime);
        int step = Math.Max(1, Interval);
        DateOnly next = Frequency switch
        {
            RecurringFrequency.Daily => day.AddDays(step),
            RecurringFrequency.Weekly => NextWeekly(day, step),
            RecurringFrequency.Monthly => day.AddMonths(step),
            _ => day.AddYears(step),
        };
        if (EndDate is { } end && next > DateOnly.FromDateTime(end.LocalDateTime)) return null;
        return DueDates.ForCalendarDay(next.Year, next.Month, next.Day);
    }

    /// <summary>
    /// With days: a later chosen day of the same week, else the first chosen day of the week
    /// <paramref name="step"/> weeks on. Without days: the same weekday <paramref name="step"/> weeks on.
    /// </summary>
    private DateOnly NextWeekly(DateOnly day, int step)
    {
        var days = (DaysOfWeek ?? []).Where(d => d is >= 1 and <= 7).Distinct().Order().ToList();
        if (days.Count == 0) return day.AddDays(7 * step);
        int today = SmartInputCalendar.IsoWeekday(day);
        foreach (int d in days)
            if (d > today) return day.AddDays(d - today);
        return day.AddDays(7 * step - today + days[0]);
    }
}
