namespace Privabex.App.Services.Reminders;

/// <summary>What one platform's scheduler can hold: per-task reminders, daily
/// occurrence requests, badge-only requests, the catch-up batch, and a
/// total pending-request cap.</summary>
public sealed record ReminderLimits(int MaxTaskItems, int DailyOccurrences, bool CountedDaily, bool CatchUp,
    int MaxTotal = int.MaxValue, int BadgeOnlyRequests = 0)
{
    /// <summary>Windows toast schedules; overdue reminders are caught up.</summary>
    public static readonly ReminderLimits Windows = new(200, 7, false, true);

    /// <summary>No scheduler ceilings; one counted daily occurrence.</summary>
    public static readonly ReminderLimits Linux = new(int.MaxValue, 1, true, true);

    /// <summary>64 pending requests total, no catch-up, and two badge-only
    /// requests.</summary>
    public static readonly ReminderLimits Apple = new(MaxTaskItems: int.MaxValue, DailyOccurrences: 1,
        CountedDaily: false, CatchUp: false, MaxTotal: 64, BadgeOnlyRequests: 2);
}
