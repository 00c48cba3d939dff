/*
 * Backs a project page: a task list with a collapsible Completed group, a kanban board, a notes
 * list and, for shared projects, an Activity tab. Each Refresh pulls the project's tasks and notes
 * from the data service once, then rebuilds the list rows, notes, tab counts and board columns
 * from that one snapshot and raises change notifications. The data service's SnapshotUpdated event
 * and the row controller's expansion event both post a Refresh through UiDispatcher. Permission
 * and sharing properties are computed on each read, so refresh re-raises them. Quick add, column
 * saves and bulk actions do nothing until AttachViews supplies their collaborators, and Dispose
 * unhooks the snapshot and expansion handlers and disposes the Activity feed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Privabex.App.Services;
using static Privabex.App.Services.TaskViews;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

public sealed partial class ProjectDetailViewModel : ViewModelBase, IDisposable, ITaskRowHost
{
    /// <summary>
    /// Source of tasks, notes, projects, permissions and shared-tree ids; its SnapshotUpdated event
    /// is hooked in the constructor and unhooked in Dispose.
    /// </summary>
    private readonly PrivabexDataService _data;
    private readonly TaskService _tasks;
    /// <summary>
    /// Optional. When null, note creation, deletion and saving become no-ops, both note editors
    /// return null, and both note commands report they cannot execute.
    /// </summary>
    private readonly NoteService? _notes;
    /// <summary>
    /// Replaced with the live copy from the data service on every list rebuild, and by SetProject,
    /// so name, columns and sharing flags follow the latest snapshot rather than the object passed
    /// in.
    /// </summary>
    private Project _project;
    /// <summary>
    /// Seeded from the project's DefaultView in the constructor and in SetProject; while false the
    /// board keeps only its column keys and builds no cards.
    /// </summary>
    private bool _kanbanMode;
    /// <summary>
    /// Used as both the Activity tab's label and its accessible name, with no count appended,
    /// unlike the Tasks and Notes tabs.
    /// </summary>
    public const string ActivitySegment = "Activity";

    /// <summary>The rail icon's name (stable, unlike <see cref="ActivitySegment"/>).</summary>
    public const string ActivityMenuLabel = "Activity";

    public const string UseTemplateLabel = "Use Template";
    public const string ProjectSettingsLabel = "Project Settings";
    public const string TasksSegment = "Tasks";
    public const string NotesSegment = "Notes";
    public const string BackLabel = "‹ Projects";

    /// <summary>The page's own tab bar: hidden on the personal inbox unless it is shared.</summary>
    public bool ShowsTabBar => !_project.IsPersonalInbox || IsSharedProject;

    /// <summary>
    /// Flat list rows: the active tasks, then either one Completed header row or the completed
    /// tasks with the first one carrying the group header. Cleared and rebuilt on every refresh.
    /// </summary>
    public ObservableCollection<TaskItemViewModel> Tasks { get; } = [];
    /// <summary>
    /// Board columns, cleared on every refresh and refilled only in kanban mode.
    /// </summary>
    public ObservableCollection<KanbanColumnViewModel> Columns { get; } = [];
    public ObservableCollection<TLNote> Notes { get; } = [];

    /// <summary>
    /// Multi-select state. Changing tab, resetting the page and every bulk action call Exit, and
    /// each list rebuild prunes ids that are no longer displayed.
    /// </summary>
    public TaskSelection Selection { get; } = new();

    /// <summary>Which surface the page is showing. The last tab is remembered per project
    /// once a tab memory is wired in (by <see cref="RememberTabsIn"/>).</summary>
    public ProjectPageTab SelectedTab
    {
        get => _tab;
        set
        {
            // Shared loses Activity when the live project stops being shared.
            var allowed = Allowed(value);
            // Allowed maps Activity to Tasks on an unshared project, so setting Activity while
            // already on Tasks returns here without exiting selection, writing memory or raising
            // anything.
            if (allowed == _tab) return;
            _tab = allowed;
            // Leaving a tab ends selection mode, so picks made on one surface never carry into
            // another.
            Selection.Exit();
            // Remembered per project id; a no-op until RememberTabsIn supplies a memory.
            _tabMemory?.Remember(_project.Id, _tab);
            RaiseTabChanged();
        }
    }

    /// <summary>The segmented control's binding surface: the selected tab as a position.</summary>
    public int SelectedTabIndex
    {
        get => (int)_tab;
        // Values outside 0 to 2 are dropped. An in-range value still goes through SelectedTab,
        // which applies Allowed, so it cannot land on a tab the project does not offer.
        set { if (value is < 0 or > 2) return; SelectedTab = (ProjectPageTab)value; }
    }

    public bool ShowTasks => _tab == ProjectPageTab.Tasks;
    public bool ShowNotes
    {
        get => _tab == ProjectPageTab.Notes;
        // Clearing the flag always goes to Tasks, even when the current tab is Activity.
        set => SelectedTab = value ? ProjectPageTab.Notes : ProjectPageTab.Tasks;
    }

    public bool ShowActivity => _tab == ProjectPageTab.Activity;

    /// <summary>Open the Activity segment -- what the rail icon's menu item does.</summary>
    public void ShowActivityTab() => SelectedTab = ProjectPageTab.Activity;

    /// <summary>Move to the tab <paramref name="delta"/> places along (wrapping).</summary>
    public void SelectAdjacentTab(int delta)
    {
        // Steps through the tabs as currently offered, so Activity is reachable only on a shared
        // project.
        var order = Tabs.Select(t => t.Tab).ToList();
        var at = order.IndexOf(_tab);
        // at is negative when the current tab is not in the offered list; nothing moves then.
        if (order.Count == 0 || at < 0 || delta == 0) return;
        // Only the sign of delta counts, so any delta moves one tab. The second modulo keeps C#'s
        // negative remainder in range: with Tasks and Notes offered, at 0 and delta -3 gives (0 -
        // 1) % 2 = -1, then -1 + 2 = 1, then 1 % 2 = 1, which is Notes.
        var to = ((at + Math.Sign(delta)) % order.Count + order.Count) % order.Count;
        SelectedTab = order[to];
    }

    /// <summary>
    /// Counts open tasks only; completed ones are excluded when RefreshTabs computes it.
    /// </summary>
    public int OpenTaskCount => _openTaskCount;
    public int NoteCount => Notes.Count;
    /// <summary>
    /// With 3 open tasks this reads "Tasks (3)", and the accessible name below reads "Tasks, 3".
    /// </summary>
    public string TasksTabLabel => $"{TasksSegment} ({_openTaskCount})";
    public string NotesTabLabel => $"{NotesSegment} ({Notes.Count})";
    public string ActivityTabLabel => ActivitySegment;
    public string TasksTabAccessibleName => $"{TasksSegment}, {_openTaskCount}";
    public string NotesTabAccessibleName => $"{NotesSegment}, {Notes.Count}";
    public string ActivityTabAccessibleName => ActivitySegment;

    /// <summary>The tabs shown, Activity included only on the shared path.</summary>
    public IReadOnlyList<ProjectTabItem> Tabs
    {
        get
        {
            // Rebuilt on every read so the labels carry the current counts; RaiseTabChanged
            // notifies Tabs so bindings read it again.
            var tabs = new List<ProjectTabItem>
            {
                new(ProjectPageTab.Tasks, TasksTabLabel, TasksTabAccessibleName),
                new(ProjectPageTab.Notes, NotesTabLabel, NotesTabAccessibleName),
            };
            if (ShowsActivityTab) tabs.Add(new(ProjectPageTab.Activity, ActivityTabLabel, ActivityTabAccessibleName));
            return tabs;
        }
    }

    /// <summary>Activity applies to a shared project only.</summary>
    public bool ShowsActivityTab => IsSharedProject;

    /// <summary>The rail icon's menu lists Activity only where the tab itself is offered.</summary>
    public bool ShowsActivityMenuItem => ShowsActivityTab;

    /// <summary>This page's Activity, for the shared project it shows. Null off the shared
    /// path, and wherever the factory gives none.</summary>
    public ActivityFeedViewModel? ActivityFeed => _activityFeed;

    /// <summary>
    /// Stores the factory and syncs at once, so a shared project gets its feed immediately; later
    /// refreshes reuse the factory to rebuild or drop the feed. The factory receives the shared
    /// tree id, not the project id.
    /// </summary>
    public void AttachActivityFeed(Func<string, ActivityFeedViewModel?> factory)
    {
        _activityFactory = factory;
        SyncActivityFeed();
    }

    /// <summary>Wire the per-project tab memory. Without it the page remembers nothing.</summary>
    public void RememberTabsIn(ProjectTabMemory memory)
    {
        _tabMemory = memory;
        // Applies the remembered tab directly to the field, through Allowed, so it neither writes
        // memory back nor exits selection as the SelectedTab setter would.
        _tab = InitialTab();
        RaiseTabChanged();
    }

    /// <summary>
    /// With no memory, or nothing remembered for this project, the page opens on Tasks.
    /// </summary>
    private ProjectPageTab InitialTab() => Allowed(_tabMemory?.For(_project.Id) ?? ProjectPageTab.Tasks);

    /// <summary>Activity belongs to a shared project, so anywhere else it snaps back to Tasks.</summary>
    private ProjectPageTab Allowed(ProjectPageTab tab) =>
        tab == ProjectPageTab.Activity && !ShowsActivityTab ? ProjectPageTab.Tasks : tab;

    private void RefreshTabs(IReadOnlyList<TLTask> allProjectTasks)
    {
        // Kept in a field because the count labels and accessible names read it between refreshes.
        _openTaskCount = allProjectTasks.Count(t => !t.IsCompleted);

        // If the project has stopped being shared, the feed is dropped here and an open Activity
        // tab falls back to Tasks just below.
        SyncActivityFeed();
        if (Allowed(_tab) != _tab)
        {
            // Unlike the SelectedTab setter, this fallback does not write the tab memory, so the
            // remembered choice for this project is left as it was.
            _tab = ProjectPageTab.Tasks;
            Selection.Exit();
        }

        OnPropertyChanged(nameof(OpenTaskCount));
        OnPropertyChanged(nameof(NoteCount));
        OnPropertyChanged(nameof(TasksTabLabel));
        OnPropertyChanged(nameof(NotesTabLabel));
        OnPropertyChanged(nameof(TasksTabAccessibleName));
        OnPropertyChanged(nameof(NotesTabAccessibleName));
        // Also re-raises Tabs and ShowsTabBar, so new counts and a change in sharing reach the tab
        // bar.
        RaiseTabChanged();
    }

    /// <summary>Keep the Activity feed while its tree is unchanged, rebuild it when the tree
    /// changes and drop it when the project stops being shared. Nothing is built before a
    /// factory is attached.</summary>
    private void SyncActivityFeed()
    {
        // The tree id is resolved from the data service's mapping first, then the project's
        // SharedProjectId, then the project's own id; SaveColumnsAsync resolves it the same way.
        // It is null when the project is not shared.
        var treeId = IsSharedProject
            ? (_data.SharedProjectIdForProject(_project.Id) ?? _project.SharedProjectId ?? _project.Id)
            : null;
        var same = string.Equals(treeId, _activityTreeId, StringComparison.Ordinal);
        // Nothing to do when the tree is unchanged and a feed exists exactly when the project is
        // shared.
        if (same && (_activityFeed != null) == (treeId != null)) return;
        // Shared, but no factory attached and nothing built yet: stay empty until
        // AttachActivityFeed runs.
        if (treeId != null && _activityFactory == null && _activityFeed == null) return;

        // The old feed is disposed before a replacement is built, so at most one feed is alive at
        // a time.
        _activityFeed?.Dispose();
        _activityFeed = treeId is { } tree ? _activityFactory?.Invoke(tree) : null;
        // When the factory returns null the tree id is cleared too, so the next sync sees a change
        // and asks the factory again.
        _activityTreeId = _activityFeed == null ? null : treeId;
        OnPropertyChanged(nameof(ActivityFeed));
    }

    /// <summary>
    /// Used only by Dispose, so it raises no property change.
    /// </summary>
    private void DisposeActivityFeed()
    {
        _activityFeed?.Dispose();
        _activityFeed = null;
        _activityTreeId = null;
    }

    /// <summary>
    /// Every tab-derived property depends on _tab or on sharing, so all of them are raised together
    /// after any change to either.
    /// </summary>
    private void RaiseTabChanged()
    {
        OnPropertyChanged(nameof(SelectedTab));
        OnPropertyChanged(nameof(SelectedTabIndex));
        OnPropertyChanged(nameof(ShowTasks));
        OnPropertyChanged(nameof(ShowNotes));
        OnPropertyChanged(nameof(ShowActivity));
        OnPropertyChanged(nameof(ShowsTabBar));
        OnPropertyChanged(nameof(ShowsActivityTab));
        OnPropertyChanged(nameof(ShowsActivityMenuItem));
        OnPropertyChanged(nameof(Tabs));
    }
    private ProjectTabMemory? _tabMemory;
    private System.Func<string, ActivityFeedViewModel?>? _activityFactory;
    private ActivityFeedViewModel? _activityFeed;
    private string? _activityTreeId;
    private ProjectPageTab _tab;
    /// <summary>
    /// Throws on a null data service, task service or project. Note commands can execute only with
    /// a notes service and the matching permission, and creation also needs a non-blank draft
    /// title. The page subscribes to snapshots and refreshes once, so it is populated as soon as it
    /// is constructed.
    /// </summary>
    public ProjectDetailViewModel(PrivabexDataService data, TaskService tasks, Project project, NoteService? notes = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _tasks = tasks ?? throw new ArgumentNullException(nameof(tasks));
        _notes = notes;
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _kanbanMode = project.DefaultView == ProjectViewMode.Kanban;

        SetListModeCommand = new RelayCommand(() => KanbanMode = false);
        SetKanbanModeCommand = new RelayCommand(() => KanbanMode = true);
        CreateNoteCommand = new RelayCommand(CreateNoteAsync,
            () => _notes != null && CanAddNotes && !string.IsNullOrWhiteSpace(_newNoteTitle));
        DeleteNoteCommand = new RelayCommand(DeleteNoteAsync,
            () => _notes != null && CanEditNotes);

        // Must be balanced by Dispose, or the data service keeps calling Refresh on a page that is
        // gone.
        _data.SnapshotUpdated += OnSnapshotUpdated;
        Refresh();
    }

    public RelayCommand SetListModeCommand { get; }
    public RelayCommand SetKanbanModeCommand { get; }
    public RelayCommand CreateNoteCommand { get; }
    public RelayCommand DeleteNoteCommand { get; }

    public string ProjectName => _project.Name;

    public string ProjectId => _project.Id;

    /// <summary>
    /// Ids of tasks with changes not yet synced, replaced on every Refresh before the rows are
    /// built so each row's waiting flag matches the snapshot.
    /// </summary>
    private IReadOnlySet<string> _waitingToSync = new HashSet<string>(StringComparer.Ordinal);

    public string ProjectColorHex => ProjectAppearance.HexForColor(_project.Color);
    public string ProjectIconEmoji => ProjectAppearance.EmojiForIcon(_project.Icon);

    /// <summary>The acting member's rights over this project.</summary>
    public SharingPermissions Permissions => _data.PermissionsForProject(_project.Id);

    /// <summary>
    /// Viewing content gates the other add rights: CanAddTasks and CanAddNotes also require it,
    /// while the edit and drag rights are checked on their own.
    /// </summary>
    public bool ShowContent => SharedPermissionGate.Allows(SharedControl.ProjectContent, Permissions);
    public string? NoViewMessage =>
        ShowContent ? null : "You can't see this project's tasks and notes. Ask the owner for View access.";
    public bool CanAddTasks => ShowContent && SharedPermissionGate.Allows(SharedControl.AddTask, Permissions);

    public bool CanAddNotes => ShowContent && SharedPermissionGate.Allows(SharedControl.NewNote, Permissions);
    public bool CanEditNotes => SharedPermissionGate.Allows(SharedControl.NoteEditorFields, Permissions);
    public bool NotesReadOnly => !CanEditNotes;
    public string? NoteReadOnlyNotice => SharedPermissionGate.NoteEditorNotice(Permissions);
    public bool CanDragCards => SharedPermissionGate.Allows(SharedControl.KanbanDragWorking, Permissions);
    public bool CanDragToDone => SharedPermissionGate.Allows(SharedControl.KanbanDragDone, Permissions);

    /// <summary>
    /// These properties are computed from the data service on each read, so a refresh must raise
    /// every one and make both note commands re-check CanExecute.
    /// </summary>
    private void RaiseSharingChanged()
    {
        OnPropertyChanged(nameof(Permissions));
        OnPropertyChanged(nameof(ShowContent));
        OnPropertyChanged(nameof(NoViewMessage));
        OnPropertyChanged(nameof(CanAddTasks));
        OnPropertyChanged(nameof(CanAddNotes));
        OnPropertyChanged(nameof(CanEditNotes));
        OnPropertyChanged(nameof(NotesReadOnly));
        OnPropertyChanged(nameof(NoteReadOnlyNotice));
        OnPropertyChanged(nameof(CanDragCards));
        OnPropertyChanged(nameof(CanDragToDone));
        CreateNoteCommand.RaiseCanExecuteChanged();
        DeleteNoteCommand.RaiseCanExecuteChanged();
    }

    private string _newNoteTitle = "";
    public string NewNoteTitle
    {
        get => _newNoteTitle;
        set
        {
            // Only a real change re-checks the create command, whose CanExecute needs a
            // non-whitespace title.
            if (SetField(ref _newNoteTitle, value))
                CreateNoteCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Completes at once when there is no notes service.
    /// </summary>
    public Task SaveNoteAsync(TLNote note) => _notes?.UpdateAsync(note) ?? Task.CompletedTask;

    public bool KanbanMode
    {
        get => _kanbanMode;
        set
        {
            // Switching mode runs a full refresh, since board cards are built only in kanban mode
            // and the list rebuilds either way.
            if (SetField(ref _kanbanMode, value)) Refresh();
        }
    }

    /// <summary>
    /// Reuses the page for another project: the mode comes from its DefaultView, and sort, filter,
    /// expansion, selection, tab and quick-add draft are reset before a single full refresh. The
    /// mode field is set directly rather than through KanbanMode, so Refresh does not run twice.
    /// </summary>
    public void SetProject(Project project)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        OnPropertyChanged(nameof(ProjectName));
        OnPropertyChanged(nameof(ProjectId));
        OnPropertyChanged(nameof(ProjectColorHex));
        OnPropertyChanged(nameof(ProjectIconEmoji));
        _kanbanMode = project.DefaultView == ProjectViewMode.Kanban;
        OnPropertyChanged(nameof(KanbanMode));
        ResetPageState();
        Refresh();
    }

    /// <summary>
    /// The title is trimmed and a blank one creates nothing. The new note's SortOrder is the
    /// current note count, so with 3 notes it gets 3 and sorts after them. The draft is cleared
    /// only after creation finishes, and ConfigureAwait(true) resumes on the captured context for
    /// that property change.
    /// </summary>
    private async Task CreateNoteAsync()
    {
        if (_notes == null) return;
        var title = _newNoteTitle.Trim();
        if (title.Length == 0) return;

        await _notes.CreateAsync(new TLNote
        {
            Id = Guid.NewGuid().ToString(),
            Title = title,
            Body = "",
            ProjectId = _project.Id,
            SortOrder = Notes.Count,
        }).ConfigureAwait(true);
        NewNoteTitle = "";
    }

    /// <summary>
    /// The command parameter must be a note; anything else is ignored.
    /// </summary>
    private async Task DeleteNoteAsync(object? param)
    {
        if (_notes != null && param is TLNote note)
            await _notes.DeleteAsync(note.Id).ConfigureAwait(true);
    }

    /// <summary>
    /// Any move touching the done column, whether into it or a completed card leaving it, needs
    /// CanDragToDone; every other move needs CanDragCards. On a board with no "done" column, done
    /// is null and every move is treated as a working move.
    /// </summary>
    public Task MoveToColumnAsync(TLTask task, string columnKey)
    {
        var done = DoneKey(BoardColumns(_project.KanbanColumns));
        var isDone = done != null && task.IsCompleted;
        var toDone = done != null && columnKey == done;
        if (toDone || isDone)
        {
            if (!CanDragToDone) return Task.CompletedTask;
        }
        else if (!CanDragCards)
        {
            return Task.CompletedTask;
        }

        // Dropping into done completes the task without changing its KanbanColumn; a task that is
        // already complete is left alone.
        if (toDone)
            return isDone ? Task.CompletedTask : _tasks.SetCompletedAsync(task, true);
        // A completed card dragged out by someone who may only use the done column is reopened but
        // not refiled.
        if (isDone && !CanDragCards)
            return _tasks.SetCompletedAsync(task, false);

        // Otherwise it is reopened and then refiled. The continuation runs on the default
        // scheduler and clears the local completion fields first, so the task handed to
        // UpdateAsync is already marked open.
        if (isDone)
            return _tasks.SetCompletedAsync(task, false).ContinueWith(_ =>
            {
                task.IsCompleted = false;
                task.CompletedAt = null;
                task.CompletedBy = null;
                task.CompletedByName = null;
                return PersistColumn(task, columnKey);
            }, TaskScheduler.Default).Unwrap();

        return PersistColumn(task, columnKey);
    }

    private Task PersistColumn(TLTask task, string columnKey)
    {
        // Writes the column onto the passed task object itself before saving it.
        task.KanbanColumn = columnKey;
        return _tasks.UpdateAsync(task);
    }

    public void Refresh()
    {
        // Materialised once and shared by the list rows, the tab counts and the board, so all
        // three describe the same snapshot.
        var all = _data.TasksForProject(_project.Id).ToList();
        _waitingToSync = _data.WaitingToSyncTaskIds;
        // Rebuilds the list first because it swaps _project for the live copy that the later steps
        // read for sharing, colors and board columns.
        RefreshListRows(all);

        Notes.Clear();
        foreach (var note in _data.NotesForProject(_project.Id)) Notes.Add(note);

        RaiseSharingChanged();

        OnPropertyChanged(nameof(ProjectColorHex));
        OnPropertyChanged(nameof(ProjectIconEmoji));
        RefreshTabs(all);
        RefreshBoard(all);
    }

    private const string DefaultColumn = "todo";
    private const string DoneColumn = "done";

    public static IReadOnlyList<string> BoardColumns(IReadOnlyList<string>? columns)
    {
        var kept = (columns ?? []).Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.Ordinal).ToList();
        return kept.Count > 0 ? kept : [DefaultColumn, "inProgress", DoneColumn];
    }

    /// <summary>Column whose cards count as completed, or null when the board has none.</summary>
    public static string? DoneKey(IReadOnlyList<string> columns) =>
        BoardColumns(columns).Contains(DoneColumn) ? DoneColumn : null;

    /// <summary>The first column that is not the done column.</summary>
    public static string FirstWorkingColumn(IReadOnlyList<string> columns)
    {
        // Falls back to the first column only when every column is "done", which after
        // de-duplication means the board is just ["done"].
        var all = BoardColumns(columns);
        return all.FirstOrDefault(c => c != DoneColumn) ?? all[0];
    }

    /// <summary>An open card's column; a deleted or unknown column falls back.</summary>
    public static string WorkingColumnFor(TLTask t, IReadOnlyList<string> columns)
    {
        var all = BoardColumns(columns);
        var key = t.KanbanColumn;
        return !string.IsNullOrEmpty(key) && key != DoneColumn && all.Contains(key)
            ? key!
            : FirstWorkingColumn(all);
    }

    /// <summary>Every card's column, done column included, whether or not it is filed
    /// there.</summary>
    public static string ColumnForCard(TLTask t, IReadOnlyList<string> columns)
    {
        // A completed card goes to the done column if the board has one, otherwise to its working
        // column; an open card never lands in done.
        var all = BoardColumns(columns);
        return t.IsCompleted ? DoneKey(all) ?? WorkingColumnFor(t, all) : WorkingColumnFor(t, all);
    }

    private static string TitleForColumn(string key) => KanbanColumns.DisplayTitle(key);

    /// <summary>
    /// The refresh is posted through UiDispatcher rather than run inside the event handler.
    /// </summary>
    private void OnSnapshotUpdated() => UiDispatcher.Post(() => Refresh());

    public void Dispose()
    {
        // Unhooks the snapshot handler, the row controller's expansion handler and the Activity
        // feed; Selection.Changed is not touched here.
        _data.SnapshotUpdated -= OnSnapshotUpdated;
        DetachViews();
        DisposeActivityFeed();
    }

    private int _openTaskCount;

    // ----- the task list over this project -----

    private Services.TaskRowController? _rows;
    /// <summary>
    /// Needed by SaveColumnsAsync; until AttachViews supplies it, every column save returns false.
    /// </summary>
    private ProjectService? _projectService;
    /// <summary>
    /// Called with the trimmed text, this project's id, a column key or null, and a flag that is
    /// true from the list's quick add and false from a board column.
    /// </summary>
    private Func<string, string, string?, bool, Task<bool>>? _quickAdd;

    /// <summary>Wire the task rows up; any earlier wiring is dropped first.</summary>
    public void AttachViews(TaskRowController rows, ProjectService projects,
        Func<string, string, string?, bool, Task<bool>> quickAdd)
    {
        // Detaching first means a repeated attach leaves no handler on the previous row
        // controller.
        DetachViews();
        _rows = rows;
        _projectService = projects;
        _quickAdd = quickAdd;
        if (_rows != null) _rows.ExpandedChanged += OnRowsExpandedChanged;
        // The flag keeps Selection.Changed subscribed once across repeated attaches, so selection
        // updates are never doubled.
        if (!_selectionWired)
        {
            Selection.Changed += OnSelectionChanged;
            _selectionWired = true;
        }
        OnPropertyChanged(nameof(Rows));
        OnPropertyChanged(nameof(CanAdd));
        // Rows built before attaching had no rights, expansion or added-by data; this refresh
        // rebuilds them with the controller.
        Refresh();
    }

    /// <summary>Drop the handler <see cref="AttachViews"/> installed on the row controller.</summary>
    private void DetachViews()
    {
        if (_rows != null) _rows.ExpandedChanged -= OnRowsExpandedChanged;
    }

    /// <summary>
    /// Expanding or collapsing a row rebuilds every row so each one reads its expansion state from
    /// the controller again.
    /// </summary>
    private void OnRowsExpandedChanged() => UiDispatcher.Post(() => Refresh());

    /// <summary>A fresh page starts unsorted, unfiltered, and picking nothing.</summary>
    private void ResetPageState()
    {
        _sort = ProjectSort.Manual;
        _priorityFilter = null;
        _completedExpanded = false;
        _doneShowAll = false;
        // Reads the tab memory under the current project id, so it must run after SetProject has
        // replaced _project.
        _tab = InitialTab();
        _quickAddText = "";
        Selection.Exit();
        OnPropertyChanged(nameof(Sort));
        OnPropertyChanged(nameof(PriorityFilter));
        OnPropertyChanged(nameof(IsFilterActive));
        RaiseTabChanged();
        OnPropertyChanged(nameof(QuickAddText));
    }

    /// <summary>The row controller backing the task rows.</summary>
    public TaskRowController? Rows => _rows;
    TaskSelection ITaskRowHost.Selection => Selection;

    /// <summary>
    /// The active tasks exactly as last shown after sort and filter; keyboard moves and drag drops
    /// plan their reorder against this list, so the plan matches what is on screen.
    /// </summary>
    private readonly List<TLTask> _activeShown = [];

    /// <summary>The task-row ids in display order, header rows left out.</summary>
    public IReadOnlyList<string> DisplayOrder =>
        [.. Tasks.Where(t => !t.IsHeaderOnly).Select(t => t.Id)];

    /// <summary>Drag handles only in the unsorted, unfiltered list while nothing is being
    /// selected, and only for those who may edit.</summary>
    public bool CanReorder =>
        !_kanbanMode && _sort == ProjectSort.Manual && _priorityFilter == null && !Selection.IsSelecting &&
        ProjectPermissions.CanEdit;

    /// <summary>One step of the keyboard arrangement (&#8593;/&#8595;), fire-and-forget.</summary>
    public void MoveStep(TLTask task, int delta)
    {
        // The returned task is discarded; callers that need to await the write use MoveStepAsync.
        MoveStepAsync(task, delta);
    }

    /// <summary>One drag commit, fire-and-forget; see <see cref="DropAtAsync"/>.</summary>
    public void DropAt(string movedId, int targetIndex) => _ = DropAtAsync(movedId, targetIndex);

    /// <summary>One step of the keyboard arrangement (&#8593;/&#8595;); a no-op where the
    /// list can't be reordered or the task is completed.</summary>
    public Task MoveStepAsync(TLTask task, int delta)
    {
        if (!CanReorder || task.IsCompleted) return Task.CompletedTask;
        // The plan comes from ManualOrder over the shown active rows; an empty plan means nothing
        // would change and nothing is written.
        var plan = ManualOrder.PlanStep(ActiveOrder(), task.Id, delta);
        return plan.IsEmpty ? Task.CompletedTask : _tasks.ApplyReorderAsync(plan, surface: "project_list");
    }

    /// <summary>Drag commit: place the dragged row among the active tasks at
    /// <paramref name="targetIndex"/>. No-ops where the list can't be reordered or the id
    /// is unknown.</summary>
    public Task DropAtAsync(string movedId, int targetIndex)
    {
        if (!CanReorder) return Task.CompletedTask;
        var order = ActiveOrder();
        // A dragged id that is not among the shown active rows, such as a completed task, is
        // ignored.
        if (!order.Any(r => string.Equals(r.Id, movedId, StringComparison.Ordinal))) return Task.CompletedTask;
        var plan = ManualOrder.PlanDrop(order, movedId,
            Math.Clamp(targetIndex, 0, order.Count));
        return plan.IsEmpty ? Task.CompletedTask : _tasks.ApplyReorderAsync(plan, surface: "project_list");
    }

    private List<OrderedRow> ActiveOrder() =>
        [.. _activeShown.Select(t => new OrderedRow(t.Id, t.SortOrder))];

    public ProjectSort Sort
    {
        get => _sort;
        set
        {
            // A sort other than Manual disables reordering, so CanReorder and IsFilterActive are
            // raised along with the rebuild.
            if (!SetField(ref _sort, value)) return;
            OnPropertyChanged(nameof(IsFilterActive));
            OnPropertyChanged(nameof(CanReorder));
            Refresh();
        }
    }

    public TaskPriority? PriorityFilter
    {
        get => _priorityFilter;
        set
        {
            // Any priority filter disables reordering, just as a non-manual sort does.
            if (!SetField(ref _priorityFilter, value)) return;
            OnPropertyChanged(nameof(IsFilterActive));
            OnPropertyChanged(nameof(CanReorder));
            Refresh();
        }
    }

    /// <summary>Whether a sort or a priority filter is set (what <see cref="ClearFilter"/> clears).</summary>
    public bool IsFilterActive => _sort != ProjectSort.Manual || _priorityFilter != null;

    /// <summary>Clear the sort and the priority filter.</summary>
    public void ClearFilter()
    {
        // The fields are set directly rather than through the setters, so the list is rebuilt once
        // instead of twice.
        _sort = ProjectSort.Manual;
        _priorityFilter = null;
        OnPropertyChanged(nameof(Sort));
        OnPropertyChanged(nameof(PriorityFilter));
        OnPropertyChanged(nameof(IsFilterActive));
        OnPropertyChanged(nameof(CanReorder));
        Refresh();
    }

    private ProjectSort _sort;
    private TaskPriority? _priorityFilter;

    private bool _completedExpanded;
    private bool _doneShowAll;
    private bool _selectionWired;

    /// <summary>This project's own row rights; all rights before the rows are wired.</summary>
    public RowPermissions ProjectPermissions => _rows?.PermissionsForProject(_project.Id) ?? RowPermissions.All;

    public bool CanAdd => CanAddTasks;

    /// <summary>The personal inbox or the shared inbox.</summary>
    public bool IsInboxPage => _project.IsPersonalInbox || _project.IsSharedInbox;

    /// <summary>Inbox rows have no project to edit.</summary>
    public bool ShowsProjectSettings => !IsInboxPage;

    /// <summary>A project that is shared itself or is backed by a shared project.</summary>
    public bool IsSharedProject => _project.IsShared || _data.SharedProjectIdForProject(_project.Id) != null;

    /// <summary>Columns of a shared project can be changed only by its owner, and only where
    /// shared settings are supported.</summary>
    public bool ColumnsLocked =>
        IsSharedProject && (!_data.SupportsSharedSettings || !_data.CallerOwns(_project));

    /// <summary>Hidden, not disabled, where <see cref="ColumnsLocked"/> holds.</summary>
    public bool ShowsAddColumn => !ColumnsLocked;

    /// <summary>false at the column cap, so the add control reads as unavailable rather than
    /// failing on tap.</summary>
    public bool CanAddColumn => ShowsAddColumn && ProjectLimits.CanAddColumn(_boardKeys.Count);

    /// <summary>Why the add control is unavailable at the column cap.</summary>
    public string? AddColumnLimitNotice => ShowsAddColumn && !ProjectLimits.CanAddColumn(_boardKeys.Count)
        ? "You can have up to 50 columns."
        : null;

    private string _quickAddText = "";
    public string QuickAddText
    {
        get => _quickAddText;
        // A null from the binding is stored as an empty draft.
        set => SetField(ref _quickAddText, value ?? "");
    }

    /// <summary>Add the current draft as a task in this project. Returns false on
    /// empty/whitespace input, so the row keeps the text; only a submitted task clears it.</summary>
    public async Task<bool> QuickAddAsync()
    {
        var text = _quickAddText.Trim();
        // A list quick add passes no column, so the task is filed wherever the quick-add callback
        // decides.
        if (text.Length == 0 || _quickAdd == null || !CanAdd) return false;
        var added = await _quickAdd(text, _project.Id, null, true).ConfigureAwait(true);
        // The draft is cleared only when the callback reports the task was added, so a failed add
        // keeps the text in the row.
        if (added) QuickAddText = "";
        return added;
    }

    /// <summary>
    /// Counts header rows too: a project whose tasks are all completed shows the collapsed
    /// Completed header and is therefore not empty.
    /// </summary>
    public bool IsEmpty => Tasks.Count == 0;
    public string EmptyTitle => "No tasks yet";
    public string EmptyDetail => "Add a task below to get started.";

    // ----- selection -----

    public bool IsSelecting => Selection.IsSelecting;
    public bool HasSelection => Selection.Count > 0;
    public string SelectionCountLabel => BulkCopy.SelectedCount(Selection.Count);
    public string SelectAllLabel => Selection.SelectAllLabel(DisplayOrder);

    /// <summary>
    /// Returned in display order, not in the order the tasks were picked; header rows never match.
    /// </summary>
    public IReadOnlyList<TLTask> SelectedTasks
    {
        get
        {
            var chosen = new HashSet<string>(Selection.Selected, StringComparer.Ordinal);
            return [.. Tasks.Where(t => !t.IsHeaderOnly && chosen.Contains(t.Id)).Select(t => t.Model)];
        }
    }

    /// <summary>Whether any selected task is still open.</summary>
    public bool CanBulkComplete => TaskRowController.AnyOpen(SelectedTasks);

    public Task BulkCompleteAsync()
    {
        // Selection is exited as soon as the work starts, not when it finishes; the caller awaits
        // the returned task for completion. Without a row controller the selection is still
        // exited.
        var work = _rows != null && SelectedTasks is { Count: > 0 } first
            ? _rows.BulkCompleteAsync(first, "project") : Task.CompletedTask;
        Selection.Exit();
        return work;
    }

    /// <summary>Removes the selected tasks through the row controller, then leaves selection.</summary>
    public Task BulkDeleteAsync()
    {
        var work = _rows != null && SelectedTasks is { Count: > 0 } first
            ? _rows.BulkDeleteAsync(first, "project") : Task.CompletedTask;
        Selection.Exit();
        return work;
    }

    public Task BulkMoveAsync(string? projectId)
    {
        // A null project id is the Inbox entry offered first by BulkMoveTargets.
        var work = _rows != null && SelectedTasks is { Count: > 0 } first
            ? _rows.BulkMoveAsync(first, projectId, "project") : Task.CompletedTask;
        Selection.Exit();
        return work;
    }

    /// <summary>Inbox first, then the owner's projects.</summary>
    public IReadOnlyList<MoveTarget> BulkMoveTargets =>
        [new(null, "Inbox"), .. _rows?.MoveTargets() ?? []];

    /// <summary>
    /// Updates the existing rows in place instead of rebuilding them, so a selection change leaves
    /// expansion and order alone; header rows never enter selection mode.
    /// </summary>
    private void OnSelectionChanged() => UiDispatcher.Post(() =>
    {
        foreach (var task in Tasks)
        {
            task.IsSelecting = Selection.IsSelecting && !task.IsHeaderOnly;
            task.IsSelected = Selection.Contains(task.Id);
        }
        OnPropertyChanged(nameof(IsSelecting));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionCountLabel));
        OnPropertyChanged(nameof(SelectAllLabel));
        OnPropertyChanged(nameof(CanBulkComplete));
        OnPropertyChanged(nameof(CanReorder));
    });

    /// <summary>The editor for a new note in this project.</summary>
    public NoteEditorModel? NewNoteEditor() =>
        _notes == null ? null : new NoteEditorModel(_data, _notes, null, _project.Id);

    /// <summary>A NoteCard's Open: the editor seeded with the note.</summary>
    public NoteEditorModel? NoteEditor(TLNote note) =>
        _notes == null ? null : new NoteEditorModel(_data, _notes, note, null);

    public string? NoteAddedBy(TLNote note) => AddedBy.RowLine(_data, note);

    /// <summary>
    /// Falls back to the held project when the snapshot has no project with this id.
    /// </summary>
    private Project LiveProject() => _data.Projects.FirstOrDefault(p => p.Id == _project.Id) ?? _project;

    /// <summary>The list: the active tasks, then a Completed group that is collapsed to its
    /// header until expanded.</summary>
    private void RefreshListRows(IReadOnlyList<TLTask> all)
    {
        // Runs before anything else reads _project, so renames, column changes and sharing flags
        // from the snapshot apply to this whole refresh.
        _project = LiveProject();
        var active = TaskViews.ProjectTasks(all, _sort, _priorityFilter);
        var completed = TaskViews.ProjectCompleted(all);
        _activeShown.Clear();
        _activeShown.AddRange(active);

        Tasks.Clear();
        foreach (var t in active) Tasks.Add(Row(t));
        // Collapsed, the group is a single header row whose toggle expands it; expanded, the
        // header label rides on the first completed row instead.
        if (completed.Count > 0)
        {
            var header = TaskViews.CompletedHeader(completed.Count);
            if (!_completedExpanded)
            {
                Tasks.Add(TaskItemViewModel.HeaderRow(header, TaskSectionKind.Completed,
                    null, () => ToggleCompleted()));
            }
            else
            {
                var first = true;
                foreach (var t in completed)
                {
                    var item = Row(t);
                    if (first)
                    {
                        item.GroupLabel = header;
                        item.IsGroupStart = true;
                        item.GroupKind = TaskSectionKind.Completed;
                        item.GroupToggle = () => ToggleCompleted();
                        first = false;
                    }
                    Tasks.Add(item);
                }
            }
        }
        // Drops selected ids that are no longer displayed, such as completed tasks hidden when
        // their group collapses.
        Selection.Prune(DisplayOrder);
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ProjectName));
        OnPropertyChanged(nameof(CanAdd));
        OnPropertyChanged(nameof(CanReorder));
        OnPropertyChanged(nameof(SelectAllLabel));
    }

    private void ToggleCompleted()
    {
        _completedExpanded = !_completedExpanded;
        Refresh();
    }

    /// <summary>
    /// Completing from a row is fire-and-forget; the next snapshot refresh shows the result.
    /// </summary>
    private TaskItemViewModel Row(TLTask t)
    {
        var item = new TaskItemViewModel(t,
            onToggleComplete: v => _ = _tasks.ToggleCompleteAsync(v.Model));
        // The page is the project, so no row shows a project badge.
        var name = IsInboxPage ? "Inbox" : string.IsNullOrEmpty(_project.Name) ? "Project" : _project.Name;
        item.ProjectName = name;
        item.ProjectLabel = name;
        item.ProjectColorHex = ProjectColorHex;
        item.ShowProject = false;
        item.Permissions = Permissions;
        item.IsWaitingToSync = _waitingToSync.Contains(t.Id);
        // Without a row controller the rows keep their default rights, stay collapsed and carry no
        // added-by label.
        if (_rows is { } rows)
        {
            item.RowRights = rows.PermissionsFor(t);
            item.IsExpanded = rows.IsExpanded(t.Id);
            item.AddedByLabel = rows.AddedByFor(t);
        }
        item.IsSelecting = Selection.IsSelecting;
        item.IsSelected = Selection.Contains(t.Id);
        return item;
    }

    // ------------------------------------------------------- kanban board

    public string? BoardNotice
    {
        get => _boardNotice;
        private set => SetField(ref _boardNotice, value);
    }

    /// <summary>The board's columns as move targets.</summary>
    public IReadOnlyList<ColumnTarget> ColumnTargets =>
        [.. _boardKeys.Select(k => new ColumnTarget(k, KanbanColumns.HeaderTitle(k)))];

    public string ColumnOf(TLTask task) =>
        ColumnForCard(task, _boardKeys.Count > 0 ? _boardKeys : BoardColumns(_project.KanbanColumns));

    private string? _boardNotice;
    private IReadOnlyList<string> _boardKeys = [];

    /// <summary>Rebuild the board's columns and cards; in list mode only the column keys are
    /// kept.</summary>
    private void RefreshBoard(IReadOnlyList<TLTask> all)
    {
        // The column keys are stored even in list mode, so ColumnOf, the column-name checks and
        // DropCardAsync keep working.
        Columns.Clear();
        var columns = BoardColumns(_project.KanbanColumns);
        _boardKeys = columns;
        if (!_kanbanMode)
        {
            BoardNotice = null;
            return;
        }

        var done = DoneKey(columns);
        var locked = ColumnsLocked;
        // Owners see why their shared columns are fixed; other members see that only the owner may
        // change them.
        var lockedReason = !locked ? null
            : _data.CallerOwns(_project)
                ? "Columns of a shared project can't be renamed or removed: the change would not reach the other members."
                : "Only the owner can change the name, icon, color, view and columns of a shared project.";
        var canAdd = CanAdd;

        // A snapshot of each task's id, column and completion, reused by the delete plan for every
        // column.
        var taskData = all.Select(t => (t.Id, t.KanbanColumn, t.IsCompleted)).ToList();
        foreach (var key in columns)
        {
            var vm = new KanbanColumnViewModel(key, KanbanColumns.DisplayTitle(key));
            // Cards are placed by ColumnForCard, so every completed card lands in done and an open
            // card with a missing or unknown column lands in the first working column.
            var cards = all.Where(t => ColumnForCard(t, columns) == key);
            // The done column lists the most recently completed cards first; cards with no
            // completion date use MinValue and so sort last, and ties go by id. Other columns use
            // the manual order.
            var ordered = key == done
                ? cards.OrderByDescending(t => t.CompletedAt ?? DateTimeOffset.MinValue).ThenBy(t => t.Id, StringComparer.Ordinal).ToList()
                : TaskViews.ManualOrdered(cards).ToList();
            vm.Count = ordered.Count;
            // While collapsed, the done column shows only the first DoneCollapsedCount cards, but
            // its Count still reports them all.
            var shown = key == done && !_doneShowAll ? ordered.Take(KanbanColumns.DoneCollapsedCount) : ordered;
            foreach (var t in shown) vm.Cards.Add(Card(t));
            // The show-all toggle appears only when the done column holds more cards than the
            // collapsed limit.
            vm.HasDoneToggle = key == done && ordered.Count > KanbanColumns.DoneCollapsedCount;
            vm.DoneToggleLabel = _doneShowAll ? "Show less" : KanbanColumns.ShowAll(ordered.Count);
            // The delete plan decides per column whether deletion is hidden, allowed or blocked by
            // open cards.
            var plan = KanbanColumns.PlanDelete(columns, key, taskData);
            vm.CanRename = key != done && !locked;
            // The done column can never be renamed or deleted from the board.
            vm.IsDeleteVisible = key != done && !plan.Hidden && !locked;
            vm.CanDelete = plan.Allowed && !locked;
            // When open cards block deletion, the label asks for them to be moved first instead of
            // offering delete.
            vm.DeleteLabel = !plan.Allowed && plan.OpenCards > 0
                ? KanbanColumns.MoveTasksFirst(plan.OpenCards) : "Delete Column";
            vm.CanMoveLeft = !locked && KanbanColumns.CanMove(columns, key, -1);
            vm.CanMoveRight = !locked && KanbanColumns.CanMove(columns, key, 1);
            vm.LockedReason = lockedReason;
            // Tasks cannot be added straight into the done column.
            vm.ShowsAddTask = key != done && canAdd;
            Columns.Add(vm);
        }

        BoardNotice = null;
        OnPropertyChanged(nameof(ShowsAddColumn));
        OnPropertyChanged(nameof(CanAddColumn));
        OnPropertyChanged(nameof(AddColumnLimitNotice));
    }

    private TaskItemViewModel Card(TLTask t)
    {
        // Cards reuse the row setup but are always shown collapsed, whatever the controller
        // remembers.
        var vm = Row(t);
        vm.IsExpanded = false;
        return vm;
    }

    public void ToggleDoneShowAll()
    {
        _doneShowAll = !_doneShowAll;
        Refresh();
    }

    /// <summary>The inline hint for a column name. A rename to a name that keeps the column's
    /// own key is always accepted.</summary>
    public string? ColumnNameError(string name, string? renamingKey = null)
    {
        // A rename that keeps the column's own key is treated as no change, so the same name never
        // shows a duplicate-name error against itself.
        if (renamingKey != null && IsUnchangedRename(renamingKey, name)) return null;
        return KanbanColumns.Message(KanbanColumns.ValidateName(name, _boardKeys, renamingKey));
    }

    /// <summary>Whether a column name may be saved now; answers alike with
    /// <see cref="ColumnNameError"/>.</summary>
    public bool IsColumnNameAccepted(string name, string? renamingKey = null)
    {
        if (renamingKey != null && IsUnchangedRename(renamingKey, name)) return true;
        return KanbanColumns.ValidateName(name, _boardKeys, renamingKey) == KanbanColumns.NameCheck.Ok;
    }

    /// <summary>
    /// A rename counts as unchanged when the new name maps to the column's key, or to the same key
    /// as the column's current display title maps to.
    /// </summary>
    private static bool IsUnchangedRename(string key, string name) =>
        string.Equals(KanbanColumns.KeyForNewColumn(name), key, StringComparison.Ordinal)
        || string.Equals(KanbanColumns.KeyForNewColumn(name), KanbanColumns.KeyForNewColumn(KanbanColumns.DisplayTitle(key)), StringComparison.Ordinal);

    /// <summary>
    /// Returns null on success and also when columns are locked, and a message otherwise, which is
    /// empty when Message gives none. The new key is appended to the project's stored column list
    /// rather than to the normalised board keys.
    /// </summary>
    public async Task<string?> AddColumnAsync(string name)
    {
        if (ColumnsLocked) return null;
        if (!ProjectLimits.CanAddColumn(_boardKeys.Count))
            return "You can have up to 50 columns.";
        var check = KanbanColumns.ValidateName(name, _boardKeys);
        if (check != KanbanColumns.NameCheck.Ok) return KanbanColumns.Message(check) ?? "";
        var updated = KanbanColumns.WithNewColumn(_project.KanbanColumns, KanbanColumns.KeyForNewColumn(name));
        await SaveColumnsAsync(updated, "add").ConfigureAwait(true);
        return null;
    }

    public async Task<string?> RenameColumnAsync(string key, string name)
    {
        // The done column, unknown keys and locked boards are ignored silently.
        if (ColumnsLocked || key == DoneColumn || !_boardKeys.Contains(key)) return null;
        if (IsUnchangedRename(key, name)) return null;

        var check = KanbanColumns.ValidateName(name, _boardKeys, key);
        if (check != KanbanColumns.NameCheck.Ok) return KanbanColumns.Message(check) ?? "";
        var newKey = KanbanColumns.KeyForNewColumn(name);
        var all = _data.TasksForProject(_project.Id).ToList();
        // The plan gives the new column list and the ids of tasks filed under the old key that
        // need moving to the new one.
        var (updated, refile) = KanbanColumns.RenamePlan(_boardKeys, key, newKey,
            all.Select(t => (t.Id, t.KanbanColumn)));
        // Tasks are refiled only after the columns are saved; a failed save refiles nothing. The
        // refile uses the task snapshot taken before the save.
        if (!await SaveColumnsAsync(updated, "rename").ConfigureAwait(true)) return null;
        foreach (var id in refile)
            if (all.FirstOrDefault(t => t.Id == id) is { } task)
                await _tasks.SetKanbanColumnAsync(task, newKey).ConfigureAwait(true);
        return null;
    }

    public async Task DeleteColumnAsync(string key)
    {
        if (ColumnsLocked) return;
        var all = _data.TasksForProject(_project.Id).ToList();
        var plan = KanbanColumns.PlanDelete(_boardKeys, key,
            all.Select(t => (t.Id, t.KanbanColumn, t.IsCompleted)));
        // A plan that is not allowed, for example one blocked by open cards, changes nothing.
        if (!plan.Allowed) return;
        if (!await SaveColumnsAsync([.. plan.Columns], "delete").ConfigureAwait(true)) return;
        foreach (var id in plan.TaskIdsToRefile)
            if (all.FirstOrDefault(t => t.Id == id) is { } task)
                await _tasks.SetKanbanColumnAsync(task, plan.RefileTo!).ConfigureAwait(true);
    }

    /// <summary>
    /// Moves that KanbanColumns.CanMove rejects, such as past either edge, and any move on a locked
    /// board are ignored.
    /// </summary>
    public Task MoveColumnAsync(string key, int delta)
    {
        if (ColumnsLocked || !KanbanColumns.CanMove(_boardKeys, key, delta)) return Task.CompletedTask;
        return SaveColumnsAsync(KanbanColumns.Moved(_boardKeys, key, delta), "reorder");
    }

    private async Task<bool> SaveColumnsAsync(List<string> columns, string action)
    {
        // Returns false when views are not attached, when columns are locked, or when a shared
        // save fails; exceptions from the unshared path reach the caller.
        if (_projectService == null || ColumnsLocked) return false;
        // A shared project is configured through the shared tree that holds it.
        if (IsSharedProject)
        {
            var treeId = _data.SharedProjectIdForProject(_project.Id) ?? _project.SharedProjectId ?? _project.Id;
            try
            {
                await _data.UpdateSharedSettingsAsync(treeId, new Dictionary<string, object?> { ["kanbanColumns"] = columns })
                    .ConfigureAwait(true);
            }
            catch (Sync.Sync.SyncException ex) when (ex.Status > 0)
            {
                BoardNotice = !string.IsNullOrWhiteSpace(ex.ServerError) ? ex.ServerError : "Couldn't save the columns. Please try again.";
                return false;
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException
                or TaskCanceledException or TimeoutException or System.IO.IOException or Sync.Sync.SyncException)
            {
                BoardNotice = "You're offline. This needs a connection. Nothing has changed.";
                return false;
            }
        }
        else
        {
            await _projectService.SetKanbanColumnsAsync(_project.Id, columns).ConfigureAwait(true);
        }
        // Telemetry and the refresh happen only after a successful save.
        ViewsTelemetry.Track("kanban_column_changed",
            new Dictionary<string, object?> { ["action"] = action });
        Refresh();
        return true;
    }

    public async Task<bool> AddTaskInColumnAsync(string column, string text)
    {
        // The literal done column never takes new tasks, and blank text adds nothing.
        if (string.IsNullOrWhiteSpace(text) || _quickAdd == null || !CanAdd || column == DoneColumn) return false;
        return await _quickAdd(text.Trim(), _project.Id, column, false).ConfigureAwait(true);
    }

    /// <summary>"Move to" collapses into dragging: over the done column is completing, over a
    /// working column an update.</summary>
    public Task MoveCardToColumnAsync(TLTask task, string column) =>
        DropCardAsync(task, column, int.MaxValue);

    /// <summary>Drop a card into a column at a position. Completing and reopening need the
    /// right to complete; moving and placing need the right to edit.</summary>
    public async Task DropCardAsync(TLTask task, string column, int targetIndex)
    {
        // Uses the keys from the last refresh, or the normalised stored columns before any
        // refresh; a drop on an unknown column is ignored.
        var keys = _boardKeys.Count > 0 ? _boardKeys : BoardColumns(_project.KanbanColumns);
        if (!keys.Contains(column)) return;

        // Works on the data service's current copy of the task, so completion and column reflect
        // the latest snapshot rather than the card's model.
        var live = _data.LocateTask(task.Id)?.Task ?? task;
        // Before AttachViews every right is granted.
        var permissions = _rows?.PermissionsFor(live) ?? RowPermissions.All;

        var doneKey = DoneKey(keys);
        var originKey = ColumnForCard(live, keys);
        // Dropping on done only completes the card; done cards are ordered by completion time, so
        // there is no position to place.
        if (column == doneKey)
        {
            if (live.IsCompleted || !permissions.CanComplete) return;
            await _tasks.SetCompletedAsync(live, true).ConfigureAwait(true);
            return;
        }
        // Reopening needs the complete right; refiling and placing the reopened card then need the
        // edit right, so without it the card is reopened but stays in its stored column.
        if (live.IsCompleted)
        {
            if (!permissions.CanComplete) return;
            await _tasks.SetCompletedAsync(live, false).ConfigureAwait(true);
            if (!permissions.CanEdit) return;
            if (!string.Equals(live.KanbanColumn, column, StringComparison.Ordinal))
                await _tasks.SetKanbanColumnAsync(live, column).ConfigureAwait(true);
            // A reopened card was not among the target's open cards, so the drop index needs no
            // shift.
            await PositionCardAsync(live.Id, column, targetIndex, keys, sameColumn: false).ConfigureAwait(true);
            return;
        }
        if (!permissions.CanEdit) return;
        // Taken from the column the card showed in before any refile.
        var sameColumn = originKey == column;
        if (!string.Equals(live.KanbanColumn, column, StringComparison.Ordinal))
            await _tasks.SetKanbanColumnAsync(live, column).ConfigureAwait(true);
        await PositionCardAsync(live.Id, column, targetIndex, keys, sameColumn).ConfigureAwait(true);
    }

    /// <summary>Place the card among the column's open cards at the drop gap.</summary>
    private Task PositionCardAsync(string taskId, string column, int targetIndex,
        IReadOnlyList<string> keys, bool sameColumn)
    {
        // The dragged task plus the open cards shown in the target column, in manual order, read
        // again from the data service after any column write.
        var ordered = TaskViews.ManualOrdered(_data.TasksForProject(_project.Id)
                .Where(t => t.Id == taskId || (!t.IsCompleted && ColumnForCard(t, keys) == column)))
            .ToList();
        var dragging = ordered.FirstOrDefault(t => t.Id == taskId);
        if (dragging == null) return Task.CompletedTask;
        if (sameColumn)
        {
            var from = ordered.IndexOf(dragging);
            // A same-column index was measured with the dragged card still in place. With open
            // cards A, B, C, D and B (index 1) dropped at gap 3, the target becomes 2, and
            // inserting among A, C, D at 2 gives A, C, B, D.
            if (from >= 0 && from < targetIndex) targetIndex--;
        }
        var rows = ordered.Where(t => t.Id != taskId).Select(t => new OrderedRow(t.Id, t.SortOrder)).ToList();
        var plan = ManualOrder.PlanInsert(rows, new OrderedRow(dragging.Id, dragging.SortOrder),
            Math.Clamp(targetIndex, 0, rows.Count));
        return plan.IsEmpty ? Task.CompletedTask
            : _tasks.ApplyReorderAsync(plan, surface: "kanban_column");
    }

    /// <summary>
    /// Every ProjectSort value, in the enum's declared order.
    /// </summary>
    public static readonly IReadOnlyList<ProjectSort> SortChoices = Enum.GetValues<ProjectSort>();

    /// <summary>
    /// The null value stands for "All", which clears the priority filter.
    /// </summary>
    public static readonly IReadOnlyList<(string Label, TaskPriority? Value)> PriorityChoices =
    [
        ("All", null),
        ("High", TaskPriority.High),
        ("Medium", TaskPriority.Medium),
        ("Low", TaskPriority.Low),
    ];
}
