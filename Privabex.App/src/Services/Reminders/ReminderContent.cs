/*
 * Builds reminder toast text and the labels for reminder choices. Body forms a due line from
 * TimeText and LeadText and can add a project name. TimedChoiceLabel and UntimedChoiceLabel label
 * the picker options, and the untimed label uses the fixed UntimedHour. Numbers are formatted with
 * the invariant culture.
 */
using System;
using System.Globalization;

namespace Privabex.App.Services.Reminders
{
    public static class ReminderContent
    {
        public const string AppTitle = "Todoing.ly";
        public const string DailyFixedBody = "Check your tasks for today";
        public const string CompleteAction = "Complete";
        public const string SnoozeAction = "Snooze 15 min";
        public const string TaskGoneToast = "This task isn't here anymore.";
        public static readonly TimeSpan SnoozeLength = TimeSpan.FromMinutes(15);
        public const string UntimedBody = "Due today";
        public const int UntimedHour = 9;
        public const string ChoiceNone = "None";

        /// <summary>
        /// A null title becomes empty, so Trim is never called on null.
        /// </summary>
        public static string Title(string taskTitle) => (taskTitle ?? string.Empty).Trim();

        public static string Body(int? dueHour, int dueMinute, int offsetMinutes, string projectName, bool use24Hour)
        {
            string line;

            // A null hour marks an untimed task, and then dueMinute and offsetMinutes are ignored.
            if (!dueHour.HasValue)
            {
                line = UntimedBody;
            }
            else
            {
                string timeText = TimeText(dueHour.Value, dueMinute, use24Hour);
                // An offset of zero or less drops the lead. For example, hour 14, minute 30,
                // offset 90 in 12-hour mode gives "Due in 90 min at 2:30 PM".
                line = offsetMinutes > 0
                    ? $"Due in {LeadText(offsetMinutes)} at {timeText}"
                    : $"Due at {timeText}";
            }

            // Blank project names are left off. Other names are trimmed and added after a middle
            // dot.
            return string.IsNullOrWhiteSpace(projectName) ? line : $"{line} · {projectName.Trim()}";
        }

        public static string LeadText(int minutes)
        {
            // Only multiples of 60 from 60 up become hours: 120 gives "2 hours", 90 gives "90 min"
            // and 0 gives "0 min".
            if (minutes >= 60 && minutes % 60 == 0)
            {
                int hours = minutes / 60;
                return hours == 1 ? "1 hour" : $"{hours.ToString(CultureInfo.InvariantCulture)} hours";
            }

            return $"{minutes.ToString(CultureInfo.InvariantCulture)} min";
        }

        public static string TimeText(int hour, int minute, bool use24Hour)
        {
            if (use24Hour)
            {
                // D2 pads both parts, so hour 9, minute 5 gives "09:05".
                return $"{hour:D2}:{minute:D2}";
            }

            string meridiem = hour >= 12 ? "PM" : "AM";
            // Hours 0 and 12 both show as 12, so 0:05 gives "12:05 AM". On the hour the minutes
            // are dropped, so 9:00 gives "9 AM".
            int clockHour = hour % 12 == 0 ? 12 : hour % 12;
            string minuteText = minute == 0 ? string.Empty : $":{minute:D2}";

            return $"{clockHour.ToString(CultureInfo.InvariantCulture)}{minuteText} {meridiem}";
        }

        public static string CompleteFailedBody(string taskTitle)
            => $"Couldn't complete “{Title(taskTitle)}”. Open Todoing.ly to try again.";

        public static string TimedChoiceLabel(int minutes)
        {
            // Any negative value means no reminder.
            if (minutes < 0) return ChoiceNone;
            if (minutes == 0) return "At time of event";

            if (minutes >= 60 && minutes % 60 == 0)
            {
                int hours = minutes / 60;
                return hours == 1 ? "1 hour before" : $"{hours.ToString(CultureInfo.InvariantCulture)} hours before";
            }

            return minutes == 1
                ? "1 minute before"
                : $"{minutes.ToString(CultureInfo.InvariantCulture)} minutes before";
        }

        /// <summary>
        /// In 12-hour mode this gives "At 9 AM on the due day"; in 24-hour mode it gives "At 09:00
        /// on the due day".
        /// </summary>
        public static string UntimedChoiceLabel(bool use24Hour) => "At " + TimeText(UntimedHour, 0, use24Hour) + " on the due day";
    }
}
