/*
 * Five sort choices; Default is value zero, matching an unset field.
 */
namespace Privabex.App.Services;

#region types

public enum TodaySort
{
    Default,
    DueDate,
    Priority,
    DueTime,
    Title,
}
#endregion
