/*
 * An interface with a settable Choice flag, an OS status read and a settings opener, plus enums
 * for status, switch outcome and switch tap.
 */
namespace Privabex.App.Services.Reminders;

#region types

public interface INotificationDevice
{
    bool Choice { get; set; }
    NotificationOsStatus ReadOsStatus();
    string SystemSettingsName { get; }
    string OpenSystemSettingsLabel { get; }
    void OpenSystemSettings();
}

public enum NotificationOsStatus
{
    /// <summary>
    /// Value zero, so an unset status reads as NotAsked.
    /// </summary>
    NotAsked,
    Allowed,
    Provisional,
    Refused,
}

public enum NotificationSwitchOutcome
{
    Unchanged,
    TurnedOn,
    TurnedOff,
    DialogRequested,
}

public enum NotificationSwitchTap
{
    TurnsOff,
    TurnsOn,
    Prompts,
    OpensDialog,
}
#endregion
