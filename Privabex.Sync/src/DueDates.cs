namespace Privabex.Sync;

/// <summary>
/// Due dates are calendar days; every reader takes <c>.LocalDateTime.Date</c>.
/// </summary>
public static class DueDates
{
    /// <summary>
    /// The instant that stands for a calendar day: local noon, which stays on that day whatever a
    /// DST change does to the offset.
    /// </summary>
    public static DateTimeOffset ForCalendarDay(int year, int month, int day) =>
        new(new DateTime(year, month, day, 12, 0, 0, DateTimeKind.Local));
}
