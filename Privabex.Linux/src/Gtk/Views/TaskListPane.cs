/*
 * Builds the task-list pane: a Today/Inbox switch with streak flame, long date and option pills,
 * filter bars for Today and All Tasks, project chips for the Completed section, the task rows or
 * an empty state, and a bottom bar that swaps between quick-add and bulk actions. Widget events
 * write straight into view-model properties. View-model PropertyChanged and task-collection events
 * each post one batched update, SyncChrome or Rebuild, which pushes state back into the widgets.
 * SyncChrome raises _suppressControls while it writes, so those writes are not echoed back to the
 * view model. Dropdown positions map to values through parallel static arrays and the rebuilt
 * _projectChoiceIds list.
 */
using System.ComponentModel;
using System.Globalization;
using Gio;
using GLib;
using Gtk;
using BravelyAccountGtk;
using Privabex.App.Models;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;
using SkiaSharp;
using Task = System.Threading.Tasks.Task;
using Action = System.Action;
using Array = System.Array;
using Functions = GLib.Functions;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// A vertical Box that owns every widget it shows except BottomBar, which it builds but never
/// appends to itself.
/// </summary>
sealed class TaskListPane : Box
{
    public Entry QuickAddEntry => _quickAddBar.Entry;
    /// <summary>
    /// Built in the constructor but not appended to this pane, so the owner must place it somewhere
    /// in its own layout.
    /// </summary>
    public Box BottomBar { get; }

    /// <summary>
    /// Parallel to PriorityLabels by index: position 0, "All Priorities", maps to null, meaning no
    /// filter. SyncChrome maps back with Array.IndexOf, which finds null at 0.
    /// </summary>
    static readonly Privabex.Sync.Models.TaskPriority?[] PriorityValues =
        [null, Privabex.Sync.Models.TaskPriority.High, Privabex.Sync.Models.TaskPriority.Medium, Privabex.Sync.Models.TaskPriority.Low];
    static readonly string[] PriorityLabels = ["All Priorities", "High", "Medium", "Low"];
    /// <summary>
    /// Enum.GetValues order fixes the dropdown order: choosing entry i stores TodaySorts[i], and
    /// SyncChrome maps a stored value back with Array.IndexOf.
    /// </summary>
    static readonly TodaySort[] TodaySorts = Enum.GetValues<TodaySort>();
    static readonly AllTasksSort[] AllSorts = Enum.GetValues<AllTasksSort>();
    static readonly AllTasksStatus[] AllStatuses = Enum.GetValues<AllTasksStatus>();
    static readonly AllTasksGroup[] AllGroups = Enum.GetValues<AllTasksGroup>();

    readonly MainWindowViewModel _vm;
    readonly Box _header;
    // the two title segments stand alone; a custom paint behind them carries
    // the shared boundary
    readonly ToggleButton _todaySegment, _inboxSegment;
    readonly Label _inboxBadge;
    readonly SkiaCanvas _switchPaint;
    readonly Button _flame;
    readonly Label _flameCount;
    readonly Label _longDate;
    readonly ToggleButton _upcomingPill;
    readonly ToggleButton _noDatePill;

    // bottom bar: quick-add
    readonly Box _quickArea;
    readonly QuickAddBar _quickAddBar;

    // bottom bar: selection actions
    readonly Box _bulkBar;
    readonly Button _bulkComplete, _bulkDelete, _bulkMove;
    readonly Label _bulkLabel;
    readonly Button _bulkSelectAll;

    // Today filter
    readonly Box _todayBar, _todayChips;
    readonly DropDown _todaySort, _todayPriority, _todayProject;
    readonly Button _todayClear;

    // All Tasks
    readonly Box _allBar, _allChips;
    readonly Entry _allSearch;
    readonly DropDown _allGroup, _allSort, _allPriority, _allProject, _allStatus;
    readonly Button _allFilterToggle, _allClear;
    readonly Label _allCount;

    // History Log project chips
    readonly ScrolledWindow _historyScroll;
    readonly Box _historyChips;

    readonly ScrolledWindow _scroll;
    readonly TaskRowListBox _rowList;
    readonly Box _emptyBox;
    readonly Widget _emptyTodayArt, _emptyInboxArt;
    readonly Label _emptyTitle, _emptyDetail;
    readonly Box _todayTips;

    /// <summary>
    /// Entry count of each dropdown's model, used to bound indexes both when a choice is reported
    /// and when SelectIndex selects. The two project dropdowns get new counts whenever their models
    /// are replaced.
    /// </summary>
    readonly Dictionary<DropDown, int> _dropdownCounts = [];
    /// <summary>
    /// Parallel to the project dropdown labels: index 0 is null (All Projects), index 1 is ""
    /// (Inbox), then project ids in FilterProjects order.
    /// </summary>
    readonly List<string?> _projectChoiceIds = [];
    /// <summary>
    /// Last project list seen by RebuildProjectChoices and RebuildHistoryChips. An unchanged
    /// signature lets them skip rebuilding.
    /// </summary>
    string _projectSignature = "";
    string _historySignature = "";

    /// <summary>
    /// _suppressControls is true while SyncChrome writes widget state, so handlers ignore those
    /// programmatic changes. The two pending flags collapse a burst of notifications into one
    /// posted call.
    /// </summary>
    bool _suppressControls, _chromePending, _rebuildPending;

    public TaskListPane(MainWindowViewModel vm) : base(GtkUi.NoArgs)
    {
        _vm = vm;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 8);
        Hexpand = true;
        Vexpand = true;
        ViewsCss.Ensure();

        // TITLE BAR: [Today|Inbox] 🔥n, the long date, Upcoming / No Date
        _header = GtkUi.Box(Orientation.Horizontal, 8);
        var titleRow = GtkUi.Box(Orientation.Vertical, 4);
        titleRow.Hexpand = true;

        var chromeRow = GtkUi.Box(Orientation.Horizontal, 12);
        var switchGroup = GtkUi.Box(Orientation.Horizontal, 0);
        _todaySegment = ToggleButton.New();
        _todaySegment.AddCssClass("td-seg");
        _todaySegment.SetChild(SegmentTitle("Today"));
        // Toggled fires on activation and on deactivation, and this handler does not check which.
        // Clicking the active segment still reports its own side, and the SyncChrome posted
        // afterwards sets both segments to match the view model.
        _todaySegment.OnToggled += (_, _) => OnSegmentToggled(inbox: false);
        switchGroup.Append(_todaySegment);
        _inboxSegment = ToggleButton.New();
        _inboxSegment.AddCssClass("td-seg");
        _inboxSegment.AddCssClass("td-seg-end");
        var inboxInner = GtkUi.Box(Orientation.Horizontal, 6);
        inboxInner.Append(SegmentTitle("Inbox"));
        _inboxBadge = new Label { Valign = Align.Center, MarginTop = 4 };
        _inboxBadge.AddCssClass("td-seg-badge");
        inboxInner.Append(_inboxBadge);
        _inboxSegment.SetChild(inboxInner);
        _inboxSegment.OnToggled += (_, _) => OnSegmentToggled(inbox: true);
        switchGroup.Append(_inboxSegment);

        // ONE shared boundary between the two: the active side's tint is
        // strong, the other's lighter, and the seam sits between the two
        // toggles — painted in Skia behind the buttons
        _switchPaint = new SkiaCanvas { Hexpand = false, Vexpand = false };
        // The paint layer takes no pointer input, so clicks pass through to the toggles overlaid
        // on it.
        _switchPaint.SetCanTarget(false);
        _switchPaint.RenderFrame = PaintSwitch;
        var switchOverlay = new Overlay { Halign = Align.Start, Valign = Align.Start };
        switchOverlay.AddCssClass("td-switch");
        switchOverlay.SetChild(_switchPaint);
        switchOverlay.AddOverlay(switchGroup);
        // Measuring the overlay child makes the whole overlay, and so the canvas beneath it, take
        // the button group's size.
        switchOverlay.SetMeasureOverlay(switchGroup, true);
        chromeRow.Append(switchOverlay);
        // PaintSwitch reads the live palette on every frame, so a theme change only needs a
        // redraw.
        PrivabexTheme.Applied += () => _switchPaint.QueueRender();
        _flame = Button.New();
        _flame.AddCssClass("td-flat");
        var flameInner = GtkUi.Box(Orientation.Horizontal, 3);
        flameInner.Append(Label.New("🔥"));
        _flameCount = Label.New("");
        _flameCount.AddCssClass("td-h3");
        flameInner.Append(_flameCount);
        _flame.SetChild(flameInner);
        _flame.Valign = Align.Center;
        _flame.OnClicked += (_, _) => _vm.OpenStatsFromFlame();
        chromeRow.Append(_flame);
        // Expanding spacer that pushes the Upcoming and No Date pills to the far end of the row.
        chromeRow.Append(new Box { Hexpand = true });
        _upcomingPill = ToggleButton.NewWithLabel("Upcoming");
        _upcomingPill.AddCssClass("td-ghost");
        _upcomingPill.Valign = Align.Center;
        _upcomingPill.TooltipText = "Also show the days ahead";
        // The pill's active state is also set by SyncChrome; the suppress guard keeps that write
        // from being sent back to the view model.
        _upcomingPill.OnToggled += (_, _) => { if (!_suppressControls) _vm.ShowUpcoming = _upcomingPill.GetActive(); };
        chromeRow.Append(_upcomingPill);
        _noDatePill = ToggleButton.NewWithLabel("No Date");
        _noDatePill.AddCssClass("td-ghost");
        _noDatePill.Valign = Align.Center;
        _noDatePill.TooltipText = "Include every undated task from all projects";
        _noDatePill.OnToggled += (_, _) => { if (!_suppressControls) _vm.InboxShowNoDate = _noDatePill.GetActive(); };
        chromeRow.Append(_noDatePill);
        titleRow.Append(chromeRow);
        _longDate = new Label
        {
            Halign = Align.Start, Xalign = 0f,
        };
        _longDate.AddCssClass("td-date");
        titleRow.Append(_longDate);
        _header.Append(titleRow);
        Append(_header);
        // QUICK-ADD BAR
        BottomBar = GtkUi.Box(Orientation.Vertical, 0);
        BottomBar.AddCssClass("td-quickbar");

        // the quick-add box itself
        _quickArea = GtkUi.Box(Orientation.Vertical, 4);
        _quickAddBar = new QuickAddBar(_vm, false);
        _quickAddBar.OpenAccessoriesAbove(); // taskbox opens over the rows
        _quickArea.Append(_quickAddBar);
        BottomBar.Append(_quickArea);

        // selection action bar
        _bulkBar = GtkUi.Box(Orientation.Horizontal, 6);
        _bulkBar.AddCssClass("td-card");
        _bulkBar.AddCssClass("td-selected");
        var bulkInner = GtkUi.Box(Orientation.Horizontal, 6);
        bulkInner.MarginStart = 10;
        bulkInner.MarginEnd = 10;
        bulkInner.MarginTop = 6;
        bulkInner.MarginBottom = 6;
        bulkInner.Hexpand = true;
        _bulkComplete = ViewsDialog.Button("Complete", "td-ghost", BulkComplete);
        bulkInner.Append(_bulkComplete);
        _bulkDelete = ViewsDialog.Button("Delete", "td-ghost", BulkDelete);
        bulkInner.Append(_bulkDelete);
        _bulkMove = ViewsDialog.Button("Move", "td-ghost", BulkMove);
        bulkInner.Append(_bulkMove);
        _bulkLabel = new Label { Halign = Align.Start, Xalign = 0f, Hexpand = true, MarginStart = 6 };
        bulkInner.Append(_bulkLabel);
        // Hands the current display order to the selection so that select-all covers the rows as
        // they are listed.
        _bulkSelectAll = ViewsDialog.Button("Select All", "td-flat", () => _vm.Selection.ToggleAll(_vm.DisplayOrder));
        bulkInner.Append(_bulkSelectAll);
        bulkInner.Append(ViewsDialog.Button("Done", "td-cta", () => _vm.Selection.Exit()));
        _bulkBar.Append(bulkInner);
        // Stays hidden until ApplySelection sees selection mode, at which point it takes the
        // quick-add area's place.
        _bulkBar.Visible = false;
        BottomBar.Append(_bulkBar);

        // TODAY CONTROL BAR: the chips stay hidden until ToggleTodayFilter
        // reveals them; the bar shows only on the Today row while they are up
        _todayBar = GtkUi.Box(Orientation.Horizontal, 8);
        _todayChips = GtkUi.Box(Orientation.Horizontal, 8);
        _todayChips.Visible = false;
        _todaySort = Dropdown(TodaySorts.Select(TaskViews.Label).ToArray(), "Sort",
            i => _vm.TodaySortMode = TodaySorts[i]);
        _todayChips.Append(_todaySort);
        _todayPriority = Dropdown(PriorityLabels, "Priority", i => _vm.TodayPriorityFilter = PriorityValues[i]);
        _todayChips.Append(_todayPriority);
        // Starts with a single entry; the first SyncChrome calls RebuildProjectChoices, which
        // replaces this model with the full project list.
        _todayProject = Dropdown(new[] { "All Projects" }, "Project",
            i => _vm.TodayProjectFilter = ProjectChoice(i));
        _todayChips.Append(_todayProject);
        _todayClear = ViewsDialog.Button("Clear", "td-flat", () => _vm.ClearTodayFilter());
        _todayChips.Append(_todayClear);
        _todayBar.Append(_todayChips);
        Append(_todayBar);

        // ALL TASKS bar: search + grouping + filter button; the filter
        // button reveals a second row of dropdowns
        _allBar = GtkUi.Box(Orientation.Vertical, 6);
        var allRow = GtkUi.Box(Orientation.Horizontal, 8);
        _allSearch = new Entry { Hexpand = true };
        _allSearch.AddCssClass("td-input");
        _allSearch.SetPlaceholderText("Filter tasks...");
        // OnNotify fires for every property change, so only "text" is passed on, and only when the
        // change did not come from SyncChrome.
        _allSearch.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "text" || _suppressControls)
                return;
            _vm.AllTasksSearch = _allSearch.GetText();
        };
        allRow.Append(_allSearch);
        _allGroup = Dropdown(AllGroups.Select(TaskViews.Label).ToArray(), "Group",
            i => _vm.AllTasksGroupMode = AllGroups[i]);
        allRow.Append(_allGroup);
        // Showing the chips row is local widget state and is not stored in the view model.
        _allFilterToggle = FilterButton(() => _allChips.Visible = !_allChips.GetVisible());
        allRow.Append(_allFilterToggle);
        var allMore = ViewsCss.IconButton("…", "More", "view-more-symbolic", "open-menu-symbolic");
        allMore.OnClicked += (_, _) => ShowAllTasksMore(allMore);
        allRow.Append(allMore);
        _allBar.Append(allRow);
        _allChips = GtkUi.Box(Orientation.Horizontal, 8);
        _allChips.Visible = false;
        _allSort = Dropdown(AllSorts.Select(TaskViews.Label).ToArray(), "Sort", i => _vm.AllTasksSortMode = AllSorts[i]);
        _allChips.Append(_allSort);
        _allPriority = Dropdown(PriorityLabels, "Priority", i => _vm.AllTasksPriorityFilter = PriorityValues[i]);
        _allChips.Append(_allPriority);
        _allProject = Dropdown(new[] { "All Projects" }, "Project",
            i => _vm.AllTasksProjectFilter = ProjectChoice(i));
        _allChips.Append(_allProject);
        _allStatus = Dropdown(AllStatuses.Select(TaskViews.Label).ToArray(), "Due",
            i => _vm.AllTasksStatusFilter = AllStatuses[i]);
        _allChips.Append(_allStatus);
        _allClear = ViewsDialog.Button("Clear", "td-flat", () => _vm.ClearAllTasksFilter());
        _allChips.Append(_allClear);
        _allBar.Append(_allChips);
        _allCount = new Label { Halign = Align.Start, Xalign = 0f, MarginStart = 2 };
        _allCount.AddCssClass("td-muted");
        _allBar.Append(_allCount);
        Append(_allBar);

        _historyScroll = new ScrolledWindow { Hexpand = true };
        // Scrolls horizontally only, so a long row of project chips never wraps or grows tall.
        _historyScroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        _historyChips = GtkUi.Box(Orientation.Horizontal, 8);
        _historyScroll.SetChild(_historyChips);
        Append(_historyScroll);

        _scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _rowList = new TaskRowListBox(_vm);
        _rowList.MarginBottom = 8;
        _scroll.SetChild(_rowList);
        Append(_scroll);

        // EMPTY STATE: an icon, a title and a detail sentence
        _emptyBox = GtkUi.Box(Orientation.Vertical, 6);
        _emptyBox.Vexpand = true;
        _emptyBox.Valign = Align.Center;
        _emptyBox.Halign = Align.Center;
        _emptyTodayArt = ViewsCss.Icon("✓", 40, "object-select-symbolic", "emblem-ok-symbolic");
        _emptyInboxArt = ViewsCss.Icon("📥", 40, "mail-inbox-symbolic", "inbox-symbolic");
        _emptyTodayArt.AddCssClass("td-muted");
        _emptyInboxArt.AddCssClass("td-muted");
        _emptyTodayArt.Opacity = 0.5;
        _emptyInboxArt.Opacity = 0.5;
        _emptyBox.Append(_emptyTodayArt);
        _emptyBox.Append(_emptyInboxArt);
        _emptyTitle = Label.New("");
        _emptyTitle.AddCssClass("td-h2");
        _emptyTitle.MarginTop = 6;
        _emptyBox.Append(_emptyTitle);
        _emptyDetail = Label.New("");
        _emptyDetail.AddCssClass("td-muted");
        _emptyDetail.Wrap = true;
        _emptyDetail.Justify = Justification.Center;
        _emptyDetail.MaxWidthChars = 48;
        _emptyBox.Append(_emptyDetail);
        // Today tips, shown while the view model asks for them
        _todayTips = SmartInputViews.TodayTips();
        _todayTips.MarginTop = 12;
        _todayTips.Halign = Align.Center;
        // Set once here; SyncChrome keeps it in step with ShowTodayTips afterwards.
        _todayTips.Visible = _vm.ShowTodayTips;
        _emptyBox.Append(_todayTips);
        _emptyBox.Visible = false;
        Append(_emptyBox);

        // Esc cancels the selection mode
        var escape = EventControllerKey.New();
        escape.OnKeyPressed += (_, e) =>
        {
            // Returning false when not selecting lets Escape reach other handlers.
            if (e.Keyval != (uint)Gdk.Key.Escape || !_vm.Selection.IsSelecting)
                return false;
            _vm.Selection.Exit();
            return true;
        };
        AddController(escape);

        _vm.PropertyChanged += OnVmPropertyChanged;
        // Several collection changes in one burst post a single Rebuild. The flag is cleared
        // inside the posted callback before rebuilding, so a change arriving during the rebuild
        // schedules another.
        _vm.Tasks.CollectionChanged += (_, _) =>
        {
            if (_rebuildPending)
                return;
            _rebuildPending = true;
            UiDispatcher.Post(() =>
            {
                _rebuildPending = false;
                Rebuild();
            });
        };

        // SyncChrome runs first so the project dropdowns hold real models. Rebuild then fills the
        // rows and calls SyncChrome again, and FollowTheDate starts the date timer.
        SyncChrome();
        Rebuild();
        FollowTheDate();
    }

    public void FocusQuickAdd() => _quickAddBar.Entry.GrabFocus();

    /// <summary>
    /// Flips the Today chips and applies the same rule SyncChrome uses: the bar shows only on the
    /// Today row and only while the chips are revealed.
    /// </summary>
    public void ToggleTodayFilter()
    {
        _todayChips.Visible = !_todayChips.GetVisible();
        _todayBar.Visible = _vm.IsTodayRow && _todayChips.GetVisible();
    }

    static Label SegmentTitle(string text)
    {
        var label = Label.New(text);
        label.AddCssClass("td-seg-title");
        return label;
    }

    /// The shared seam: exactly between the two segment toggles, in the
    /// switch's own coordinate space.
    float SwitchSeam()
    {
        if (!_todaySegment.TranslateCoordinates(
                _switchPaint, _todaySegment.GetWidth(), 0, out var leftEdge, out _)
            || !_inboxSegment.TranslateCoordinates(_switchPaint, 0, 0, out var rightEdge, out _))
            return _todaySegment.GetWidth();
        return (float)((leftEdge + rightEdge) / 2);
    }

    /// <summary>
    /// Draws two tinted shapes meeting at a slanted seam, clipped to a rounded rectangle, then
    /// strokes the outline. If the accent color does not parse, nothing is drawn.
    /// </summary>
    void PaintSwitch(SKCanvas canvas, int width, int height)
    {
        // Turns a 0-to-1 share into an alpha byte: 0.35 gives round(89.25), which is 89.
        static byte Alpha(double share) => (byte)Math.Round(255 * share);

        var palette = PrivabexTheme.Live;
        if (!SKColor.TryParse(palette.Accent, out var accent))
            return;
        SKColor.TryParse(palette.Border, out var border);
        bool todayActive = !_vm.IsInboxMode;
        // Clamped because the fallback or the translated edges can lie outside the canvas.
        var seam = Math.Clamp(SwitchSeam(), 0f, width);
        // A half-pixel inset puts the 1-pixel stroke on pixel centers, so it stays inside the
        // canvas.
        var outline = new SKRect(0.5f, 0.5f, width - 0.5f, height - 0.5f);
        using var rounded = new SKRoundRect(outline, 12, 12);

        // the shared boundary runs slanted between the two segments,
        // clipped to the same rounded outline the toggles carry
        canvas.Save();
        canvas.ClipRoundRect(rounded, SKClipOperation.Intersect, true);
        using (var left = new SKPath())
        using (var right = new SKPath())
        {
            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            // The left shape reaches seam+8 at the top and seam-8 at the bottom; with the seam at
            // 80, the boundary runs from 88 down to 72. The right shape uses the same two points,
            // so the fills meet without a gap.
            left.MoveTo(0, 0);
            left.LineTo(seam + 8, 0);
            left.LineTo(seam - 8, height);
            left.LineTo(0, height);
            left.Close();
            right.MoveTo(seam + 8, 0);
            right.LineTo(width, 0);
            right.LineTo(width, height);
            right.LineTo(seam - 8, height);
            right.Close();
            // The selected side gets the active fill and the other the idle fill; the right path
            // below uses the same two values in reverse.
            paint.Color = accent.WithAlpha(Alpha(todayActive ? PrivabexTheme.SwitchActiveFill : PrivabexTheme.SwitchIdleFill));
            canvas.DrawPath(left, paint);
            paint.Color = accent.WithAlpha(Alpha(todayActive ? PrivabexTheme.SwitchIdleFill : PrivabexTheme.SwitchActiveFill));
            canvas.DrawPath(right, paint);
        }

        // Restoring removes the clip before the outline is stroked, so the stroke is drawn
        // unclipped.
        canvas.Restore();
        using var stroke = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1,
            Color = border.WithAlpha((byte)(border.Alpha / 2)),
        };
        canvas.DrawRoundRect(rounded, stroke);
    }

    /// <summary>
    /// Every 30000 ms the label is compared with TodayLongDate and updated if it differs. Returning
    /// true keeps the source repeating, and nothing here removes it.
    /// </summary>
    void FollowTheDate() => Functions.TimeoutAdd(0, 30000, () =>
    {
        var date = _vm.TodayLongDate;
        if (_longDate.GetText() != date)
            _longDate.SetText(date);
        return true;
    });

    /// re-applies the time format to the rows
    public void RefreshTimeFormat() => _rowList.RefreshTimeFormat();

    /// <summary>
    /// Swaps the icon button's flat style for the ghost style used by the other bar controls.
    /// </summary>
    Button FilterButton(Action onClick)
    {
        var button = ViewsCss.IconButton("Filter", "Filter tasks",
            "funnel-symbolic", "view-filter-symbolic", "filter-symbolic");
        button.RemoveCssClass("td-flat");
        button.AddCssClass("td-ghost");
        button.Valign = Align.Center;
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Creates a dropdown and records its entry count. Only "selected" notifications that
    /// SyncChrome did not cause reach onChosen, and only with an index inside the current model.
    /// </summary>
    DropDown Dropdown(string[] labels, string tooltip, Action<int> onChosen)
    {
        var dropdown = DropDown.NewFromStrings(labels);
        _dropdownCounts[dropdown] = labels.Length;
        dropdown.TooltipText = tooltip;
        dropdown.Valign = Align.Center;
        dropdown.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "selected" || _suppressControls)
                return;
            // With nothing selected, GTK reports GTK_INVALID_LIST_POSITION, which is
            // uint.MaxValue; the cast makes it -1, and the range check below drops it.
            var index = (int)dropdown.GetSelected();
            if (index >= 0 && index < _dropdownCounts[dropdown])
                onChosen(index);
        };
        return dropdown;
    }

    /// <summary>
    /// An index outside the list maps to null, the same value as All Projects.
    /// </summary>
    string? ProjectChoice(int index) =>
        index >= 0 && index < _projectChoiceIds.Count ? _projectChoiceIds[index] : null;

    /// <summary>
    /// Builds a new popover on each click, parented to the clicked button. Unparenting it on close
    /// detaches it from the button again.
    /// </summary>
    void ShowAllTasksMore(Widget anchor)
    {
        var pop = Popover.New();
        pop.SetParent(anchor);
        pop.SetHasArrow(false);
        var box = GtkUi.Box(Orientation.Vertical, 2);
        box.MarginStart = 6; box.MarginEnd = 6; box.MarginTop = 6; box.MarginBottom = 6;
        box.Append(ViewsDialog.Button("Select Tasks", "td-flat", () =>
        {
            // The popover is closed before selection mode begins.
            pop.Popdown();
            _vm.Selection.Enter();
        }));
        pop.SetChild(box);
        pop.OnClosed += (_, _) => pop.Unparent();
        pop.Popup();
    }

    /// <summary>
    /// Selection properties post ApplySelection on every change, without batching. Any property
    /// change also schedules one SyncChrome, and later changes are dropped while that call is still
    /// pending.
    /// </summary>
    void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // selection-mode chrome is posted on its own, apart from the
        // batched chrome sync below
        if (e.PropertyName is "IsSelecting" or "SelectionCountLabel" or "HasSelection")
            UiDispatcher.Post(ApplySelection);
        if (_chromePending)
            return;
        _chromePending = true;
        UiDispatcher.Post(() =>
        {
            _chromePending = false;
            SyncChrome();
        });
    }

    /// <summary>
    /// Writes all view-model state into the widgets. The control writes happen inside try/finally,
    /// so the suppress flag is cleared even if one of them throws. Empty-state text and
    /// ApplySelection come after, outside suppression.
    /// </summary>
    void SyncChrome()
    {
        var section = _vm.SelectedSection;
        var today = _vm.IsTodayRow;
        var inbox = _vm.IsInboxMode;
        _suppressControls = true;
        try
        {
            // the title row belongs to Today alone …
            _header.Visible = today;
            _todaySegment.SetActive(today && !inbox);
            _inboxSegment.SetActive(today && inbox);
            // … and the badge carries the inbox count
            _inboxBadge.SetText(_vm.InboxBadge.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _inboxBadge.Visible = _vm.ShowsInboxBadge;
            _inboxSegment.TooltipText = _vm.InboxSegmentLabel;
            GtkA11y.Name(_inboxSegment, _vm.InboxSegmentLabel);
            // The tint depends on IsInboxMode, so the switch is redrawn whenever the chrome syncs.
            _switchPaint.QueueRender();
            // the streak flame and its count
            _flame.Visible = _vm.ShowsStreakFlame;
            _flameCount.SetText(_vm.ShownStreak.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _flame.TooltipText = _vm.StreakFlameLabel;
            // Also set here, so a section change shows the date at once instead of waiting for the
            // 30-second timer.
            _longDate.SetText(_vm.TodayLongDate);
            // … and Upcoming (the days-ahead toggle) is a Today-mode option:
            // it means nothing in Inbox, so it is not shown there at all
            _upcomingPill.Visible = today && !inbox;
            _upcomingPill.SetActive(_vm.ShowUpcoming);
            _noDatePill.Visible = today && inbox;
            _noDatePill.SetActive(_vm.InboxShowNoDate);

            // Today's bar shows only on the Today row, and only while its
            // chips are revealed
            _todayBar.Visible = today && _todayChips.GetVisible();
            _allBar.Visible = section == SidebarSection.AllTasks;
            _historyScroll.Visible = section == SidebarSection.Completed;

            // Must run before the project dropdowns are selected, because their indexes come from
            // _projectChoiceIds. A null filter finds index 0, and an id no longer listed gives -1,
            // which SelectIndex turns into 0.
            RebuildProjectChoices();
            SelectIndex(_todaySort, Array.IndexOf(TodaySorts, _vm.TodaySortMode));
            SelectIndex(_todayPriority, Array.IndexOf(PriorityValues, _vm.TodayPriorityFilter));
            SelectIndex(_todayProject, _projectChoiceIds.IndexOf(_vm.TodayProjectFilter));
            _todayClear.Visible = _vm.IsTodayFilterActive;

            // Written only when different, so an unchanged search leaves the entry's text
            // untouched.
            if (_allSearch.GetText() != _vm.AllTasksSearch)
                _allSearch.SetText(_vm.AllTasksSearch);
            SelectIndex(_allGroup, Array.IndexOf(AllGroups, _vm.AllTasksGroupMode));
            SelectIndex(_allSort, Array.IndexOf(AllSorts, _vm.AllTasksSortMode));
            SelectIndex(_allPriority, Array.IndexOf(PriorityValues, _vm.AllTasksPriorityFilter));
            SelectIndex(_allProject, _projectChoiceIds.IndexOf(_vm.AllTasksProjectFilter));
            SelectIndex(_allStatus, Array.IndexOf(AllStatuses, _vm.AllTasksStatusFilter));
            SetFilled(_allFilterToggle, _vm.IsAllTasksFilterActive);
            _allClear.Visible = _vm.IsAllTasksFilterActive;
            _allCount.SetText(_vm.AllTasksCountLine);
            _allCount.Visible = !string.IsNullOrEmpty(_vm.AllTasksCountLine);

            RebuildHistoryChips();
        }
        finally
        {
            _suppressControls = false;
        }

        _emptyTitle.SetText(_vm.EmptyTitle);
        _emptyDetail.SetText(_vm.EmptyDetail);
        _emptyDetail.Visible = !string.IsNullOrEmpty(_vm.EmptyDetail);
        _todayTips.Visible = _vm.ShowTodayTips;
        _emptyTodayArt.Visible = !_vm.EmptyIsInbox;
        _emptyInboxArt.Visible = _vm.EmptyIsInbox;
        ApplySelection();
    }

    /// <summary>
    /// Selects index, or entry 0 when index is outside the model (for example -1 from IndexOf). It
    /// calls SetSelected only on a real change.
    /// </summary>
    void SelectIndex(DropDown dropdown, int index)
    {
        var count = _dropdownCounts[dropdown];
        var wanted = (uint)(index >= 0 && index < count ? index : 0);
        if (dropdown.GetSelected() != wanted)
            dropdown.SetSelected(wanted);
    }

    static void SetFilled(Widget widget, bool filled)
    {
        if (filled)
            widget.AddCssClass("td-pill-on");
        else
            widget.RemoveCssClass("td-pill-on");
    }

    /// <summary>
    /// Joins each project's id and name with control-character separators into a signature and
    /// rebuilds both project models only when it changes. With no projects the signature is "",
    /// equal to the initial field, so the Count check still forces the first build.
    /// </summary>
    void RebuildProjectChoices()
    {
        var projects = _vm.FilterProjects;
        var signature = string.Join("\u001f", projects.Select(p => p.ProjectId + "\u001e" + p.Name));
        if (signature == _projectSignature && _projectChoiceIds.Count > 0)
            return;
        _projectSignature = signature;
        _projectChoiceIds.Clear();
        _projectChoiceIds.Add(null);   // All Projects
        // An empty string stands for Inbox, matching the second label.
        _projectChoiceIds.Add("");
        var labels = new List<string> { "All Projects", "Inbox" };
        foreach (var project in projects)
        {
            _projectChoiceIds.Add(project.ProjectId);
            labels.Add(project.Name);
        }

        // Both dropdowns get fresh models and counts; SyncChrome reselects their entries right
        // after, while notifications are still suppressed.
        _todayProject.SetModel(StringList.New([.. labels]));
        _allProject.SetModel(StringList.New([.. labels]));
        _dropdownCounts[_todayProject] = labels.Count;
        _dropdownCounts[_allProject] = labels.Count;
    }

    /// <summary>
    /// Rebuilds the chips when either the selected project or the project list changes. A null
    /// selection is written as "\0", so "All" and "Inbox" ("") give different signatures.
    /// </summary>
    void RebuildHistoryChips()
    {
        var projects = _vm.FilterProjects;
        string? selected = _vm.HistoryProjectFilter;
        var signature = (selected ?? "\0") + "\u001d" + string.Join("\u001f", projects.Select(p => p.ProjectId + "\u001e" + p.Name));
        if (signature == _historySignature)
            return;
        _historySignature = signature;
        while (_historyChips.GetFirstChild() is { } child)
            _historyChips.Remove(child);
        void AddChip(string label, string? projectId)
        {
            var chip = Button.NewWithLabel(label);
            chip.AddCssClass("td-ghost");
            // Ordinal comparison, where null equals only null, so exactly the chip matching the
            // filter gets highlighted.
            if (string.Equals(selected, projectId, StringComparison.Ordinal))
                chip.AddCssClass("td-pill-on");
            // The highlight is only refreshed by a later SyncChrome whose signature reflects the
            // new filter.
            chip.OnClicked += (_, _) => _vm.HistoryProjectFilter = projectId;
            _historyChips.Append(chip);
        }
        AddChip("All", null);
        AddChip("Inbox", "");
        foreach (var project in projects)
            AddChip(project.Name, project.ProjectId);
    }

    /// <summary>
    /// Ignores toggles caused by SyncChrome itself; otherwise it sets the mode and posts a sync so
    /// both segments and the pills follow.
    /// </summary>
    void OnSegmentToggled(bool inbox)
    {
        if (_suppressControls)
            return;

        _vm.SetInboxMode(inbox);
        UiDispatcher.Post(SyncChrome);
    }

    /// <summary>
    /// Shows quick-add or the bulk bar, never both, and enables Complete by CanBulkComplete but
    /// Delete and Move by HasSelection before passing the state to the rows.
    /// </summary>
    void ApplySelection()
    {
        var selecting = _vm.Selection.IsSelecting;
        _quickArea.Visible = !selecting;
        _bulkBar.Visible = selecting;
        _bulkLabel.SetText(_vm.SelectionCountLabel);
        _bulkSelectAll.SetLabel(_vm.SelectAllLabel);
        _bulkComplete.Sensitive = _vm.CanBulkComplete;
        _bulkDelete.Sensitive = _vm.HasSelection;
        _bulkMove.Sensitive = _vm.HasSelection;
        _rowList.ApplySelection();
    }

    void BulkComplete() => _vm.BulkComplete();

    /// <summary>
    /// Nothing happens with an empty selection; otherwise deletion runs only from the confirm
    /// dialog's callback, with the count in its title and message.
    /// </summary>
    void BulkDelete()
    {
        var count = _vm.SelectedTasks.Count;
        if (count == 0)
            return;
        ConfirmDialog.Show(this, DeleteCopy.BulkTasksTitle(count), DeleteCopy.BulkTasksMessage(count),
            "Delete", () => _vm.BulkDelete());
    }

    /// <summary>
    /// With an empty selection no dialog opens; the chosen target's ProjectId is handed to the view
    /// model.
    /// </summary>
    void BulkMove()
    {
        var count = _vm.SelectedTasks.Count;
        if (count == 0)
            return;
        ChooseDestinationDialog.Show(this, "Move Tasks", BulkCopy.MoveHeading(count), _vm.BulkMoveTargets,
            target => _vm.BulkMove(target.ProjectId));
    }

    /// <summary>
    /// Refills the rows, shows either the scroller or the empty state by row count, then syncs the
    /// chrome so the empty-state text matches.
    /// </summary>
    void Rebuild()
    {
        _rowList.Rebuild(_vm.Tasks);
        var empty = _rowList.Count == 0;
        _scroll.Visible = !empty;
        _emptyBox.Visible = empty;
        SyncChrome();
    }
}
