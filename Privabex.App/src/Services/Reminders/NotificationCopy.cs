/*
 * Supplies the user-facing wording for the notification settings card, the notifications-off
 * dialog, the per-task reminder editor and the app badge. Most entries are fixed strings. The
 * methods build text from a settings name or a count. DefaultReminderChoice hands off to
 * ReminderContent.TimedChoiceLabel, so the default picker and task reminders share one wording.
 */
using System.Globalization;

namespace Privabex.App.Services.Reminders
{
    public static class NotificationCopy
    {
        public const string CardTitle = "Notifications";
        public const string SwitchLabel = "Notifications";
        public const string SwitchCaption = "Get reminders for tasks with a due time, plus the daily reminders below.";
        public const string RunningOnlyLine = "They arrive while Todoing.ly is running, including from the tray.";

        public const string DefaultReminderLabel = "Default reminder";
        public const string DefaultReminderCaption = "Used for tasks with a due time unless you pick a reminder on the task.";

        public const string DailyHeading = "Daily reminders";
        public const string DailyFooter = "Daily reminders notify you about tasks due today at the times you choose.";

        public const string DialogTitle = "Notifications are turned off";
        public const string NotNow = "Not Now";

        public const string WindowsSettingsName = "Windows Settings";
        public const string WindowsOpenSettings = "Open Settings";
        public const string WindowsSettingsUri = "ms-settings:notifications";

        /// <summary>
        /// settingsName is inserted as given, for example WindowsSettingsName.
        /// </summary>
        public static string DialogMessage(string settingsName)
            => $"Allow notifications for Todoing.ly in {settingsName} to get task reminders and daily reminders.";

        public static string BlockedCaption(string settingsName)
            => $"Notifications are turned off for Todoing.ly in {settingsName}.";

        /// <summary>
        /// Negative minutes give "None", 0 gives "At time of event", and 120 gives "2 hours
        /// before".
        /// </summary>
        public static string DefaultReminderChoice(int minutes)
            => ReminderContent.TimedChoiceLabel(minutes);

        public const string EditorDeviceOff = "Notifications are off on this device.";
        public const string EditorTurnOn = "Turn On";
        public const string EditorLabel = "Reminder";

        /// <summary>
        /// Only exactly 1 takes the singular, so a count of 0 reads "0 tasks due today or overdue".
        /// </summary>
        public static string BadgeDescription(int count)
            => count == 1 ? "1 task due today or overdue" : $"{count} tasks due today or overdue";

        /// <summary>
        /// Counts below 1 give an empty string so no badge shows. Counts above 9 are capped, so 12
        /// gives "9+". The invariant culture keeps the digits independent of the user's locale.
        /// </summary>
        public static string BadgeText(int count)
            => count <= 0 ? string.Empty : count <= 9 ? count.ToString(CultureInfo.InvariantCulture) : "9+";
    }
}
