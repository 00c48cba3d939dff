using System.Globalization;

namespace Privabex.App.Services.Reminders;

/// <summary>
/// One local notification the OS should hold. The identifier is stable for a
/// given fire, so re-scheduling replaces the request instead of stacking a
/// duplicate, and snoozing is just scheduling a different identifier.
/// </summary>
public sealed record PlannedNotification(string Identifier, ReminderKind Kind,
    DateTimeOffset FireAt, string Title, string Body, bool CanComplete,
    bool CanSnooze, ReminderPayload Payload, bool BuiltAtDelivery = false,
    int? Badge = null)
{
    /// <summary>Whether the notification is delivered without sound or banner.</summary>
    public bool Silent { get; init; }

    /// <summary>
    /// The identifier for a task's reminder. It also replaces any older
    /// request for another time, so moving a due time never doubles up.
    /// </summary>
    public static string ReminderId(string taskId) => "reminder." + taskId;

    /// <summary>The identifier for a task's snoozed reruns.</summary>
    public static string SnoozeId(string taskId) => "snooze." + taskId;

    /// <summary>
    /// The identifier for one day's due-today summary. The slot distinguishes
    /// multiple scheduled summaries for the same date.
    /// </summary>
    public static string DailyId(int slot, DateTime localDay) =>
        "daily." + slot.ToString(CultureInfo.InvariantCulture) + "." + localDay.ToString(
            "yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>The identifier for refreshing the app icon badge at a day boundary.</summary>
    public static string BadgeId(DateTime localDay) =>
        "badge." + localDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
