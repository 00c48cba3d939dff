/*
 * Eighteen values, zero to seventeen, with Separator last; MoveToProject and MoveToColumn each
 * have a Target-suffixed counterpart.
 */
namespace Privabex.App.Services;

#region types

public enum RowMenuAction
{
    Edit,
    Complete,
    MarkIncomplete,
    Reschedule,
    RescheduleToday,
    RescheduleTomorrow,
    RescheduleNextWeek,
    RemoveDate,
    PickDate,
    Priority,
    SetPriority,
    MoveToProject,
    MoveToProjectTarget,
    MoveToColumn,
    MoveToColumnTarget,
    Duplicate,
    Delete,
    Separator,
}
#endregion
