/*
 * Seven section kinds; Plain is value zero and an unset field's value.
 */
namespace Privabex.App.Services;

#region types

public enum TaskSectionKind
{
    Plain,
    Overdue,
    Today,
    Day,
    Inbox,
    Group,
    Completed,
}
#endregion
