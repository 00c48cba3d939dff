/*
 * Lists four marker states; None is value zero and the default.
 */
namespace Privabex.App.Services;

#region types

public enum CalendarDots
{
    None,
    Overdue,
    One,
    Two,
}
#endregion
