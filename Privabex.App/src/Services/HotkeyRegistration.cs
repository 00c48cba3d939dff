/*
 * Four registration outcomes; Off is value zero, so an unset field reads Off.
 */
namespace Privabex.App.Services;

#region types

public enum HotkeyRegistration
{
    Off,
    Primary,
    Fallback,
    None,
}
#endregion
