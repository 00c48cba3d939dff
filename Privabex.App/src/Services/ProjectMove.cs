/*
 * Four move kinds; Up is value zero, so an unset value means Up.
 */
namespace Privabex.App.Services;

#region types

public enum ProjectMove
{
    Up,
    Down,
    ToTop,
    ToBottom,
}
#endregion
