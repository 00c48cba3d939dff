/*
 * Names three states; an unset GateState field reads as Enabled, value zero.
 */
namespace Privabex.App.Services;

#region types

public enum GateState
{
    Enabled,
    Disabled,
    Hidden,
}
#endregion
