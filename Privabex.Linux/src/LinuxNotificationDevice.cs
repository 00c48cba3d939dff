using Privabex.App.Services.Reminders;

namespace Privabex.Linux;

/// <summary>
/// Linux reminder device: the on/off choice is kept in <see cref="LinuxPrefs"/>.
/// </summary>
internal sealed class LinuxNotificationDevice : INotificationDevice
{
    public bool Choice
    {
        get => LinuxPrefs.RemindersEnabled;
        set
        {
            // Writing only on change avoids rewriting the prefs file when the same value is set
            // again.
            if (LinuxPrefs.RemindersEnabled != value)
            {
                LinuxPrefs.RemindersEnabled = value;
            }
        }
    }

    // There is no system setting to read here, so this always reports Allowed.
    public NotificationOsStatus ReadOsStatus() => NotificationOsStatus.Allowed;

    public string? SystemSettingsName => null;
    public string? OpenSystemSettingsLabel => null;
    public void OpenSystemSettings() { }
}
