/*
 * Four states in declared order; Off is value zero and the default.
 */
namespace Privabex.App.Services;

#region types

public enum LinuxHotkeyState
{
    Off,
    Waiting,
    Bound,
    PortalMissing,
}
#endregion
