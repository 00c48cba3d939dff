using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Privabex.App.Services;

namespace Privabex.App.ViewModels;

/// <summary>
/// The visual state behind the date picker: which month the calendar is
/// looking at, which day is selected, and the strings it shows. Holds no
/// widget state, so it is tested without opening one.
/// </summary>
public sealed class PickDateModel : ViewModelBase
{
    /// <summary>The picker's title.</summary>
    public const string Title = "Pick a Date";

    /// <summary>Header over the summary of the current selection.</summary>
    public const string SelectedHeader = "SELECTED";

    /// <summary>The shortcut that returns the calendar to today.</summary>
    public const string BackToToday = "Back to today";

    /// <summary>The label of the action that removes the date.</summary>
    public const string RemoveDate = "Remove Date";

    /// <summary>The same action's label in the page editor.</summary>
    public const string RemoveDateInEditor = "Remove date";

    /// <summary>Closes the picker unchanged.</summary>
    public const string Cancel = "Cancel";

    /// <summary>The action that applies the selected date.</summary>
    public const string SetDate = "Set Date";

    /// <summary>The button that jumps back to today.</summary>
    public const string Today = "Today";

    /// <summary>The previous-month chevron.</summary>
    public const string PreviousMonth = "‹";

    /// <summary>The next-month chevron.</summary>
    public const string NextMonth = "›";

    /// <summary>The keyboard hint shown in the task detail.</summary>
    public const string KeyHint = "D saves this date";

    /// <summary>The keyboard hint shown in the page editor.</summary>
    public const string EditorKeyHint = "D saves and closes";

    /// <summary>The calendar's culture; injected so tests do not depend on the OS.</summary>
    readonly CultureInfo _culture;

    /// <summary>The selection, always day-granular.</summary>
    DateTime _selected;

    /// <summary>The displayed month, always the first of it.</summary>
    DateTime _month;

    /// <param name="currentlyDue">The date the task has now.</param>
    /// <param name="today">Defaults to now; injected so a year-boundary test is deterministic.</param>
    /// <param name="culture">Defaults to the process' culture.</param>
    public PickDateModel(DateTime? currentlyDue, DateTime? today = null, CultureInfo? culture = null)
    {
        _culture = culture ?? CultureInfo.CurrentCulture;
        // Truncated to midnight so comparisons with the selection and cells ignore the clock.
        TodayDate = (today ?? DateTime.Now).Date;
        // Stored without its time so it compares equal to a selected day of the same date.
        CurrentlyDue = currentlyDue?.Date;
        // The selection starts on today, not on the due date; StartOn or GoToCurrentlyDue move it
        // to the task's date.
        _selected = TodayDate;
        // The month is kept as the first of the month so AddMonths paging never clamps, e.g. Jan
        // 31 plus one month would otherwise become Feb 28 and drift.
        _month = new DateTime(TodayDate.Year, TodayDate.Month, 1);
    }

    /// <summary>The real today, which the grid highlights whatever the viewer selects.</summary>
    public DateTime TodayDate { get; }

    /// <summary>The date the task has, if any.</summary>
    public DateTime? CurrentlyDue { get; }

    /// <summary>The selected day, which the grid frames and the header summarizes.</summary>
    public DateTime Selected
    {
        get => _selected;
        private set
        {
            // Only the date part is stored, so IsSelected and the day delta compare whole days; a
            // time of day on the argument never counts as a change.
            if (SetField(ref _selected, value.Date, nameof(Selected)))
                RaiseSelectionChanged();
        }
    }

    /// <summary>The month on display, always stored as the first of itself.</summary>
    public DateTime Month
    {
        get => _month;
        private set
        {
            // The month is normalised to the first before comparing, so paging or selecting within
            // the same month raises no change and the grid is not rebuilt.
            if (!SetField(ref _month,
                          new DateTime(value.Year, value.Month, 1), nameof(Month))) return;
            OnPropertyChanged(nameof(MonthTitle));
            OnPropertyChanged(nameof(Cells));
        }
    }

    /// <summary>"September 2025" in the picker's culture.</summary>
    public string MonthTitle => CalendarDays.MonthTitle(_month.Year, _month.Month, _culture);

    /// <summary>The fixed header row.</summary>
    public IReadOnlyList<string> WeekdayHeaders => CalendarDays.WeekdayHeaders;

    /// <summary>The current month's cells, including its neighbours' fillers.</summary>
    public IReadOnlyList<CalendarCell> Cells => CalendarDays.MonthGrid(_month.Year, _month.Month);

    /// <summary>"Today · Tuesday, September 23, 2025": the summary header beside the grid.</summary>
    public string SelectionLabel
    {
        get
        {
            var readable = _selected.ToString("dddd, MMMM d, yyyy", _culture);
            // Because both sides are midnight dates, the delta is a whole number of days:
            // selecting Sep 24 with today Sep 23 gives 1, so "Tomorrow".
            return DayDelta() switch
            {
                0 => "Today · " + readable,
                1 => "Tomorrow · " + readable,
                -1 => "Yesterday · " + readable,
                _ => readable,
            };
        }
    }

    /// <summary>
    /// The shorter wording: "Today"/"Tomorrow" when it is close, a weekday
    /// within the week, otherwise the date.
    /// </summary>
    public string ShortSelectionLabel => DayDelta() switch
    {
        0 => Today,
        1 => "Tomorrow",
        >= 2 and <= 6 => _selected.ToString("dddd", _culture),
        _ => _selected.ToString("MMM d", _culture),
    };

    /// <summary>Whether the selection is away from today, so the way back should show.</summary>
    public bool ShowsBackToToday => _selected != TodayDate;

    /// <summary>Whether to offer the way back to the task's own date.</summary>
    public bool ShowsCurrentlyDue => CurrentlyDue is { } due && due != _selected;

    /// <summary>"Currently due Sep 23, 2025"; empty when the task has no date.</summary>
    public string CurrentlyDueLabel =>
        CurrentlyDue is not { } due ? "" : "Currently due " + due.ToString("MMM d, yyyy", _culture);

    /// <summary>Whether a cell is today's, in either its own month or a neighbour's.</summary>
    public bool IsToday(DateTime day) => day.Date == TodayDate;

    /// <summary>Whether a cell is the selected day's.</summary>
    public bool IsSelected(DateTime day) => day.Date == _selected;

    /// <summary>
    /// Selects a day, also one from a neighbouring month, shifting the
    /// displayed month to match.
    /// </summary>
    public void Select(DateTime day)
    {
        Selected = day;
        // A filler cell from a neighbouring month moves the display to that month; a day inside
        // the shown month leaves paging untouched.
        if (day.Year != _month.Year || day.Month != _month.Month)
            Month = day;
    }

    /// <summary>The previous-month chevron.</summary>
    public void ShowPreviousMonth() => Month = _month.AddMonths(-1);

    /// <summary>The next-month chevron.</summary>
    public void ShowNextMonth() => Month = _month.AddMonths(1);

    /// <summary>"Back to today": shows today's month and selects today.</summary>
    public void GoToToday()
    {
        // The month is set before the selection so the grid already shows the right month when
        // selection listeners react.
        Month = TodayDate;
        Selected = TodayDate;
    }

    /// <summary>Shows and selects <see cref="CurrentlyDue"/>; a no-op when there is none.</summary>
    public void GoToCurrentlyDue()
    {
        // A task with no due date leaves month and selection as they are.
        if (CurrentlyDue is not { } due) return;
        Month = due;
        Selected = due;
    }

    /// <summary>
    /// Opens the calendar on a given day rather than today, and selects it.
    /// </summary>
    public void StartOn(DateTime day)
    {
        // Like GoToToday, the month moves first and then the selection.
        Month = day;
        Selected = day;
    }

    /// <summary>The day's offset from today, day-granular; the wording keys off it.</summary>
    int DayDelta() => (_selected - TodayDate).Days;

    /// <summary>Raises the notifications a selection change invalidates.</summary>
    void RaiseSelectionChanged()
    {
        // These four properties all read the selection, so each must be raised here;
        // ShowsBackToToday and ShowsCurrentlyDue flip when the selection meets today or the due
        // date.
        OnPropertyChanged(nameof(SelectionLabel));
        OnPropertyChanged(nameof(ShortSelectionLabel));
        OnPropertyChanged(nameof(ShowsBackToToday));
        OnPropertyChanged(nameof(ShowsCurrentlyDue));
    }
}

/// <summary>
/// The row of suggested icon tiles. Selection is re-marked in place rather
/// than rebuilding the tiles.
/// </summary>
public sealed class SuggestedIconRow
{
    /// <summary>The section header above the tiles.</summary>
    public const string Label = "Suggested";

    /// <summary>How many tiles the row holds.</summary>
    public const int Limit = 5;

    /// <summary>The row's tiles, most likely first.</summary>
    public ObservableCollection<IconChoiceViewModel> Items { get; } = new();

    /// <summary>False when there is nothing to suggest.</summary>
    public bool HasAny => Items.Count > 0;

    /// <summary>Rebuilds the tiles for a name, marking the one already chosen.</summary>
    public void Refresh(string? name, string? selected)
    {
        // Clearing first means tiles from a previous name never survive; an empty suggestion list
        // leaves HasAny false.
        Items.Clear();
        // At most Limit tiles are kept, taking the suggestions in their given order.
        foreach (var symbol in ProjectAppearance.SuggestedIcons(name).Take(Limit))
            Items.Add(new IconChoiceViewModel(symbol));
        Mark(selected);
    }

    /// <summary>
    /// Re-marks without rebuilding, for when the chosen icon changes elsewhere.
    /// </summary>
    public void Mark(string? selected)
    {
        // The stored choice may be resolved to a symbol first; when it does not resolve, the raw
        // text is compared as it is.
        var chosen = ProjectAppearance.ResolveSymbol(selected) ?? selected;
        foreach (var item in Items)
            item.IsSelected = string.Equals(item.Symbol, chosen, StringComparison.Ordinal);
    }
}

/// <summary>
/// The text rules of the custom colour field. Pure, so they are tested directly.
/// </summary>
public static class CustomColorField
{
    /// <summary>The custom-color field label.</summary>
    public const string Label = "Custom";

    /// <summary>The field's placeholder.</summary>
    public const string Placeholder = "#RRGGBB";

    /// <summary>The normalized colour for the text typed into the field, or null.</summary>
    public static string? HexOf(string? text)
        => ProjectAppearance.NormalizeCustomColor(text);

    /// <summary>
    /// What the field should be seeded with when the editor opens: the stored
    /// colour when it is a hex value, otherwise empty.
    /// </summary>
    public static string InitialText(string? storedColor)
        => storedColor is { } stored && stored.Trim().StartsWith('#')
            ? ProjectAppearance.NormalizeCustomColor(stored) ?? ""
            : "";
}

/// <summary>One column of the kanban board.</summary>
public sealed class KanbanColumnViewModel : ViewModelBase
{
    public KanbanColumnViewModel(string key, string title)
    {
        Key = key;
        Title = title;
        Cards = new ObservableCollection<TaskItemViewModel>();
    }

    public string Key { get; }
    public string Title { get; }
    public ObservableCollection<TaskItemViewModel> Cards { get; }
    /// <summary>
    /// Setting this raises no change notification, so bound views update only if the column is
    /// rebuilt or refreshed elsewhere.
    /// </summary>
    public int Count { get; set; }
    /// <summary>
    /// Count is set from outside and is not derived from Cards, so the label follows whatever value
    /// the caller assigns.
    /// </summary>
    public string CountLabel => Count.ToString(CultureInfo.CurrentCulture);
    public string HeaderTitle => KanbanColumns.HeaderTitle(Key);
    /// <summary>
    /// Only the column keyed exactly "done" counts as the Done column; the comparison is ordinal
    /// and case-sensitive.
    /// </summary>
    public bool IsDone => Key == "done";
    public bool CanRename { get; set; }
    public string DeleteLabel { get; set; } = "Delete Column";
    /// <summary>Label of the Done column's toggle.</summary>
    public string DoneToggleLabel { get; set; } = "";
    public bool IsDeleteVisible { get; set; }
    public bool CanDelete { get; set; }
    public bool CanMoveLeft { get; set; }
    public bool CanMoveRight { get; set; }
    public string? LockedReason { get; set; }
    public bool ShowsAddTask { get; set; }
    public bool HasDoneToggle { get; set; }
}
