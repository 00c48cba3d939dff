namespace Privabex.App.Services.Reminders;

/// <summary>Everything that decides one plan: clocks, device state, the current
/// tree, and the platform's limits. Pure data so the builder stays
/// table-driven-testable.</summary>
public sealed class ReminderPlanInput
{
    public string AccountId { get; init; }
    public bool DeviceOn { get; init; }
    public DateTimeOffset Now { get; init; }
    public IReadOnlyList<ReminderTree> Trees { get; init; } = [];
    public IReadOnlyList<ReminderProject> Projects { get; init; } = [];
    public IReadOnlyCollection<string> PersonIds { get; init; } = [];
    public ReminderSettings Settings { get; init; } = ReminderSettings.Defaults;
    public IReadOnlyList<ReminderSnooze> Snoozes { get; init; } = [];
    /// <summary>
    /// Defaults to UTC, so local reminder times shift unless the caller supplies the user's zone.
    /// </summary>
    public TimeZoneInfo TimeZone { get; init; } = TimeZoneInfo.Utc;
    public bool Use24Hour { get; init; }
    /// <summary>
    /// Defaults to the Linux limits, which have no scheduler ceilings, so an input that never sets
    /// Limits is planned uncapped with catch-up on.
    /// </summary>
    public ReminderLimits Limits { get; init; } = ReminderLimits.Linux;
    // Last scheduled survivors.
    public IReadOnlyList<PlannedNotification> CarriedOver { get; init; } = [];
}

/// <summary>One plan = one reschedule: the capped ordered schedule plus the badge
/// target and its change date.</summary>
public sealed class ReminderPlan
{
    public IReadOnlyList<PlannedNotification> Items { get; init; } = [];
    public int Badge { get; init; }
    /// <summary>
    /// Null when no later badge change is planned.
    /// </summary>
    public DateTimeOffset? NextBadgeChangeAt { get; init; }
    public DateTimeOffset Now { get; init; }
    /// <summary>
    /// Keys compare ordinally, so identifiers differing only in case or culture rules stay separate
    /// entries.
    /// </summary>
    public IReadOnlyDictionary<string, DateTimeOffset> ReminderTimes { get; init; } = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    public IReadOnlyList<ReminderSnooze> Snoozes { get; init; } = [];
    // Whether the device's own switch suppressed this plan.
    public bool DeviceOff { get; init; }
}
