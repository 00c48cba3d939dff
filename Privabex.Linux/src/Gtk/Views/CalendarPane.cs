using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The calendar page's body: month navigation, a month grid (each day a button with up to two dots —
/// overdue or due, plus a neutral "more this day" marker), and the picked day's tasks below with their
/// own show-completed switch and add button. Everything comes off <see cref="CalendarPage"/>; the month
/// title doubles as the jump back to the current month.
/// </summary>
internal sealed class CalendarPane : Box
{
    /// <summary>The grid: six week rows of seven days.</summary>
    private const int GridRows = 6, GridCols = 7;
    /// <summary>The total day slots — the most a month needs, so the grid's widgets exist once.</summary>
    private const int CellCount = GridRows * GridCols;

    /// <summary>
    /// Every value shown is read from this page object; the pane keeps no copy of its own beyond
    /// the per-cell dates below.
    /// </summary>
    private readonly CalendarPage _page;
    private readonly Button _monthLabel;
    private readonly Label _dayHeader, _dayCount;
    private readonly Switch _showCompleted;
    private readonly ScrolledWindow _scroll;
    private readonly TaskRowListBox _rows;
    private readonly Box _empty;
    private readonly Button[] _cells = new Button[CellCount];
    private readonly Label[] _cellNumbers = new Label[CellCount];
    private readonly Box[] _cellDots = new Box[CellCount];
    /// <summary>
    /// The date behind each slot, refreshed on every render; a slot left at default(DateTime)
    /// ignores clicks.
    /// </summary>
    private readonly DateTime[] _cellDates = new DateTime[CellCount];
    /// <summary>
    /// Set while Render pushes the page's value into the switch, so that programmatic change is not
    /// written back to the page.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// True between posting a render and running it, so a burst of change notifications yields a
    /// single Render.
    /// </summary>
    private bool _pending;

    public CalendarPane(MainWindowViewModel shell)
        : base(GtkUi.NoArgs)
    {
        _page = shell.Calendar;

        GtkUi.ConfigureBox(this, Orientation.Vertical, 10);
        Hexpand = true; Vexpand = true;
        ViewsCss.Ensure();

        // Month navigation. The title is also the jump back to the current month.
        var nav = GtkUi.Box(Orientation.Horizontal, 6);
        var prev = Button.NewWithLabel("‹");
        prev.AddCssClass("td-cal-nav"); prev.TooltipText = "Previous month";
        prev.OnClicked += (_, _) => _page.ShowPreviousMonth();
        nav.Append(prev);
        _monthLabel = Button.NewWithLabel("");
        _monthLabel.AddCssClass("td-flat"); _monthLabel.Halign = Align.Start; _monthLabel.Hexpand = true;
        _monthLabel.TooltipText = "Go to today";
        // The button's child label carries the big title style; Render adds it again in case
        // setting the label replaced the child.
        if (_monthLabel.GetChild() is Label bigTitle) bigTitle.AddCssClass("td-h2");
        _monthLabel.OnClicked += (_, _) => _page.GoToToday();
        nav.Append(_monthLabel);
        var todayBtn = Button.NewWithLabel("Today");
        todayBtn.AddCssClass("td-ghost"); todayBtn.TooltipText = "Jump to the current month"; todayBtn.Valign = Align.Center;
        todayBtn.OnClicked += (_, _) => _page.GoToToday();
        nav.Append(todayBtn);
        var next = Button.NewWithLabel("›");
        next.AddCssClass("td-cal-nav"); next.TooltipText = "Next month";
        next.OnClicked += (_, _) => _page.ShowNextMonth();
        nav.Append(next);
        Append(nav);

        // The weekday caption row, then the grid.
        var weekdays = GtkUi.Box(Orientation.Horizontal, 0);
        weekdays.SetHomogeneous(true);
        foreach (var name in _page.WeekdayHeaders)
        {
            var cell = Label.New(name);
            cell.AddCssClass("td-cal-weekday");
            weekdays.Append(cell);
        }
        Append(weekdays);

        var grid = GtkUi.Box(Orientation.Vertical, 0); grid.SetHomogeneous(true);
        for (int week = 0; week < GridRows; week++)
        {
            var weekRow = GtkUi.Box(Orientation.Horizontal, 0); weekRow.SetHomogeneous(true);
            for (int day = 0; day < GridCols; day++)
            {
                int index = week * GridCols + day;
                var (button, number, dots) = BuildDayCell(index);
                _cells[index] = button; _cellNumbers[index] = number; _cellDots[index] = dots;
                weekRow.Append(button);
            }
            grid.Append(weekRow);
        }
        Append(grid);

        // The selected day's own header, count, opt-in, and add button.
        var header = GtkUi.Box(Orientation.Horizontal, 8);
        _dayHeader = Label.New(""); _dayHeader.AddCssClass("td-h3"); _dayHeader.Halign = Align.Start;
        header.Append(_dayHeader);
        _dayCount = Label.New(""); _dayCount.AddCssClass("td-muted");
        _dayCount.Halign = Align.Start;
        _dayCount.Hexpand = true;
        header.Append(_dayCount);
        var completedLabel = Label.New("Show completed"); completedLabel.AddCssClass("td-muted"); completedLabel.Valign = Align.Center;
        header.Append(completedLabel);
        _showCompleted = new Switch { Valign = Align.Center };
        // Returning false lets the switch take the new state itself. Writes are skipped while
        // _suppress is set to avoid a feedback loop.
        _showCompleted.OnStateSet += (_, e) => { if (!_suppress) _page.ShowCompleted = e.State; return false; };
        header.Append(_showCompleted);
        var add = Button.NewWithLabel("+");
        add.AddCssClass("td-cta"); add.TooltipText = "Add a task for this day";
        add.OnClicked += (_, _) => _page.AddTaskForSelectedDay();
        header.Append(add);
        Append(header);

        _scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _rows = new TaskRowListBox(_page);
        _scroll.SetChild(_rows);
        Append(_scroll);

        _empty = GtkUi.Box(Orientation.Vertical, 6); _empty.Vexpand = true; _empty.Valign = Align.Center; _empty.Halign = Align.Center;
        var addItem = Button.NewWithLabel("Add a task for this day");
        addItem.AddCssClass("td-ghost"); addItem.OnClicked += (_, _) => _page.AddTaskForSelectedDay();
        _empty.Append(addItem);
        _empty.Visible = false;
        Append(_empty);

        _page.PropertyChanged += OnPageChanged;
        // Changes to the day's task list repaint through the same coalescing queue as property
        // changes.
        _page.DayRows.CollectionChanged += (_, _) => Queue();
        TimeFormatting.FormatChanged += OnTimeFormatChanged;
        // Handlers on the long-lived page and the static format event are dropped here so they do
        // not keep this pane alive. The DayRows handler is not removed here.
        OnUnrealize += (_, _) =>
        {
            _page.PropertyChanged -= OnPageChanged;
            TimeFormatting.FormatChanged -= OnTimeFormatChanged;
        };
        // Fill the page before the first paint so the grid starts with the current month.
        _page.Refresh();
        Render();
    }

    private void OnPageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Queue();

    /// <summary>
    /// The 12 h / 24 h setting changed while the pane is up: the task rows re-render their time labels.
    /// </summary>
    private void OnTimeFormatChanged() => UiDispatcher.Post(_rows.RefreshTimeFormat);

    private void Queue()
    {
        // A render is already queued and will see the latest state, so one post is enough.
        if (_pending) return;
        _pending = true;
        // The flag is cleared before rendering, so a change raised during Render queues a fresh
        // pass.
        UiDispatcher.Post(() => { _pending = false; Render(); });
    }

    private (Button, Label, Box) BuildDayCell(int index)
    {
        var button = Button.New();
        button.AddCssClass("td-cal-day");
        button.Hexpand = true;
        var inner = GtkUi.Box(Orientation.Vertical, 2);
        inner.Halign = Align.Center;
        inner.Valign = Align.Center;
        var number = Label.New(""); number.AddCssClass("td-cal-num");
        inner.Append(number);
        var dots = GtkUi.Box(Orientation.Horizontal, 3);
        dots.Halign = Align.Center;
        dots.HeightRequest = 6;
        inner.Append(dots);
        button.SetChild(inner);
        // The index is captured per cell while the date is read at click time, so the button
        // follows whatever date the last render stamped.
        button.OnClicked += (_, _) => { if (_cellDates[index] != default) _page.Select(_cellDates[index]); };
        return (button, number, dots);
    }

    private void Render()
    {
        _monthLabel.SetLabel(_page.MonthTitle);
        // Setting the label can give the button a fresh child label, which would drop the title
        // style, so the class is checked and added again.
        if (_monthLabel.GetChild() is Label bigTitle && !bigTitle.HasCssClass("td-h2")) bigTitle.AddCssClass("td-h2");
        var cells = _page.Cells;
        // Both bounds apply: a model with fewer than 42 cells leaves the extra slots showing their
        // last values, and a longer one is cut off at 42.
        for (int i = 0; i < CellCount && i < cells.Count; i++)
        {
            var cell = cells[i];
            _cellDates[i] = cell.Date;
            var button = _cells[i];
            SetCssClass(button, "td-selected", cell.IsSelected);
            button.TooltipText = cell.AccessibleName;
            var number = _cellNumbers[i];
            number.SetText(cell.Day);
            // The selected day's number takes the on-accent color, today's the accent color,
            // and days outside the shown month are dimmed.
            SetCssClass(number, "td-cal-onaccent", cell.IsSelected);
            SetCssClass(number, "td-cal-accent", !cell.IsSelected && cell.IsToday);
            // The three number classes are mutually exclusive, with priority selected, then today,
            // then outside the month.
            SetCssClass(number, "td-cal-dim", !cell.IsSelected && !cell.IsToday && !cell.InMonth);
            StampDots(_cellDots[i], cell);
        }
        _dayHeader.SetText(_page.DayHeader);
        _dayCount.SetText(_page.DayCount);
        _suppress = true;
        // SetActive is called only when the value differs, which avoids raising state-set for no
        // change.
        try { if (_showCompleted.GetActive() != _page.ShowCompleted) _showCompleted.SetActive(_page.ShowCompleted); }
        finally { _suppress = false; }
        _rows.Rebuild(_page.DayRows);
        // Exactly one of the list and the empty-day prompt is visible.
        _scroll.Visible = !_page.IsDayEmpty;
        _empty.Visible = _page.IsDayEmpty;
    }

    /// <summary>
    /// Repaints the day cell's dots from <see cref="CalendarDayModel"/>: the first dot is overdue or due,
    /// the optional second one the neutral "more this day" dot. On the selected day the dots take the
    /// on-accent color, except an overdue dot.
    /// </summary>
    private static void StampDots(Box row, CalendarDayModel cell)
    {
        while (row.GetFirstChild() is { } child) row.Remove(child);
        // Earlier dots were removed first, so a day that lost its tasks ends up with an empty row.
        if (!cell.HasDots) return;
        var dueClass = cell.IsOverdueDot ? "td-cal-dot-overdue" : "td-cal-dot-due";
        // An overdue dot keeps its warning color even on the selected day; only a due dot switches
        // to on-accent.
        row.Append(Dot(cell.IsSelected && !cell.IsOverdueDot ? "td-cal-dot-onaccent" : dueClass));
        if (cell.HasSecondDot)
            row.Append(Dot(cell.IsSelected ? "td-cal-dot-onaccent" : "td-cal-dot-more"));
    }

    /// <summary>One day-cell dot: a 6×6 box styled by its CSS classes.</summary>
    private static Widget Dot(string cssClass)
    {
        Widget dot = GtkUi.Box(Orientation.Vertical, 0);
        dot.AddCssClass("td-cal-dot");
        dot.AddCssClass(cssClass);
        dot.Valign = Align.Center;
        // The fixed size matches the 6-pixel height reserved for the dot row, so cells keep the
        // same height with or without dots.
        dot.WidthRequest = 6; dot.HeightRequest = 6;
        return dot;
    }

    private static void SetCssClass(Widget w, string name, bool on)
    {
        if (on) w.AddCssClass(name); else w.RemoveCssClass(name);
    }
}
