/*
 * Builds the page for one project and keeps it in step with its view model. The page has a header
 * row, a Tasks/Notes/Activity tab row, and a stack that shows a task list, a Kanban board, notes
 * or an activity feed. Below the stack sit a quick-add bar and a bulk-selection bar. Model
 * PropertyChanged and collection events don't touch widgets directly: they post coalesced rebuilds
 * through UiDispatcher.Post, and SyncChrome then rereads the model to set visibility, labels and
 * toggle states. While SyncChrome writes widget values it raises _suppress, so the widgets' notify
 * and toggle handlers don't write those values back into the model. Async model calls from the
 * board report back through posted callbacks that set or clear the board error label. Opening a
 * note swaps the notes list for an editor, and list rebuilds are held off until the editor closes.
 */
using System.ComponentModel;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using Pango;
using Privabex.App.Services;
using ProjectSorting = Privabex.App.Services.TaskViews;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;
using static BravelyAccountGtk.GtkUi;

namespace Privabex.Linux.Gtk.Views;

/// The project page: the selected project's tasks as a list or a Kanban
/// board, quick add, filter and sort, bulk select, and notes.
sealed class ProjectPagePane : Box
{
    /// <summary>
    /// Format hint handed to RowMenuPopover.Show for every card context menu, so the shared row
    /// menu can tell a Kanban card from a list row.
    /// </summary>
    const string CardFormatHint = "card";

    /// <summary>
    /// Main-window model; it supplies template data, the projects list used to find this project
    /// for settings, and the task notice callback.
    /// </summary>
    readonly MainWindowViewModel _shell;
    readonly ProjectDetailViewModel _page;
    /// <summary>
    /// Invoked with this project's Project record when "Project Settings" is chosen from the More
    /// menu.
    /// </summary>
    readonly Action<Project> _openSettings;

    /// <summary>
    /// Pixel cap on the tab row's width in Kanban mode, applied both to the natural width reported
    /// by MeasureTabRow and to the width TabBarWidth hands out.
    /// </summary>
    internal const int BoardTabBarMaxWidth = 896;

    readonly Label _name;
    readonly Box _tabRow;
    readonly CustomLayout _tabRowLayout;
    /// <summary>
    /// The tab row layout's callbacks. GirCore 0.8.1 wraps gtk_custom_layout_new's callbacks as
    /// call-scoped (as GTK annotates them) and lets them go when New returns, though GTK calls them
    /// on every measure and allocate; the pane keeps them for the layout's life.
    /// </summary>
    readonly object[] _tabRowCallbacks;
    readonly Box _tabBar;
    private readonly ToggleButton _tasksTab;
    private readonly ToggleButton _notesTab;
    private readonly ToggleButton _activityTab;
    /// <summary>
    /// KanbanMode as last seen by SyncChrome; the tab row's measure and allocate callbacks read
    /// this copy, and a change to it queues a resize.
    /// </summary>
    private bool _tabsCapped;
    readonly Box _taskTools;
    readonly Button _viewToggle;
    readonly Button _filterToggle;
    readonly Box _filterBar;
    readonly DropDown _sort;
    readonly Box _priorityChips;
    readonly Button _clearFilter;
    readonly Label _boardNotice;
    readonly Label _boardError;
    readonly Stack _body;
    readonly Label _noView;
    readonly ScrolledWindow _listScroll;
    readonly TaskRowListBox _rows;
    readonly Box _empty;
    readonly Box _board;
    readonly Box _notes;
    readonly Box _activity;
    readonly Box _quickBar;
    readonly Entry _quickAdd;
    readonly Box _bulkBar;
    readonly Label _bulkLabel;
    readonly Button _bulkComplete;
    readonly Button _bulkDelete;
    readonly Button _bulkMove;
    readonly Button _bulkSelectAll;
    /// <summary>
    /// True only while SyncChrome copies model values into widgets; the sort, quick-add and tab
    /// handlers check it so those writes are not echoed back into the model.
    /// </summary>
    bool _suppress;
    /// <summary>
    /// Each pending flag guards one posted rebuild, so a burst of model events costs a single
    /// rebuild on the next dispatcher turn.
    /// </summary>
    bool _chromePending;
    bool _rowsPending;
    bool _boardPending;
    bool _notesPending;
    bool _activityPending;
    /// <summary>
    /// The activity feed whose Changed event is subscribed to; WatchFeed swaps it and moves the
    /// subscription with it.
    /// </summary>
    ActivityFeedViewModel? _feedShown;

    /// <summary>
    /// Non-null while a note editor replaces the notes list; RebuildNotes does nothing while it is
    /// set.
    /// </summary>
    NoteEditorBox? _noteEditor;

    /// <summary>
    /// Builds the widgets top to bottom in display order and subscribes to the model. It then
    /// renders once synchronously, so the pane is complete before the first posted update arrives.
    /// </summary>
    public ProjectPagePane(MainWindowViewModel shell, ProjectDetailViewModel page, Action onBack,
        Action<Project> openSettings) : base(NoArgs)
    {
        _shell = shell;
        _page = page;
        _openSettings = openSettings;
        ConfigureBox(this, Orientation.Vertical, 8);
        Hexpand = true;
        Vexpand = true;
        ViewsCss.Ensure();

        var header = Box(Orientation.Horizontal, 8);

        var back = Button.NewFromIconName("go-previous-symbolic");
        back.AddCssClass("td-flat");
        GtkA11y.Name(back, "Back to projects");
        back.OnClicked += (_, _) => onBack();
        header.Append(back);

        _name = new Label(NoArgs) { Halign = Align.Start, Xalign = 0, Hexpand = true };
        _name.AddCssClass("td-h2");
        _name.Ellipsize = EllipsizeMode.End;
        header.Append(_name);

        _taskTools = Box(Orientation.Horizontal, 4);
        _viewToggle = ViewsCss.IconButton("▦", "Board", "view-grid-symbolic", "view-app-grid-symbolic");
        _viewToggle.Valign = Align.Center;
        // Selection mode is left before the view flips; the More menu offers "Select Tasks" only
        // in list mode, so a selection started there should not outlive the switch to the board.
        _viewToggle.OnClicked += (_, _) =>
        {
            _page.Selection.Exit();
            _page.KanbanMode = !_page.KanbanMode;
        };
        _taskTools.Append(_viewToggle);

        _filterToggle = ViewsCss.IconButton("Filter", "Filter tasks", "funnel-symbolic",
            "view-filter-symbolic", "filter-symbolic");
        _filterToggle.Valign = Align.Center;
        // Filter bar visibility is pure view state, not in the model; SyncChrome only forces it
        // hidden when the Tasks tab isn't shown.
        _filterToggle.OnClicked += (_, _) => _filterBar.Visible = !_filterBar.GetVisible();
        _taskTools.Append(_filterToggle);
        header.Append(_taskTools);

        var more = ViewsCss.IconButton("…", "More", "view-more-symbolic", "open-menu-symbolic");
        more.Valign = Align.Center;
        more.OnClicked += (_, _) => ShowMore(more);
        header.Append(more);

        Append(header);

        _tabBar = Box(Orientation.Horizontal, 4);
        _tabBar.Homogeneous = true;
        _tabBar.AddCssClass("td-tabbar");
        // Notes and Activity join the Tasks button's group, so activating any one tab button
        // deactivates the other two.
        _tasksTab = Tab(ProjectPageTab.Tasks, null);
        _notesTab = Tab(ProjectPageTab.Notes, _tasksTab);
        _activityTab = Tab(ProjectPageTab.Activity, _tasksTab);
        var tabKeys = EventControllerKey.New();
        tabKeys.OnKeyPressed += (_, e) =>
        {
            // Arrow keys with Shift, Ctrl, Alt or Super pass through untouched. Plain Left/Right
            // move the selection by -1/+1.
            if ((e.State & (ModifierType.ShiftMask | ModifierType.ControlMask | ModifierType.AltMask | ModifierType.SuperMask)) != 0)
                return false;
            if (e.Keyval is Gdk.Constants.KEY_Left or Gdk.Constants.KEY_KP_Left) _page.SelectAdjacentTab(-1);
            else if (e.Keyval is Gdk.Constants.KEY_Right or Gdk.Constants.KEY_KP_Right) _page.SelectAdjacentTab(1);
            else return false;
            // SyncChrome runs here immediately rather than queued, so the newly selected button is
            // already active when it takes focus on the next line.
            SyncChrome();
            TabButton(_page.SelectedTab).GrabFocus();
            return true;
        };
        _tabBar.AddController(tabKeys);
        _tabRow = Box(Orientation.Vertical, 0);
        _tabRow.Hexpand = true;
        _tabRow.MarginBottom = 8;
        _tabRow.Append(_tabBar);
        // The tab row sizes its single child (the tab bar) through these three callbacks; the
        // constant request mode means height never depends on width negotiation.
        var requestMode = new global::Gtk.Internal.CustomRequestModeFuncCallHandler(_ => SizeRequestMode.ConstantSize);
        var measure = new global::Gtk.Internal.CustomMeasureFuncCallHandler(MeasureTabRow);
        var allocate = new global::Gtk.Internal.CustomAllocateFuncCallHandler(AllocateTabRow);
        _tabRowCallbacks = [requestMode, measure, allocate];
        // The native layout is wrapped as a managed CustomLayout for SetLayoutManager, and the
        // reference returned by New is then dropped with Unref.
        var layout = global::Gtk.Internal.CustomLayout.New(requestMode.NativeCallback, measure.NativeCallback, allocate.NativeCallback);
        _tabRowLayout = (CustomLayout)GObject.Internal.InstanceWrapper.WrapHandle<CustomLayout>(layout, false);
        GObject.Internal.Object.Unref(layout);
        _tabRow.SetLayoutManager(_tabRowLayout);
        Append(_tabRow);

        _filterBar = Box(Orientation.Horizontal, 8);
        _filterBar.Visible = false;

        // Dropdown entries are built from SortChoices in order, so a dropdown index equals an
        // index into SortChoices; the notify handler and SyncChrome both rely on that.
        _sort = DropDown.NewFromStrings(ProjectDetailViewModel.SortChoices.Select(ProjectSorting.Label).ToArray());
        _sort.TooltipText = "Sort";
        _sort.OnNotify += (_, e) =>
        {
            // Only changes of the "selected" property count, and not while SyncChrome is setting
            // it.
            if (e.Pspec.GetName() != "selected" || _suppress) return;
            var selected = (int)_sort.GetSelected();
            // Indexes outside SortChoices are ignored, for example an invalid position that casts
            // to a negative int.
            if (selected >= 0 && selected < ProjectDetailViewModel.SortChoices.Count)
                _page.Sort = ProjectDetailViewModel.SortChoices[selected];
        };
        _filterBar.Append(_sort);

        _priorityChips = Box(Orientation.Horizontal, 6);
        // Chips are appended in PriorityChoices order; SyncChrome walks the children in that same
        // order to decide which chip to highlight.
        foreach (var choice in ProjectDetailViewModel.PriorityChoices)
        {
            var chip = Button.NewWithLabel(choice.Label);
            chip.AddCssClass("td-ghost");
            var captured = choice.Value;
            chip.OnClicked += (_, _) => _page.PriorityFilter = captured;
            _priorityChips.Append(chip);
        }
        _filterBar.Append(_priorityChips);

        // Resets every filter through the model; SyncChrome shows this button only while a filter
        // is active.
        _clearFilter = ViewsDialog.Button("Clear", "td-flat", () => _page.ClearFilter());
        _filterBar.Append(_clearFilter);

        Append(_filterBar);

        // Notice and error labels start hidden and are shown only when SyncChrome or
        // ShowBoardError gives them non-empty text.
        _boardNotice = ViewsDialog.Text("", muted: true);
        _boardNotice.Visible = false;
        Append(_boardNotice);

        _boardError = ViewsDialog.Text("", muted: false);
        _boardError.AddCssClass("td-danger");
        _boardError.Visible = false;
        Append(_boardError);

        // Shows the model's NoViewMessage; SyncChrome makes it visible exactly when that message
        // is non-null.
        _noView = new Label(NoArgs) { Wrap = true, Xalign = 0, Halign = Align.Start, MarginTop = 16, Visible = false };
        _noView.AddCssClass("td-muted");
        Append(_noView);

        // Stack pages are named "list", "board", "notes" and "activity"; SyncChrome selects one by
        // name.
        _body = new Stack(NoArgs) { Hexpand = true, Vexpand = true };
        var list = Box(Orientation.Vertical, 0);
        list.Vexpand = true;

        _listScroll = new ScrolledWindow(NoArgs) { Hexpand = true, Vexpand = true };
        _listScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _rows = new TaskRowListBox(_page);
        _rows.MarginBottom = 8;
        _listScroll.SetChild(_rows);
        list.Append(_listScroll);

        // Genuine emptiness replaces the scroller instead of sitting inside it.
        _empty = Box(Orientation.Vertical, 6);
        _empty.Vexpand = true;
        _empty.Valign = Align.Center;
        _empty.Halign = Align.Center;
        var emptyCheck = ViewsCss.Icon("✓", 40, "object-select-symbolic", "emblem-ok-symbolic");
        emptyCheck.AddCssClass("td-muted");
        emptyCheck.Opacity = 0.5;
        _empty.Append(emptyCheck);
        // Empty-state title and detail are read once here; later model changes only toggle
        // _empty's visibility and don't update this text.
        var emptyTitle = Label.New(_page.EmptyTitle);
        emptyTitle.AddCssClass("td-h2");
        _empty.Append(emptyTitle);
        var emptyDetail = Label.New(_page.EmptyDetail);
        emptyDetail.AddCssClass("td-muted");
        _empty.Append(emptyDetail);
        _empty.Visible = false;
        list.Append(_empty);
        _body.AddNamed(list, "list");

        // The board keeps its horizontal scroll.
        var boardScroll = new ScrolledWindow(NoArgs) { Hexpand = true, Vexpand = true };
        // The board scrolls only sideways; each column has its own vertical scroller for its
        // cards.
        boardScroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        _board = Box(Orientation.Horizontal, 10);
        _board.Vexpand = true;
        boardScroll.SetChild(_board);
        _body.AddNamed(boardScroll, "board");

        var notesScroll = new ScrolledWindow(NoArgs) { Hexpand = true, Vexpand = true };
        notesScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _notes = Box(Orientation.Vertical, 8);
        notesScroll.SetChild(_notes);
        _body.AddNamed(notesScroll, "notes");

        var activityScroll = new ScrolledWindow(NoArgs) { Hexpand = true, Vexpand = true };
        activityScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _activity = Box(Orientation.Vertical, 8);
        _activity.MarginStart = 4;
        _activity.MarginEnd = 4;
        _activity.MarginBottom = 12;
        activityScroll.SetChild(_activity);
        _body.AddNamed(activityScroll, "activity");

        Append(_body);

        _quickBar = Box(Orientation.Horizontal, 8);
        _quickAdd = new Entry(NoArgs) { Hexpand = true };
        _quickAdd.AddCssClass("td-input");
        // Every text change, including each keystroke, is copied into QuickAddText unless
        // SyncChrome caused it.
        _quickAdd.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "text" && !_suppress) _page.QuickAddText = _quickAdd.GetText();
        };
        // Enter in the field and the Add button both call the same QuickAddAsync, which reads the
        // text already pushed into the model.
        _quickAdd.OnActivate += (_, _) => _page.QuickAddAsync();
        _quickBar.Append(_quickAdd);
        var addButton = ViewsDialog.Button("Add", "td-cta", () => _page.QuickAddAsync());
        _quickBar.Append(addButton);
        Append(_quickBar);

        _bulkBar = Box(Orientation.Horizontal, 6);
        _bulkBar.AddCssClass("td-card");
        _bulkBar.AddCssClass("td-selected");
        var bulkRow = Box(Orientation.Horizontal, 6);
        bulkRow.MarginStart = 10;
        bulkRow.MarginEnd = 10;
        bulkRow.MarginTop = 6;
        bulkRow.MarginBottom = 6;
        bulkRow.Hexpand = true;
        // Complete acts at once; Delete and Move first open a dialog through BulkDelete and
        // BulkMove.
        _bulkComplete = ViewsDialog.Button("Complete", "td-ghost", () => _page.BulkCompleteAsync());
        bulkRow.Append(_bulkComplete);
        _bulkDelete = ViewsDialog.Button("Delete", "td-ghost", BulkDelete);
        bulkRow.Append(_bulkDelete);
        _bulkMove = ViewsDialog.Button("Move", "td-ghost", BulkMove);
        bulkRow.Append(_bulkMove);
        _bulkLabel = new Label(NoArgs) { Halign = Align.Start, Xalign = 0, Hexpand = true };
        _bulkLabel.MarginStart = 6;
        bulkRow.Append(_bulkLabel);
        // Toggles against DisplayOrder, the order the list shows; SyncChrome keeps this button's
        // label in step with SelectAllLabel.
        _bulkSelectAll = ViewsDialog.Button("Select All", "td-flat", () => _page.Selection.ToggleAll(_page.DisplayOrder));
        bulkRow.Append(_bulkSelectAll);
        bulkRow.Append(ViewsDialog.Button("Done", "td-cta", () => _page.Selection.Exit()));
        _bulkBar.Append(bulkRow);
        _bulkBar.Visible = false;
        Append(_bulkBar);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Escape is consumed only while selecting; otherwise it propagates to the pane's
            // parents.
            if (e.Keyval != Gdk.Constants.KEY_Escape || !_page.Selection.IsSelecting) return false;
            _page.Selection.Exit();
            return true;
        };
        AddController(keys);

        // Model events never rebuild inline: each one queues a posted rebuild or chrome sync.
        _page.PropertyChanged += OnPageChanged;
        _page.Tasks.CollectionChanged += (_, _) => QueueRows();
        _page.Columns.CollectionChanged += (_, _) => QueueBoard();
        _page.Notes.CollectionChanged += (_, _) => QueueNotes();
        // FormatChanged is static, so it would keep a reference to this pane; it is removed on
        // unrealize together with the feed subscription.
        TimeFormatting.FormatChanged += OnTimeFormatChanged;
        OnUnrealize += (_, _) =>
        {
            TimeFormatting.FormatChanged -= OnTimeFormatChanged;
            WatchFeed(null);
        };

        // Initial synchronous render. RebuildRows already ends with SyncChrome, and the final
        // SyncChrome also binds the activity feed through WatchFeed.
        RebuildRows();
        RebuildBoard();
        RebuildNotes();
        SyncChrome();
    }

    void QueueRows()
    {
        // Coalesces rebuilds: three CollectionChanged events in one pass set the flag once, post
        // once and rebuild once. The flag clears before the rebuild, so an event raised during or
        // after it queues a fresh one.
        if (_rowsPending) return;
        _rowsPending = true;
        UiDispatcher.Post(() =>
        {
            _rowsPending = false;
            RebuildRows();
        });
    }

    void QueueBoard()
    {
        // Same coalescing as QueueRows, for the Kanban board.
        if (_boardPending) return;
        _boardPending = true;
        UiDispatcher.Post(() =>
        {
            _boardPending = false;
            RebuildBoard();
        });
    }

    void QueueNotes()
    {
        // Same coalescing as QueueRows, for the notes list; RebuildNotes itself does nothing while
        // an editor is open.
        if (_notesPending) return;
        _notesPending = true;
        UiDispatcher.Post(() =>
        {
            _notesPending = false;
            RebuildNotes();
        });
    }

    void QueueActivity()
    {
        // Same coalescing as QueueRows; the feed's Changed event and WatchFeed both call this.
        if (_activityPending) return;
        _activityPending = true;
        UiDispatcher.Post(() =>
        {
            _activityPending = false;
            RebuildActivity();
        });
    }

    void QueueChrome()
    {
        // Same coalescing as QueueRows, for SyncChrome; OnPageChanged fires for every model
        // property, so this keeps a flurry of changes down to one sync.
        if (_chromePending) return;
        _chromePending = true;
        UiDispatcher.Post(() =>
        {
            _chromePending = false;
            SyncChrome();
        });
    }

    void OnPageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Selection-related properties also re-apply per-row selection state in the list; every
        // property change, these included, then queues a chrome sync.
        if (e.PropertyName is nameof(ProjectDetailViewModel.IsSelecting)
            or nameof(ProjectDetailViewModel.SelectionCountLabel)
            or nameof(ProjectDetailViewModel.HasSelection))
            UiDispatcher.Post(_rows.ApplySelection);
        QueueChrome();
    }

    /// <summary>
    /// Time text lives in static labels, so rows refresh their time format and the board is rebuilt
    /// with fresh card chips.
    /// </summary>
    void OnTimeFormatChanged() => UiDispatcher.Post(() =>
    {
        _rows.RefreshTimeFormat();
        RebuildBoard();
    });


    /// <summary>
    /// Copies model state into the widgets. Value writes (name, tabs, sort, quick-add text) happen
    /// under _suppress and only on a difference; visibility and sensitivity follow afterwards. It
    /// is safe to call repeatedly, and several handlers call it directly instead of queueing.
    /// </summary>
    void SyncChrome()
    {
        var tasksTab = _page.ShowTasks;
        var notesTab = _page.ShowNotes;
        var activityTab = _page.ShowActivity;
        var kanban = _page.KanbanMode;
        var selecting = _page.IsSelecting;

        _suppress = true;
        try
        {
            _name.SetText(_page.ProjectName);
            SyncTab(_tasksTab, _page.TasksTabLabel, _page.TasksTabAccessibleName, tasksTab);
            SyncTab(_notesTab, _page.NotesTabLabel, _page.NotesTabAccessibleName, notesTab);
            SyncTab(_activityTab, _page.ActivityTabLabel, _page.ActivityTabAccessibleName, activityTab);

            // IndexOf gives -1 when the model's Sort is not among SortChoices; the dropdown is
            // then left as it is.
            var sortIndex = ProjectDetailViewModel.SortChoices.ToList().IndexOf(_page.Sort);
            if (sortIndex >= 0 && (int)_sort.GetSelected() != sortIndex) _sort.SetSelected((uint)sortIndex);

            // Written only on a difference, so an entry that already matches the model keeps its
            // text untouched.
            if (_quickAdd.GetText() != _page.QuickAddText) _quickAdd.SetText(_page.QuickAddText);
        }
        finally { _suppress = false; }

        _activityTab.Visible = _page.ShowsActivityTab;
        _tabRow.Visible = _page.ShowsTabBar;
        // The cap follows KanbanMode; QueueResize makes GTK run MeasureTabRow and AllocateTabRow
        // again with the new value.
        if (_tabsCapped != _page.KanbanMode)
        {
            _tabsCapped = _page.KanbanMode;
            _tabRow.QueueResize();
        }
        // WatchFeed returns early when the feed is unchanged, so calling it on every sync only
        // acts when the model hands over a different feed.
        WatchFeed(_page.ActivityFeed);

        _taskTools.Visible = tasksTab && _page.ShowContent;
        // The toggle names where it leads — Board or List, not the abstract Kanban.
        _viewToggle.TooltipText = kanban ? "List" : "Board";
        // Only a plain Label child gets the ☰/▦ glyph swap; any other child keeps its content, and
        // the tooltip above still names the destination.
        if (_viewToggle.GetChild() is Label viewToggleLabel) viewToggleLabel.SetText(kanban ? "☰" : "▦");
        SetFilled(_filterToggle, _page.IsFilterActive);
        _clearFilter.Visible = _page.IsFilterActive;
        // Walks the chips in step with PriorityChoices and fills only the chip whose value equals
        // the active filter; it stops early if there are fewer chips than choices.
        var priorityChip = _priorityChips.GetFirstChild();
        foreach (var choice in ProjectDetailViewModel.PriorityChoices)
        {
            if (priorityChip == null) break;
            SetFilled(priorityChip, choice.Value == _page.PriorityFilter);
            priorityChip = priorityChip.GetNextSibling();
        }

        // Leaving the Tasks tab closes the filter bar; coming back does not reopen it.
        if (!tasksTab) _filterBar.Visible = false;

        _boardNotice.SetText(_page.BoardNotice ?? "");
        _boardNotice.Visible = kanban && tasksTab && !string.IsNullOrEmpty(_page.BoardNotice);
        // A board error is hidden when leaving the board and only reappears through a later
        // ShowBoardError.
        if (!kanban) _boardError.Visible = false;

        // Precedence is notes, then activity, then board or list. With ShowNotes true, "notes" is
        // shown even in Kanban mode.
        _body.SetVisibleChildName(notesTab ? "notes" : activityTab ? "activity" : kanban ? "board" : "list");

        _noView.SetText(_page.NoViewMessage ?? "");
        _noView.Visible = _page.NoViewMessage != null;
        _body.Visible = _page.ShowContent;

        // Quick add and the bulk bar never show together: selecting hides the quick bar and shows
        // the bulk bar, both only on the Tasks tab.
        _quickBar.Visible = tasksTab && _page.CanAdd && !selecting;
        _bulkBar.Visible = tasksTab && selecting;
        _bulkLabel.SetText(_page.SelectionCountLabel);
        _bulkSelectAll.SetLabel(_page.SelectAllLabel);
        _bulkComplete.Sensitive = _page.CanBulkComplete;
        _bulkDelete.Sensitive = _page.HasSelection;
        _bulkMove.Sensitive = _page.HasSelection;

        // The empty state replaces the list scroller.
        _empty.Visible = _page.IsEmpty;
        _listScroll.Visible = !_page.IsEmpty;
    }

    /// One button of the Tasks/Notes/Activity selector; the later tabs join
    /// the first tab's group.
    ToggleButton Tab(ProjectPageTab tab, ToggleButton? group)
    {
        // The label ellipsizes so long tab names fit the homogeneous, possibly width-capped tab
        // bar.
        var button = ToggleButton.New();
        button.AddCssClass("td-tab");
        button.Hexpand = true;

        var label = new Label(NoArgs)
        {
            Ellipsize = EllipsizeMode.End,
            Xalign = 0.5f,
        };
        button.SetChild(label);
        if (group != null) button.SetGroup(group);
        button.OnToggled += (_, _) =>
        {
            // Switching tabs in a group toggles two buttons, and only the one becoming active
            // writes SelectedTab; SyncChrome's own SetActive calls are ignored through _suppress.
            if (_suppress || !button.GetActive()) return;
            _page.SelectedTab = tab;
            QueueChrome();
        };
        _tabBar.Append(button);
        return button;
    }

    /// <summary>
    /// Maps a tab value to its button; any value other than Notes or Activity yields the Tasks
    /// button.
    /// </summary>
    ToggleButton TabButton(ProjectPageTab tab) => tab switch
    {
        ProjectPageTab.Notes => _notesTab,
        ProjectPageTab.Activity => _activityTab,
        _ => _tasksTab,
    };

    static void SyncTab(ToggleButton button, string label, string spoken, bool active)
    {
        // Label and active state are written only when they differ; the accessible label is set on
        // every call. Callers run this under _suppress so SetActive doesn't fire the toggled
        // handler's model write.
        if (button.GetChild() is Label text && text.GetText() != label) text.SetText(label);
        GtkA11y.SetLabel(button, spoken);
        if (button.GetActive() != active) button.SetActive(active);
    }

    void MeasureTabRow(Widget row, Orientation orientation, int forSize,
        out int minimum, out int natural, out int minimumBaseline, out int naturalBaseline)
    {
        // Baseline -1 means the row reports no baseline; an empty row measures 0 by 0.
        minimum = natural = 0;
        minimumBaseline = naturalBaseline = -1;
        var bar = row.GetFirstChild();
        if (bar == null) return;
        // Height is measured at the width the bar will actually be given, which is the capped
        // width in Kanban mode, so wrapped or ellipsized content gets the right height.
        var measured = orientation == Orientation.Vertical && forSize >= 0 ? TabBarWidth(bar, forSize) : forSize;
        bar.Measure(orientation, measured, out minimum, out natural, out _, out _);
        // Kanban caps only the natural width, never below minimum. With minimum 300 and natural
        // 1200 the natural becomes 896; with minimum 1000 it stays 1000.
        if (orientation == Orientation.Horizontal && _tabsCapped) natural = Math.Max(minimum, Math.Min(natural, BoardTabBarMaxWidth));
    }

    void AllocateTabRow(Widget row, int width, int height, int baseline)
    {
        // The bar is placed at the row's origin with no transform, taking the full height and
        // TabBarWidth's width, so in Kanban mode it sits at the start and any extra width stays
        // empty.
        var bar = row.GetFirstChild();
        bar?.Allocate(TabBarWidth(bar, width), height, -1, null);
    }

    internal Widget TabBarForSelfTest => _tabBar;
    internal Widget TabRowForSelfTest => _tabRow;

    /// Kanban caps the tab row so each fixed-width tab is not stretched to a
    /// widescreen row; the list keeps the full width and its long names.
    internal int TabBarWidth(Widget bar, int rowWidth)
    {
        // Examples: a 1400 px row with a 300 px minimum gives 896; a 600 px row gives 600; a 950
        // px minimum in a 1400 px row gives 950, so the tabs never shrink below what they need.
        if (!_tabsCapped) return rowWidth;
        bar.Measure(Orientation.Horizontal, -1, out var minimum, out _, out _, out _);
        return Math.Max(minimum, Math.Min(rowWidth, BoardTabBarMaxWidth));
    }

    /// Binds the pane to the current feed, watching its version while Activity
    /// is on screen. The bundle arrives with the page; the pane follows it.
    void WatchFeed(ActivityFeedViewModel? feed)
    {
        // Same feed: nothing happens. Otherwise the handler moves from the old feed to the new
        // one, and a rebuild is queued even for null, which empties the activity panel.
        if (ReferenceEquals(feed, _feedShown)) return;
        if (_feedShown != null) _feedShown.Changed -= QueueActivity;
        _feedShown = feed;
        if (_feedShown != null) _feedShown.Changed += QueueActivity;
        QueueActivity();
    }

    /// <summary>
    /// Clears the panel and, when a feed is bound, refills it from that feed's current contents.
    /// </summary>
    void RebuildActivity()
    {
        while (_activity.GetFirstChild() is { } child) _activity.Remove(child);
        if (_feedShown == null) return;
        ActivityFeedWidget.Fill(_activity, _feedShown);
    }

    /// <summary>
    /// Toggles the "td-pill-on" style class that marks a filter control as active.
    /// </summary>
    static void SetFilled(Widget widget, bool filled)
    {
        if (filled) widget.AddCssClass("td-pill-on");
        else widget.RemoveCssClass("td-pill-on");
    }


    void ShowMore(Widget anchor)
    {
        // A new popover is created on each click and parented to the anchor; each entry appears
        // only when its condition holds.
        var pop = Popover.New();
        pop.SetParent(anchor);
        pop.SetHasArrow(false);

        var body = Box(Orientation.Vertical, 2);
        body.MarginStart = 6;
        body.MarginEnd = 6;
        body.MarginTop = 6;
        body.MarginBottom = 6;

        // Templates are offered only when adding is allowed and the shell has both head data and
        // templates loaded.
        if (_page.CanAdd && _shell.HeadData is { } data && _shell.HeadTemplates is { } templates)
            body.Append(ViewsDialog.Button("Use Template", "td-flat", () =>
            {
                pop.Popdown();
                UseTemplateDialog.Show(this, new UseTemplateSheetModel(data, templates,
                    StarterTemplateStore.Device, _page.ProjectId), _shell.ShowTaskNotice);
            }));

        // Selection is offered only in list mode; choosing it switches to the Tasks tab before
        // entering selection mode.
        if (!_page.KanbanMode)
            body.Append(ViewsDialog.Button("Select Tasks", "td-flat",
                () =>
                {
                    pop.Popdown();
                    _page.SelectedTab = ProjectPageTab.Tasks;
                    _page.Selection.Enter();
                }));

        if (_page.ShowsActivityMenuItem)
            body.Append(ViewsDialog.Button("Activity", "td-flat",
                () =>
                {
                    pop.Popdown();
                    // SyncChrome runs immediately so the Activity tab and its page appear without
                    // waiting for queued property notifications.
                    _page.ShowActivityTab();
                    SyncChrome();
                }));

        if (_page.ShowsProjectSettings)
            body.Append(ViewsDialog.Button("Project Settings", "td-flat",
                () =>
                {
                    pop.Popdown();
                    // Finds the Project record by id in the shell's project list; nothing opens if
                    // the list is absent or has no match.
                    var project = _shell.ProjectsVm?.Projects.FirstOrDefault(p => p.Id == _page.ProjectId);
                    if (project != null) _openSettings(project);
                }));

        // Every entry is conditional, so the popover must not open empty.
        if (body.GetFirstChild() == null)
        {
            // The popover was already given a parent, so it is detached before returning.
            pop.Unparent();
            return;
        }

        pop.SetChild(body);
        // Each popover is unparented when it closes, so a new one created per click doesn't leave
        // the old one attached to the anchor.
        pop.OnClosed += (_, _) => pop.Unparent();
        pop.Popup();
    }

    void BulkDelete()
    {
        // With nothing selected no dialog opens; the count sets the wording, and BulkDeleteAsync
        // is passed as the dialog's confirm action.
        var count = _page.SelectedTasks.Count;
        if (count == 0) return;
        ConfirmDialog.Show(this, DeleteCopy.BulkTasksTitle(count), DeleteCopy.BulkTasksMessage(count),
            "Delete", () => _page.BulkDeleteAsync());
    }

    void BulkMove()
    {
        // Same zero-count guard as BulkDelete; the chosen destination's ProjectId is handed to
        // BulkMoveAsync.
        var count = _page.SelectedTasks.Count;
        if (count == 0) return;
        ChooseDestinationDialog.Show(this, "Move Tasks", BulkCopy.MoveHeading(count),
            _page.BulkMoveTargets, target => _page.BulkMoveAsync(target.ProjectId));
    }

    void RebuildRows()
    {
        // Chrome follows each rebuild because empty-state, selection and add-bar visibility depend
        // on the task set.
        _rows.Rebuild(_page.Tasks);
        SyncChrome();
    }

    void ShowBoardError(string? error)
    {
        // Null or empty text hides the error label; any other text is shown in danger style.
        _boardError.SetText(error ?? "");
        _boardError.Visible = !string.IsNullOrEmpty(error);
    }

    void RebuildBoard()
    {
        while (_board.GetFirstChild() is { } child) _board.Remove(child);
        if (!_page.KanbanMode) return;

        foreach (var column in _page.Columns) _board.Append(Column(column));

        if (!_page.ShowsAddColumn) return;
        var add = Button.NewWithLabel("Add Column");
        add.AddCssClass("td-flat");
        add.AddCssClass("td-add-column");
        add.Valign = Align.Start;
        add.WidthRequest = 200;
        add.HeightRequest = 56;
        // When the column limit is reached the button stays visible but insensitive, and its
        // tooltip carries the model's limit notice.
        add.Sensitive = _page.CanAddColumn;
        add.TooltipText = _page.AddColumnLimitNotice;
        add.OnClicked += (_, _) => TextPromptDialog.Show(this, "New Column",
            "Enter a name for the new column.", "Column name", "Add", "Cancel", "",
            name => (_page.IsColumnNameAccepted(name), _page.ColumnNameError(name)),
            name => UiDispatcher.Post(async () =>
            {
                // The add runs posted and awaited; a returned error is shown on the board, and an
                // empty result clears any earlier error.
                var error = await _page.AddColumnAsync(name);
                ShowBoardError(string.IsNullOrEmpty(error) ? null : error);
            }), 40);
        _board.Append(add);
    }

    Widget Column(KanbanColumnViewModel column)
    {
        // Builds one board column: a header with a rename-in-place title, count and menu, a
        // scrolling card list, optional done toggle and add-task field, and a drop target for
        // cards.
        var box = Box(Orientation.Vertical, 6);
        box.AddCssClass("td-kanban-col");
        box.WidthRequest = 260;
        box.Vexpand = true;
        box.Valign = Align.Fill;

        var header = Box(Orientation.Horizontal, 6);
        header.MarginStart = 10;
        header.MarginEnd = 4;
        header.MarginTop = 8;

        var titleStack = new Stack(NoArgs) { Hexpand = true };
        var title = new Label(NoArgs) { Halign = Align.Start, Xalign = 0 };
        title.SetText(column.HeaderTitle);
        title.AddCssClass("td-col-title");
        title.Ellipsize = EllipsizeMode.End;
        titleStack.AddNamed(title, "title");

        var rename = new Entry(NoArgs);
        rename.AddCssClass("td-input");
        titleStack.AddNamed(rename, "rename");
        titleStack.SetVisibleChildName("title");

        void beginRename()
        {
            if (!column.CanRename) return;
            // Max length is 40 or the current title's length, whichever is larger, so a
            // 52-character title can still be edited at 52 characters without truncation.
            rename.SetMaxLength(Math.Max(40, column.Title.Length));
            rename.SetText(column.Title);
            titleStack.SetVisibleChildName("rename");
            rename.GrabFocus();
        }

        var titleClick = GestureClick.New();
        titleClick.SetButton(1);
        titleClick.OnPressed += (g, e) =>
        {
            // Double-click on press starts a rename; beginRename itself returns at once for
            // columns that can't be renamed.
            if (e.NPress == 2) beginRename();
        };
        titleClick.OnReleased += (g, e) =>
        {
            // A locked header has no in-place rename; a double-click shows the
            // reason instead.
            if (e.NPress == 2 && !column.CanRename && column.LockedReason != null)
                ShowColumnMenu(title, column, beginRename);
        };
        title.AddController(titleClick);

        // Invalid names show the board error and keep the editor open; a valid one closes it,
        // clears the error, then posts the rename and shows any error it returns.
        void commit()
        {
            var text = rename.GetText() ?? "";
            // Validation receives the column's key, so the name check can treat this column
            // differently from the others.
            if (!_page.IsColumnNameAccepted(text, column.Key))
            {
                ShowBoardError(_page.ColumnNameError(text, column.Key));
                return;
            }
            ShowBoardError(null);
            titleStack.SetVisibleChildName("title");
            UiDispatcher.Post(async () =>
            {
                var error = await _page.RenameColumnAsync(column.Key, text);
                ShowBoardError(string.IsNullOrEmpty(error) ? null : error);
            });
        }
        rename.OnActivate += (_, _) => commit();

        var renameKeys = EventControllerKey.New();
        renameKeys.OnKeyPressed += (_, e) =>
        {
            // Escape only returns to the title; the typed text is discarded because beginRename
            // reloads the current title next time.
            if (e.Keyval != Gdk.Constants.KEY_Escape) return false;
            titleStack.SetVisibleChildName("title");
            return true;
        };
        rename.AddController(renameKeys);

        header.Append(titleStack);

        var count = Label.New(column.CountLabel);
        count.AddCssClass("td-muted");
        header.Append(count);

        var menu = ViewsCss.IconButton("…", "Column actions", "view-more-symbolic", "open-menu-symbolic");
        menu.OnClicked += (_, _) => ShowColumnMenu(menu, column, beginRename);
        header.Append(menu);

        box.Append(header);

        var cards = Box(Orientation.Vertical, 6);
        cards.MarginStart = 8;
        cards.MarginEnd = 8;
        cards.MarginTop = 4;
        cards.MarginBottom = 4;
        foreach (var task in column.Cards) cards.Append(Card(task, column));

        var scroll = new ScrolledWindow(NoArgs) { Vexpand = true };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // Keeps at least 120 px of card area even for an empty column, so the column still offers
        // a visible drop area.
        scroll.SetMinContentHeight(120);
        scroll.SetChild(cards);
        box.Append(scroll);

        if (column.HasDoneToggle)
        {
            var done = ViewsDialog.Button(column.DoneToggleLabel, "td-flat", () => _page.ToggleDoneShowAll());
            done.Halign = Align.Start;
            done.MarginStart = 8;
            box.Append(done);
        }

        if (column.ShowsAddTask)
        {
            var addStack = new Stack(NoArgs);
            addStack.MarginStart = 8;
            addStack.MarginEnd = 8;
            addStack.MarginBottom = 8;

            // The no-op action is a placeholder; the real click handler is attached below, once
            // the field it focuses exists.
            var addButton = ViewsDialog.Button("+ Add Task", "td-flat", () => { });
            addButton.Halign = Align.Start;
            addStack.AddNamed(addButton, "button");

            var field = new Entry(NoArgs) { Hexpand = true };
            field.AddCssClass("td-input");
            field.SetPlaceholderText("Task title");
            addStack.AddNamed(field, "field");
            addStack.SetVisibleChildName("button");

            addButton.OnClicked += (_, _) =>
            {
                addStack.SetVisibleChildName("field");
                field.GrabFocus();
            };
            field.OnActivate += (_, _) =>
            {
                // Whitespace-only input is ignored. The field clears at once, and if
                // AddTaskInColumnAsync reports failure the text is put back for another try.
                var text = field.GetText() ?? "";
                if (string.IsNullOrWhiteSpace(text)) return;
                field.SetText("");
                UiDispatcher.Post(async () =>
                {
                    if (!await _page.AddTaskInColumnAsync(column.Key, text)) field.SetText(text);
                });
            };

            var fieldKeys = EventControllerKey.New();
            fieldKeys.OnKeyPressed += (_, e) =>
            {
                if (e.Keyval != Gdk.Constants.KEY_Escape) return false;
                // Escape discards the typed title and returns to the "+ Add Task" button.
                field.SetText("");
                addStack.SetVisibleChildName("button");
                return true;
            };
            field.AddController(fieldKeys);

            box.Append(addStack);
        }

        // Accepts a string payload (the card's task id) as a move; the hover class marks the
        // column while a drag is over it.
        var drop = DropTarget.New(GObject.Type.String, Gdk.DragAction.Move);
        drop.OnEnter += (_, _) =>
        {
            box.AddCssClass("td-drop-hover");
            return Gdk.DragAction.Move;
        };
        drop.OnLeave += (_, _) => box.RemoveCssClass("td-drop-hover");
        drop.OnDrop += (_, e) =>
        {
            box.RemoveCssClass("td-drop-hover");
            try
            {
                // The card is searched across every column, since the drag may start in another
                // one; an unknown id rejects the drop.
                var id = e.Value.GetString();
                if (string.IsNullOrEmpty(id)) return false;
                var task = _page.Columns.SelectMany(c => c.Cards).FirstOrDefault(c => c.Id == id)?.Model;
                if (task == null) return false;
                var index = CardIndexAt(cards, box, e.Y);
                // The move itself runs posted; returning true accepts the drop now, and any
                // exception while reading the payload returns false instead.
                UiDispatcher.Post(() => _page.DropCardAsync(task, column.Key, index));
                return true;
            }
            catch
            {
                return false;
            }
        };
        box.AddController(drop);

        return box;
    }

    /// The insert index for a drop point: the first card whose vertical
    /// midpoint lies below it, or the card count past the last card.
    static int CardIndexAt(Box cards, Widget column, double y)
    {
        // Card tops are translated into the column box's coordinates, the space the drop's Y is
        // reported in. With cards at tops 0, 60 and 120, each 50 tall, y = 30 gives index 1 (30 is
        // past the first midpoint 25 but before 85), and y = 200 gives 3.
        var index = 0;
        for (var child = cards.GetFirstChild(); child != null; child = child.GetNextSibling())
        {
            if (child.TranslateCoordinates(column, 0, 0, out _, out var top)
                && y < top + child.GetHeight() / 2d) return index;
            index++;
        }
        return index;
    }

    void ShowColumnMenu(Widget anchor, KanbanColumnViewModel column, Action beginRename)
    {
        // In a locked column the menu only explains why; otherwise it offers rename, moves and
        // delete.
        var pop = Popover.New();
        pop.SetParent(anchor);
        pop.SetHasArrow(false);

        var body = Box(Orientation.Vertical, 2);
        body.MarginStart = 6;
        body.MarginEnd = 6;
        body.MarginTop = 6;
        body.MarginBottom = 6;

        Button item(string label, bool enabled, Action onClick, bool destructive = false)
        {
            // Each item closes the popover before running its action; destructive items get the
            // danger style only while enabled.
            var button = Button.NewWithLabel(label);
            button.AddCssClass("td-flat");
            if (button.GetChild() is Label l)
            {
                l.Halign = Align.Start;
                l.Xalign = 0;
                if (destructive && enabled) l.AddCssClass("td-danger");
            }
            button.Sensitive = enabled;
            button.OnClicked += (_, _) =>
            {
                pop.Popdown();
                onClick();
            };
            return button;
        }

        if (column.LockedReason is { } reason)
        {
            var note = new Label(NoArgs) { Wrap = true, Xalign = 0, Halign = Align.Start, MaxWidthChars = 36 };
            note.SetText(reason);
            note.AddCssClass("td-muted");
            note.MarginStart = 4;
            note.MarginEnd = 4;
            note.MarginTop = 2;
            note.MarginBottom = 2;
            body.Append(note);
        }
        else
        {
            // Move Left and Move Right are always listed but insensitive when the column can't
            // move that way; delete sits after a separator, only when the model makes it visible.
            if (column.CanRename) body.Append(item("Rename", true, beginRename));
            body.Append(item("Move Left", column.CanMoveLeft, () => _page.MoveColumnAsync(column.Key, -1)));
            body.Append(item("Move Right", column.CanMoveRight, () => _page.MoveColumnAsync(column.Key, 1)));
            if (column.IsDeleteVisible)
            {
                body.Append(Separator.New(Orientation.Horizontal));
                body.Append(item(column.DeleteLabel, column.CanDelete, () => _page.DeleteColumnAsync(column.Key),
                    destructive: true));
            }
        }

        pop.SetChild(body);
        pop.OnClosed += (_, _) => pop.Unparent();
        pop.Popup();
    }

    Widget Card(TaskItemViewModel t, KanbanColumnViewModel column)
    {
        // Builds one focusable task card: a checkbox, priority badge and title row, an optional
        // meta row, and mouse, keyboard and drag handling.
        var card = Box(Orientation.Vertical, 4);
        card.AddCssClass("td-card");
        card.Focusable = true;
        var row = ViewsCss.RowClass(t, IsLightSurface);
        if (row != null) card.AddCssClass(row);

        var top = Box(Orientation.Horizontal, 8);
        top.MarginStart = 10;
        top.MarginEnd = 10;
        top.MarginTop = 8;

        var check = new CheckButton(NoArgs) { Valign = Align.Start };
        // The initial state is set before OnToggled is attached, so building the card doesn't
        // toggle completion.
        check.SetActive(t.IsCompleted);
        check.Sensitive = t.CanCheck;
        check.TooltipText = t.CheckboxAccessibleName;
        GtkA11y.SetLabel(check, t.Title);
        GtkA11y.SetDescription(check, t.IsCompleted ? "Mark incomplete" : "Mark complete");
        // Completion goes through the model's Rows; if Rows is null the click changes the checkbox
        // only.
        check.OnToggled += (_, _) => _page.Rows?.ToggleCompleteAsync(t.Model);
        top.Append(check);

        if (t.PriorityBadge is { } priority)
        {
            var badge = Label.New(priority);
            badge.Valign = Align.Start;
            badge.AddCssClass(t.IsHighPriorityBadge ? "td-badge-high" : "td-badge-medium");
            badge.TooltipText = t.PriorityAccessibleName;
            top.Append(badge);
        }

        var title = new Label(NoArgs)
        {
            Halign = Align.Start,
            Xalign = 0,
            Hexpand = true,
            Wrap = true,
        };
        title.WrapMode = Pango.WrapMode.WordChar;
        title.Ellipsize = EllipsizeMode.End;
        // Titles wrap at word or character boundaries and are cut with an ellipsis after three
        // lines.
        title.SetLines(3);
        TaskTitleMarkup.Apply(title, t.Title);
        TaskTitleMarkup.WireOpen(title);
        if (t.IsCompleted) title.AddCssClass("td-struck");
        top.Append(title);
        card.Append(top);

        var meta = Box(Orientation.Horizontal, 8);
        meta.MarginStart = 38;
        meta.MarginEnd = 10;
        meta.MarginBottom = 8;

        if (t.DueChip is { } due)
        {
            var dueBox = Box(Orientation.Horizontal, 3);
            var icon = t.IsOverdue ? ViewsCss.Icon("⚠", 11, "dialog-warning-symbolic")
                : ViewsCss.Icon("📅", 11, "x-office-calendar-symbolic", "view-calendar-symbolic");
            icon.AddCssClass(t.IsOverdue ? "td-overdue" : "td-muted");
            dueBox.Append(icon);
            var dueLabel = Label.New(due);
            dueLabel.AddCssClass(t.IsOverdue ? "td-overdue" : "td-muted");
            dueBox.Append(dueLabel);
            meta.Append(dueBox);
        }

        if (t.AddedByLabel is { Length: > 0 } by)
        {
            var byLabel = Label.New(by);
            byLabel.AddCssClass("td-muted");
            byLabel.Ellipsize = EllipsizeMode.End;
            byLabel.MaxWidthChars = 24;
            meta.Append(byLabel);
        }

        if (t.TimeChip is { } time)
        {
            var timeLabel = Label.New(time);
            timeLabel.AddCssClass("td-muted");
            meta.Append(timeLabel);
        }

        if (t.HasSubtasks && t.ChecklistLabel is { } checklist)
        {
            var checkLabel = Label.New("☑ " + checklist);
            checkLabel.AddCssClass(t.ChecklistAllDone ? "td-accent-fg" : "td-muted");
            meta.Append(checkLabel);
        }

        if (t.HasAssignees) meta.Append(AssigneeBadgeStrip.Create(t.AssigneeBadges, t.AssigneeSummary));

        // Without meta, the top row takes the 8 px bottom margin the meta row would have supplied.
        if (meta.GetFirstChild() != null) card.Append(meta);
        else top.MarginBottom = 8;

        var press = GestureClick.New();
        press.SetButton(1);
        press.OnPressed += (_, _) => RowDrag.Pressed();
        press.OnReleased += (_, e) =>
        {
            // Only a single-click release opens the task, and only when RowDrag.MayOpen allows it
            // after the press reported to RowDrag.
            if (e.NPress == 1 && RowDrag.MayOpen)
            {
                card.GrabFocus();
                _page.Rows?.Open(t.Model);
            }
        };
        card.AddController(press);

        var secondary = GestureClick.New();
        secondary.SetButton(3);
        // Right-click opens the card menu at the pointer position inside the card.
        secondary.OnPressed += (_, e) => ShowCardMenu(card, e.X, e.Y, t, column);
        card.AddController(secondary);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Space, Return and keypad Enter open the task unless Ctrl, Alt or Super is held;
            // Shift alone still opens.
            if ((e.State & (ModifierType.ControlMask | ModifierType.AltMask | ModifierType.SuperMask)) == 0)
            {
                if (e.Keyval == Gdk.Constants.KEY_space
                    || e.Keyval is Gdk.Constants.KEY_Return or Gdk.Constants.KEY_KP_Enter)
                {
                    _page.Rows?.Open(t.Model);
                    return true;
                }
            }
            // The Menu key or Shift+F10 opens the card menu at a fixed 24,24 offset inside the
            // card, since there is no pointer position.
            if (e.Keyval == Gdk.Constants.KEY_Menu
                || (e.State.HasFlag(ModifierType.ShiftMask) && e.Keyval == Gdk.Constants.KEY_F10))
            {
                ShowCardMenu(card, 24, 24, t, column);
                return true;
            }
            return false;
        };
        card.AddController(keys);

        // Cards are drag sources only when the model allows card moves or dragging to done; the id
        // is copied so the drag payload doesn't depend on the view model.
        if (_page.CanDragCards || _page.CanDragToDone)
        {
            var id = t.Id;
            card.AddController(RowDrag.Source(() => id));
        }

        return card;
    }


    /// A card's context menu: the shared row menu plus moves between Kanban
    /// columns.
    void ShowCardMenu(Widget anchor, double x, double y, TaskItemViewModel t, KanbanColumnViewModel column)
    {
        // No menu opens without a Rows model; column targets and the current column key let the
        // menu list moves to other columns.
        var rows = _page.Rows;
        if (rows == null) return;
        var formatHint = CardFormatHint;

        RowMenuPopover.Show(anchor, x, y, rows, t.Model, _page.ColumnTargets, column.Key,
            (card, to) => _page.MoveCardToColumnAsync(card, to), formatHint);
    }

    public void ShowNote(TLNote note)
    {
        // Switches to the Notes tab at once; the model's current copy of the note is preferred
        // over the passed one when ids match.
        _page.ShowNotes = true;
        SyncChrome();
        var captured = _page.Notes.FirstOrDefault(n => n.Id == note.Id) ?? note;
        // Reopening the note that is already in the editor does nothing; a different one first
        // asks the open editor to confirm leaving.
        if (_noteEditor?.NoteId == captured.Id) return;
        var editor = _page.NoteEditor(captured);
        if (editor == null) return;
        if (_noteEditor != null)
        {
            _noteEditor.ConfirmLeave(() => OpenNoteEditor(editor));
            return;
        }
        OpenNoteEditor(editor);
    }

    /// <summary>
    /// Rebuilds the notes list: a read-only notice when there are notes, an empty message when
    /// there are none, one row per note, and a New Note button shown only when adding is allowed.
    /// </summary>
    void RebuildNotes()
    {
        // An open editor has a live draft; replacing it on a list update would lose text.
        if (_noteEditor != null) return;

        while (_notes.GetFirstChild() is { } child) _notes.Remove(child);
        if (_page.NoteReadOnlyNotice is { } notice && _page.Notes.Count > 0)
        {
            var noticeLabel = Label.New(notice);
            noticeLabel.AddCssClass("td-muted");
            noticeLabel.Halign = Align.Start;
            noticeLabel.Xalign = 0;
            noticeLabel.Wrap = true;
            _notes.Append(noticeLabel);
        }

        if (_page.Notes.Count == 0)
        {
            var empty = Label.New("No notes yet");
            empty.AddCssClass("td-muted");
            empty.Halign = Align.Start;
            empty.Xalign = 0;
            empty.MarginTop = 8;
            _notes.Append(empty);
        }

        foreach (var note in _page.Notes) _notes.Append(NoteRow(note));

        var add = ViewsDialog.Button("New Note", "td-cta", () =>
        {
            var editor = _page.NewNoteEditor();
            if (editor != null) OpenNoteEditor(editor);
        });
        add.Halign = Align.Start;
        add.MarginTop = 6;
        add.Visible = _page.CanAddNotes;
        _notes.Append(add);
    }

    Widget NoteRow(TLNote note)
    {
        // The row stores this note for its delete and open actions.
        var captured = note;
        var row = Box(Orientation.Horizontal, 10);
        row.AddCssClass("td-card");

        var inner = Box(Orientation.Horizontal, 10);
        inner.MarginStart = 12;
        inner.MarginEnd = 12;
        inner.MarginTop = 9;
        inner.MarginBottom = 9;
        inner.Hexpand = true;

        var text = Box(Orientation.Vertical, 1);
        text.Hexpand = true;
        // Empty titles show as "Untitled"; the second line appears only when NoteSecondLine
        // returns a widget for the preview and author.
        var title = Label.New(string.IsNullOrEmpty(note.Title) ? "Untitled" : note.Title);
        title.Halign = Align.Start;
        title.Xalign = 0;
        text.Append(title);
        if (NoteSecondLine.Create(NotesViewModel.Preview(note.Body), _page.NoteAddedBy(note)) is { } second)
            text.Append(second);
        inner.Append(text);

        var delete = Button.NewFromIconName("user-trash-symbolic");
        delete.AddCssClass("td-flat");
        delete.Valign = Align.Center;
        GtkA11y.Name(delete, string.IsNullOrWhiteSpace(note.Title) ? "Delete Note" : "Delete " + note.Title);
        // The delete button exists on every row but is visible only when notes can be edited;
        // deletion runs only through the confirm dialog.
        delete.Visible = _page.CanEditNotes;
        delete.OnClicked += (_, _) => ConfirmDialog.Show(this, "Delete Note",
            "Are you sure you want to delete this note?", "Delete",
            () => _page.DeleteNoteCommand.Execute(captured));
        inner.Append(delete);
        row.Append(inner);

        var click = GestureClick.New();
        click.SetButton(1);
        // Releasing the first button over the row opens its editor, if the model supplies one for
        // this note.
        click.OnReleased += (_, _) =>
        {
            var editor = _page.NoteEditor(captured);
            if (editor != null) OpenNoteEditor(editor);
        };
        row.AddController(click);
        return row;
    }

    void OpenNoteEditor(NoteEditorModel editor)
    {
        while (_notes.GetFirstChild() is { } child) _notes.Remove(child);

        var back = Button.NewFromIconName("go-previous-symbolic");
        back.AddCssClass("td-flat");
        back.Halign = Align.Start;
        GtkA11y.Name(back, "Back to notes");
        _notes.Append(back);

        _noteEditor = new NoteEditorBox(editor, CloseNoteEditor);
        _noteEditor.SetEditable(_page.CanEditNotes);
        // Back asks the editor to confirm leaving first, so an unsaved draft is not closed
        // silently.
        back.OnClicked += (_, _) => _noteEditor?.ConfirmLeave(CloseNoteEditor);
        _notes.Append(_noteEditor);
    }

    void CloseNoteEditor()
    {
        // The field must clear before RebuildNotes, which returns early while an editor is set.
        _noteEditor = null;
        RebuildNotes();
    }

}
