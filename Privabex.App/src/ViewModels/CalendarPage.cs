using System.Collections.ObjectModel;
using System.Globalization;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>
/// The calendar tab: a month grid on top, the selected day's tasks beneath. It keeps its own month
/// and selection.
///
/// The day list is rebuilt from the shell's calendar tasks, and each row comes from the shell's
/// row factory (<see cref="MainWindowViewModel.CreateListRow(TLTask, bool)"/>).
/// </summary>
public sealed class CalendarPage : ViewModelBase, ITaskRowHost
{
    private readonly MainWindowViewModel _shell;

    private DateTime _month;
    private DateTime _selected;
    private IReadOnlyList<CalendarDayModel> _cells = Array.Empty<CalendarDayModel>();

    internal CalendarPage(MainWindowViewModel shell)
    {
        _shell = shell;
        var today = DateTime.Now.Date;
        // The grid shows the month by its first day; ShiftMonth relies on this so AddMonths never
        // clamps a day.
        _month = new DateTime(today.Year, today.Month, 1);
        // The selected day is kept as a date with no time, so it matches the keys of the by-day
        // map and the grid cells.
        _selected = today;
        DayRows = new ObservableCollection<TaskItemViewModel>();
    }

    public TaskRowController? Rows => _shell.Rows;

    /// <summary>Nothing selects rows here.</summary>
    public TaskSelection? Selection => null;

    /// <summary>
    /// The ids of the visible day rows, in the same order they are shown.
    /// </summary>
    public IReadOnlyList<string> DisplayOrder => DayRows.Select(r => r.Id).ToList();

    /// <summary>The calendar has no manual order to change — the day is ordered by its due time.</summary>
    public bool CanReorder => false;

    /// <summary>Not reachable: <see cref="CanReorder"/> is false, so move-step is guarded upstream.</summary>
    public void MoveStep(TLTask task, int delta)
    {
    }

    /// <summary>Not reachable: <see cref="CanReorder"/> is false, so drop is guarded upstream.</summary>
    public void DropAt(string movedId, int targetIndex)
    {
    }

    public IReadOnlyList<string> WeekdayHeaders => CalendarDays.WeekdayHeaders;

    public string MonthTitle => CalendarDays.MonthTitle(_month.Year, _month.Month, CultureInfo.CurrentCulture);

    public IReadOnlyList<CalendarDayModel> Cells => _cells;

    public DateTime SelectedDay => _selected;

    public ObservableCollection<TaskItemViewModel> DayRows { get; }

    public void ShowPreviousMonth() => ShiftMonth(-1);
    public void ShowNextMonth() => ShiftMonth(+1);

    public void GoToToday()
    {
        var today = DateTime.Now.Date;
        _month = new DateTime(today.Year, today.Month, 1);
        _selected = today;
        Refresh();
    }

    public void Select(DateTime day)
    {
        // Only the date part is kept, so an incoming time of day never breaks the equality checks
        // in Refresh.
        _selected = day.Date;
        // A day from the neighbouring month shown in the grid moves the grid to that month.
        if (day.Month != _month.Month || day.Year != _month.Year)
        {
            _month = new DateTime(day.Year, day.Month, 1);
        }

        Refresh();
    }

    private void ShiftMonth(int delta)
    {
        // _month is always the first of a month, so adding months never lands on a clamped day.
        _month = _month.AddMonths(delta);
        // Keep the day-of-month where you had it (Jan 31 becomes the 29th/28th in February).
        var day = Math.Min(_selected.Day, DateTime.DaysInMonth(_month.Year, _month.Month));
        _selected = new DateTime(_month.Year, _month.Month, day);
        Refresh();
    }

    // MARK: the selected day

    public string DayHeader => CalendarDays.DayHeader(_selected, DateTime.Now.Date, CultureInfo.CurrentCulture);

    public string DayCount => CalendarDays.TaskCount(DayRows.Count);

    public bool IsDayEmpty => DayRows.Count == 0;

    public string AddForDayLabel => "Add a task for this day";

    /// <summary>Whether done tasks are listed for the day; kept in the shell's setting.</summary>
    public bool ShowCompleted
    {
        get => _shell.CalendarShowCompletedSetting;
        set
        {
            // Setting the same value does nothing, which avoids a rebuild of the grid and day
            // list.
            if (_shell.CalendarShowCompletedSetting == value)
            {
                return;
            }

            _shell.CalendarShowCompletedSetting = value;
            OnPropertyChanged();
            Refresh();
        }
    }

    /// <summary>Opens the editor for a new task due on the selected day.</summary>
    public void AddTaskForSelectedDay() => _shell.OpenNewTaskForDay(_selected);

    // MARK: rebuilding

    public void Refresh()
    {
        var tasks = _shell.CalendarTasks;
        var today = DateTime.Now.Date;
        var byDay = CalendarDays.ByDay(tasks);
        var culture = CultureInfo.CurrentCulture;

        // Every grid cell is rebuilt on each refresh, so the today, selected and dot flags always
        // agree with the current state.
        _cells = CalendarDays.MonthGrid(_month.Year, _month.Month)
            .Select(c =>
            {
                var dots = byDay.TryGetValue(c.Date, out var inDay)
                    ? CalendarDays.DotsFor(inDay, c.Date, today)
                    : CalendarDots.None;
                return new CalendarDayModel(
                    c.Date,
                    c.Date.Day.ToString(culture),
                    c.InMonth,
                    c.Date == today,
                    c.Date == _selected,
                    dots,
                    c.Date.ToString("D", culture));
            })
            .ToList();

        // A day without tasks has no entry in the map.
        var day = byDay.TryGetValue(_selected, out var these) ? these : new List<TLTask>();
        // The order is open tasks before done ones, then by due time in minutes since midnight,
        // with no time sorting last through int.MaxValue, then by title. For example, 09:30
        // becomes 570.
        var visible = day
            .Where(t => ShowCompleted || !t.IsCompleted)
            .OrderBy(t => t.IsCompleted) // open before finished
            .ThenBy(t => TimeFormat.ParseStored(t.DueTime) is { } time ? time.Hour * 60 + time.Minute : int.MaxValue)
            .ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The rows are cleared and added again rather than diffed, so each refresh makes new row
        // view models from the shell's factory.
        DayRows.Clear();
        foreach (var task in visible)
        {
            DayRows.Add(_shell.CreateListRow(task, spansProjects: true));
        }

        // These properties are computed from the fields, so each one is raised by name after a
        // rebuild.
        OnPropertyChanged(nameof(Cells));
        OnPropertyChanged(nameof(MonthTitle));
        OnPropertyChanged(nameof(SelectedDay));
        OnPropertyChanged(nameof(DayHeader));
        OnPropertyChanged(nameof(DayCount));
        OnPropertyChanged(nameof(IsDayEmpty));
        OnPropertyChanged(nameof(ShowCompleted));
    }
}
