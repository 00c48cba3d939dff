using System.Globalization;
using System.Linq;
using Privabex.Sync;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// Copy, option lists, and conversions the task editor uses.
/// </summary>
public static class EditorFields
{
    public const string NewHeading = "New Task";
    public const string EditHeading = "Edit Task";
    public const string TitlePlaceholder = "Task title";
    public const string Notes = "Notes";
    public const string Link = "Link";
    public const string DueDate = "Due Date";
    public const string HasDueDate = "Has due date";
    public const string HasDueTime = "Has due time";
    public const string Time = "Time";
    public const string Reminder = "Reminder";
    public const string Project = "Project";
    public const string Priority = "Priority";
    public const string AssignedTo = "Assigned To";
    public const string Recurring = "Recurring";
    public const string KanbanColumn = "Kanban Column";
    public const string Checklist = "Checklist";
    public const string DuplicateTask = "Duplicate Task";
    public const string DeleteTask = "Delete Task";

    public const string Hour = "Hour";
    public const string Minute = "Minute";
    public const string Am = "AM";
    public const string Pm = "PM";
    public const string Repeats = "Repeats";
    public const string Frequency = "Frequency";
    public const string DaysOfWeek = "Days of week";
    public const string EndDate = "End Date";
    public const string EndsOn = "Ends on";

    /// <summary>
    /// Repeat intervals are kept within 1–99; every label and unit goes through ClampInterval, so
    /// an out-of-range stored value still reads sensibly.
    /// </summary>
    public const int MinInterval = 1;
    public const int MaxInterval = 99;

    public const string AddItemPlaceholder = "Add item…";
    public const string MoveUp = "Move Up";
    public const string MoveDown = "Move Down";

    public static string Heading(bool isNew) => isNew ? NewHeading : EditHeading;

    /// <summary>
    /// The hour choices, paired with the picker hour each one stands for. With <paramref name="use24Hour"/>
    /// false the entries are 1–12 and the <see cref="Am"/>/<see cref="Pm"/> toggle disambiguates; true gives
    /// the twenty-four two-digit hours 00–23.
    /// </summary>
    public static IReadOnlyList<(string Label, int Hour)> HourChoices(bool use24Hour) => use24Hour
        ? Enumerable.Range(0, 24).Select(h => (h.ToString("D2", CultureInfo.InvariantCulture), h)).ToList()
        : Enumerable.Range(1, 12).Select(h => (h.ToString(CultureInfo.InvariantCulture), h)).ToList();

    /// <summary>
    /// The hour picker's selected entry for a stored 24-hour value: the same hour when 24-hour, otherwise the clock
    /// number with the meridiem half on its own <see cref="Am"/>/<see cref="Pm"/> toggle.
    /// </summary>
    public static int PickerHour(int hour24, bool use24Hour) =>
        use24Hour ? Math.Clamp(hour24, 0, 23) : TimeFormat.To12Hour(hour24).Hour12;

    /// <summary>The 24-hour value a picker setting stands for, with the toggle switching between the clock faces.</summary>
    public static int Hour24(int pickerHour, bool use24Hour, bool isPm) =>
        use24Hour ? Math.Clamp(pickerHour, 0, 23) : TimeFormat.From12Hour(pickerHour, isPm);

    /// <summary>
    /// For example 0 becomes 1 and 150 becomes 99.
    /// </summary>
    public static int ClampInterval(int interval) => Math.Clamp(interval, MinInterval, MaxInterval);

    public static string IntervalUnit(RecurringFrequency frequency, int interval)
    {
        // Singular or plural is decided on the clamped value, so an interval of 0 shows "Every 1
        // day", not "Every 0 days".
        var singular = ClampInterval(interval) == 1;
        return frequency switch
        {
            RecurringFrequency.Weekly => singular ? "week" : "weeks",
            RecurringFrequency.Monthly => singular ? "month" : "months",
            RecurringFrequency.Yearly => singular ? "year" : "years",
            _ => singular ? "day" : "days",
        };
    }

    /// <summary>Every N (unit): the choice summary shown on the Repeats row.</summary>
    public static string IntervalLabel(RecurringFrequency frequency, int interval) =>
        string.Create(CultureInfo.InvariantCulture, $"Every {ClampInterval(interval)} {IntervalUnit(frequency, interval)}");

    /// <summary>
    /// Order here is the picker order; anything not listed falls back to the "day" unit in
    /// IntervalUnit.
    /// </summary>
    public static readonly IReadOnlyList<(string Label, RecurringFrequency Frequency)> FrequencyChoices =
    [
        ("Daily", RecurringFrequency.Daily),
        ("Weekly", RecurringFrequency.Weekly),
        ("Monthly", RecurringFrequency.Monthly),
        ("Yearly", RecurringFrequency.Yearly),
    ];

    // ISO weekday numbers (1 = Monday … 7 = Sunday), Monday-first.
    public static readonly IReadOnlyList<(string Label, int Day)> WeekdayChoices =
    [
        ("Mon", 1), ("Tue", 2), ("Wed", 3), ("Thu", 4), ("Fri", 5), ("Sat", 6), ("Sun", 7),
    ];

    /// <summary>
    /// The stored day list: ascending, distinct, in range, and omittable (null, not empty, when there
    /// is nothing to store). Range is ISO 1 (Mon) … 7 (Sun).
    /// </summary>
    public static List<int>? StoredWeekdays(IEnumerable<int>? days)
    {
        // Out-of-range days are dropped rather than clamped, so 0 or 8 never turn into Monday or
        // Sunday. For example {5, 1, 5, 9} stores [1, 5].
        var stored = (days ?? [])
            .Where(d => d is >= 1 and <= 7)
            .Distinct()
            .OrderBy(d => d)
            .ToList();
        // Null instead of an empty list so the field can be left out of the stored task.
        return stored.Count > 0 ? stored : null;
    }

    /// <summary>
    /// The end date picker's initial value for a new repeat rule: the task's due date when it falls after
    /// today, otherwise today.
    /// </summary>
    public static DateTimeOffset DefaultEndDate(DateTimeOffset? due, DateTime today)
    {
        // Compared as local calendar dates, so a due date later today still defaults to today;
        // only a strictly later day is used.
        var from = due is { } d && d.LocalDateTime.Date > today.Date ? d.LocalDateTime.Date : today.Date;
        // Rebuilt from year, month and day so the result is a calendar day, not the due instant
        // with its time of day.
        return DueDates.ForCalendarDay(from.Year, from.Month, from.Day);
    }

    /// <summary>
    /// Lower bound for the end date picker: the start of today.
    /// </summary>
    public static DateTime EndDateMinimum(DateTime today) => today.Date;

    /// <summary>
    /// Whether the editor shows the project's Kanban column picker at all: only for a project shown as a
    /// Kanban board.
    /// </summary>
    public static bool ShowsKanbanColumn(Project? project) =>
        project is not null && project.DefaultView == ProjectViewMode.Kanban;

    /// <summary>
    /// The selectable targets for a task's Kanban column: the board's columns except Done. Empty when the
    /// project isn't shown as a Kanban board.
    /// </summary>
    public static IReadOnlyList<ColumnTarget> KanbanColumnChoices(Project? project) =>
        ShowsKanbanColumn(project)
            ? KanbanColumns.BoardColumns(project!.KanbanColumns)
                .Where(k => k != "done")
                .Select(k => new ColumnTarget(k, KanbanColumns.DisplayTitle(k)))
                .ToList()
            : [];

    /// <summary>
    /// The stored column when it still names a choice, otherwise the first choice. Returns null when
    /// <see cref="KanbanColumnChoices"/> is empty - nothing to store.
    /// </summary>
    public static string? KanbanColumnFor(Project? project, string? stored)
    {
        // Recomputed from the project each call, so a board edit or a switch away from Kanban is
        // picked up here.
        var choices = KanbanColumnChoices(project);
        if (choices.Count == 0)
        {
            return null;
        }
        // Ordinal match on the column key; a stored column that was removed or renamed falls back
        // to the first remaining choice.
        return choices.Any(c => string.Equals(c.Key, stored, StringComparison.Ordinal))
            ? stored
            : choices[0].Key;
    }

    // The fixed Priority entries, in the on-task cycle None → Low → Medium → High.
    public static readonly IReadOnlyList<(string Label, TaskPriority? Priority)> PriorityChoices =
    [
        ("None", null),
        ("Low", TaskPriority.Low),
        ("Medium", TaskPriority.Medium),
        ("High", TaskPriority.High),
    ];

    /// <summary>
    /// Two-digit labels 00–59, one per minute, matching the zero-padded 24-hour hour labels.
    /// </summary>
    public static readonly IReadOnlyList<(string Label, int Minute)> MinuteChoices =
        Enumerable.Range(0, 60).Select(m => (m.ToString("D2", CultureInfo.InvariantCulture), m)).ToList();

    /// <summary>Title of the delete confirmation.</summary>
    public const string DeleteConfirmTitle = "Delete Task";

    /// <summary>
    /// Body copy of the delete confirmation for the editor's single open task.
    /// </summary>
    public static string DeleteConfirmMessage => DeleteCopy.BulkTasksMessage(1);

    /// <summary>Destructive confirmation button.</summary>
    public const string DeleteConfirmButton = "Delete";

    /// <summary>Non-destructive button: dismissing keeps the task.</summary>
    public const string Cancel = "Cancel";

    /// <summary>Save button.</summary>
    public const string Save = "Save";
}
