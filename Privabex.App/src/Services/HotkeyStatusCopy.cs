namespace Privabex.App.Services;

/// <summary>
/// User-facing text for the "Global hotkey" Settings and welcome rows.
///
/// Pure and Avalonia-free so all the wordings are one string set, testable
/// without a headless window. Callers collapse a live state into a
/// <see cref="HotkeyRegistration"/> or a portal state first, then read their
/// text from here.
/// </summary>
public static class HotkeyStatusCopy
{
    public const string SwitchTitle = "Global quick-add hotkey";

    /// <summary>
    /// The shortcut trigger string asked of the desktop portal: uppercase
    /// modifiers, lowercase key, '+' joined.
    /// </summary>
    public const string LinuxPreferredTrigger = "CTRL+SHIFT+space";

    public const string LinuxHelp =
        "Opens a quick-add box from anywhere via your desktop's global shortcut. Availability depends on your desktop.";

    /// <summary>
    /// Any registration value outside the three named cases reads as "Off", matching the "off"
    /// label AnalyticsStatus gives it.
    /// </summary>
    public static string Windows(HotkeyRegistration registration) => registration switch
    {
        HotkeyRegistration.Primary => "Press Ctrl+Shift+Space anywhere to add a task.",
        HotkeyRegistration.Fallback => "Press Ctrl+Alt+T anywhere to add a task. Ctrl+Shift+Space is used by another app.",
        HotkeyRegistration.None => "No hotkey: Ctrl+Shift+Space and Ctrl+Alt+T are both used by other apps.",
        _ => "Off",
    };

    /// <summary>
    /// A Bound state with a blank or whitespace trigger falls through to the waiting text, since
    /// there is no key combination to show yet.
    /// </summary>
    public static string Linux(LinuxHotkeyState state, string trigger) => state switch
    {
        LinuxHotkeyState.Bound when !string.IsNullOrWhiteSpace(trigger) =>
            $"Press {trigger.Trim()} anywhere to add a task.",
        LinuxHotkeyState.Bound or LinuxHotkeyState.Waiting =>
            "Waiting for your desktop to set the shortcut.",
        LinuxHotkeyState.PortalMissing =>
            "Your desktop doesn't offer global shortcuts. Use Quick add task… in the tray instead.",
        _ => "Off",
    };

    /// <summary>
    /// The status label the hotkey analytics event carries. A Linux binding
    /// without a trigger counts as unbound, the same split the status text makes.
    /// </summary>
    public static string AnalyticsStatus(HotkeyRegistration registration) => registration switch
    {
        HotkeyRegistration.Primary => "first",
        HotkeyRegistration.Fallback => "fallback",
        HotkeyRegistration.None => "none",
        _ => "off",
    };

    /// <summary>
    /// Must keep the same split as Linux(): the "first" label only when the trigger has text,
    /// otherwise "unbound", so the analytics label matches what the row says.
    /// </summary>
    public static string AnalyticsStatus(LinuxHotkeyState state, string trigger) => state switch
    {
        LinuxHotkeyState.Bound when !string.IsNullOrWhiteSpace(trigger) => "first",
        LinuxHotkeyState.Bound or LinuxHotkeyState.Waiting => "unbound",
        LinuxHotkeyState.PortalMissing => "portal_missing",
        _ => "off",
    };
}
