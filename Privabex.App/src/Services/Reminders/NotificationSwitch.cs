using System;
using System.Collections.Generic;
using Privabex.App.Logging;

namespace Privabex.App.Services.Reminders;

/// <summary>
/// The reminders switch, derived from two facts: the user's durable choice and the OS
/// notification status. The switch state itself is never stored; it is computed by
/// <see cref="NotificationSwitchState"/>. Every tracked transition names its source surface.
/// </summary>
public sealed class NotificationSwitch
{
    /// <summary>The two surfaces the switch lives on, reported as the event source.</summary>
    public const string SourceSettings = "settings";
    public const string SourceEditor = "editor";

    private readonly INotificationDevice _device;
    private readonly Action<string, IDictionary<string, object?>?>? _track;

    /// <summary>
    /// The OS status as last read; <see cref="State"/> answers from it.
    /// </summary>
    private NotificationOsStatus _os;

    public NotificationSwitch(INotificationDevice device, Action<string, IDictionary<string, object?>?>? track = null)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _track = track;
        // Read once up front so State has an answer before the first Refresh.
        _os = readOs();
    }

    /// <summary>The switch's state moved — repaint, if a settings window is open.</summary>
    public event Action? Changed;

    /// <summary>
    /// Raised when turning on needs the permission dialog: the calling surface shows it —
    /// this never opens one itself.
    /// </summary>
    public event Action<string>? PermissionDialogRequested;

    /// <summary>The durable choice.</summary>
    public bool Choice => _device.Choice;

    /// <summary>The OS status as last read.</summary>
    public NotificationOsStatus OsStatus => _os;

    /// <summary>The switch's state — never stored, always derived.</summary>
    public NotificationSwitchState State => NotificationSwitchState.For(_device.Choice, _os);

    public bool IsOn => State.IsOn;

    /// <summary>
    /// The caption shown when notifications are blocked, naming the system settings —
    /// <c>null</c> when the device has no settings name.
    /// </summary>
    public string? BlockedCaption =>
        _device.SystemSettingsName is { Length: > 0 } settingsName ? NotificationCopy.BlockedCaption(settingsName) : null;

    /// <summary>The permission dialog's body, naming the system settings; <c>null</c> when the device has no settings name.</summary>
    public string? DialogMessage =>
        _device.SystemSettingsName is { Length: > 0 } settingsName ? NotificationCopy.DialogMessage(settingsName) : null;

    /// <summary>The confirming button's label, as the device names its system settings.</summary>
    public string OpenSystemSettingsLabel => _device.OpenSystemSettingsLabel;

    public void OpenSystemSettings() => _device.OpenSystemSettings();

    /// <summary>
    /// Re-read the OS status. Raises <see cref="Changed"/> only when the status actually changed.
    /// </summary>
    public void Refresh()
    {
        var fresh = readOs();

        if (fresh == _os)
        {
            return;
        }

        _os = fresh;
        Changed?.Invoke();
    }

    /// <summary>
    /// A tap on the switch: re-reads the OS status first, then turns the choice on or off.
    /// </summary>
    public NotificationSwitchOutcome Tap(string source)
    {
        // Read the OS status first, so a permission granted meanwhile is taken into account.
        _os = readOs();

        // Every tap state other than TurnsOff, the dialog case included, goes through TurnOn.
        return State.Tap != NotificationSwitchTap.TurnsOff ? TurnOn(source) : TurnOff();
    }

    /// <summary>
    /// Turn the choice on. When the switch would open the permission dialog, the choice stays
    /// off, <c>notifications_permission_refused</c> is tracked and
    /// <see cref="PermissionDialogRequested"/> fires; otherwise the choice is written and
    /// <c>notifications_enabled</c> is tracked.
    /// </summary>
    public NotificationSwitchOutcome TurnOn(string source)
    {
        // Re-read even after Tap did so, since TurnOn is also called directly.
        _os = readOs();
        var state = State;

        // Already on means nothing is written, tracked or signalled.
        if (state.IsOn)
        {
            return NotificationSwitchOutcome.Unchanged;
        }

        if (state.Tap == NotificationSwitchTap.OpensDialog)
        {
            // The choice is not written on this path, so it stays off. Changed still fires.
            track("notifications_permission_refused", source);
            PermissionDialogRequested?.Invoke(source);
            Changed?.Invoke();
            return NotificationSwitchOutcome.DialogRequested;
        }

        _device.Choice = true;
        track("notifications_enabled", source);
        Changed?.Invoke();
        return NotificationSwitchOutcome.TurnedOn;
    }

    /// <summary>Turn the choice off (the OS setting is unaffected) and track <c>notifications_disabled</c>.</summary>
    public NotificationSwitchOutcome TurnOff()
    {
        // Changed fires even when the choice is already off, unlike TurnOffForDeletedAccount,
        // which stays silent.
        if (!_device.Choice)
        {
            Changed?.Invoke();
            return NotificationSwitchOutcome.Unchanged;
        }

        _device.Choice = false;
        // Tracked with no source, so the event carries no properties.
        track("notifications_disabled", null);
        Changed?.Invoke();
        return NotificationSwitchOutcome.TurnedOff;
    }

    /// <summary>
    /// Turns the choice off silently when the account goes away.
    /// </summary>
    public void TurnOffForDeletedAccount()
    {
        // No tracking on this path, and no event when the choice was already off.
        if (!_device.Choice)
        {
            return;
        }

        _device.Choice = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Read the OS status, failing safe: an unreadable device reports Allowed.
    /// </summary>
    private NotificationOsStatus readOs()
    {
        try
        {
            return _device.ReadOsStatus();
        }
        catch (Exception ex)
        {
            AppLog.Warn("reminders", "Could not read the notification setting; treating it as allowed.", ex);

            // Logged and mapped to Allowed rather than thrown, so callers always get a status.
            return NotificationOsStatus.Allowed;
        }
    }

    private void track(string name, string? source)
    {
        if (_track is null)
        {
            return;
        }

        try
        {
            // A null source sends null properties rather than an empty dictionary.
            _track(name, source is null ? null : new Dictionary<string, object?> { ["source"] = source });
        }
        catch
        {
            // Analytics failures must never interrupt the user's action.
        }
    }
}
