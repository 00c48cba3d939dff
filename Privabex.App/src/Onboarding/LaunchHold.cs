/*
 * Names why launch is held: no hold, storage, unreadable storage, or an unavailable account.
 */
namespace Privabex.App.Onboarding;

public enum LaunchHold
{
    None = 0,
    Storage = 1,
    StorageUnreadable = 2,
    AccountUnavailable = 3,
}
