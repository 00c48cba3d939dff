/*
 * A sink interface that applies a plan per account, clears everything, restores snoozes per
 * account and removes delivered items by task id, plus result and kind enums.
 */
namespace Privabex.App.Services.Reminders;

using System.Collections.Generic;

#region types

public interface IReminderSink
{
    ReminderLimits Limits { get; }
    void Apply(ReminderPlan plan, string accountId);
    void ClearAll();
    IReadOnlyList<ReminderSnooze> RestoreSnoozes(string accountId);
    void RemoveDelivered(string taskId);
    void ShowCompleteFailed(string taskTitle);
}

public enum ReminderActionResult
{
    Done,
    Gone,
    Failed,
}

public enum ReminderKind
{
    Reminder,
    Snooze,
    Daily,
    BadgeOnly,
}
#endregion
