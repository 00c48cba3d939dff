using System.Globalization;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.Sync.Models;
using Privabex.Sync.Parsing;
using Privabex.App.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.ViewModels;

/// <summary>The main window's view model: sidebar sections, task lists, search, and group filtering.</summary>
public sealed partial class MainWindowViewModel : ViewModelBase, ITaskRowHost
{
    /// <summary>The Today view's sort order; the change is saved at once.</summary>
    public TodaySort TodaySortMode
    {
        get => _settings.Views.TodaySort;
        set
        {
            if (_settings.Views.TodaySort == value) return;
            _settings.Views.TodaySort = value;
            SaveViews();
        }
    }

    /// <summary>The Today view's user priority filter, or <see langword="null"/> for all priorities; the change is saved at once.</summary>
    public TaskPriority? TodayPriorityFilter
    {
        get => _settings.Views.TodayPriority;
        set
        {
            if (_settings.Views.TodayPriority == value) return;
            _settings.Views.TodayPriority = value;
            SaveViews();
        }
    }

    /// <summary>The Today view's project filter: a project id, <see cref="Services.TodayFilter.InboxProjectSentinel"/>, or <see langword="null"/> for all projects.</summary>
    public string? TodayProjectFilter
    {
        get => _settings.Views.TodayProjectId;
        set
        {
            // Ordinal comparison makes null and "" differ, so switching between them still saves.
            if (string.Equals(_settings.Views.TodayProjectId, value, StringComparison.Ordinal)) return;
            _settings.Views.TodayProjectId = value;
            SaveViews();
        }
    }

    /// <summary>Whether any Today-view filter is active.</summary>
    public bool IsTodayFilterActive => _settings.Views.ToTodayFilter().IsActive;

    /// <summary>Resets the Today view's filters and saves the change.</summary>
    public void ClearTodayFilter()
    {
        var filter = _settings.Views.ToTodayFilter();
        filter.Clear();
        _settings.Views.Store(filter);
        SaveViews();
    }

    /// <summary>The All Tasks view's search text; the change is saved at once.</summary>
    public string AllTasksSearch
    {
        // A null stored search reads as "", so bindings never see null.
        get => _settings.Views.AllTasksSearch ?? "";
        set
        {
            // Getting a null stored search returns "", but setting "" over a stored null still
            // saves once, because Equals(null, "") is false.
            if (string.Equals(_settings.Views.AllTasksSearch, value, StringComparison.Ordinal)) return;
            _settings.Views.AllTasksSearch = value ?? "";
            SaveViews();
        }
    }

    /// <summary>The All Tasks view's sort order; the change is saved at once.</summary>
    public AllTasksSort AllTasksSortMode
    {
        get => _settings.Views.AllTasksSort;
        set
        {
            if (_settings.Views.AllTasksSort == value) return;
            _settings.Views.AllTasksSort = value;
            SaveViews();
        }
    }

    /// <summary>The All Tasks view's priority filter, or <see langword="null"/> for all priorities; the change is saved at once.</summary>
    public TaskPriority? AllTasksPriorityFilter
    {
        get => _settings.Views.AllTasksPriority;
        set
        {
            if (_settings.Views.AllTasksPriority == value) return;
            _settings.Views.AllTasksPriority = value;
            SaveViews();
        }
    }

    /// <summary>The All Tasks view's project filter: a project id, <see cref="Services.AllTasksFilter.InboxProjectSentinel"/>, or <see langword="null"/> for all projects.</summary>
    public string? AllTasksProjectFilter
    {
        get => _settings.Views.AllTasksProjectId;
        set
        {
            if (string.Equals(_settings.Views.AllTasksProjectId, value, StringComparison.Ordinal)) return;
            _settings.Views.AllTasksProjectId = value;
            SaveViews();
        }
    }

    /// <summary>The All Tasks view's completion-status filter; the change is saved at once.</summary>
    public AllTasksStatus AllTasksStatusFilter
    {
        get => _settings.Views.AllTasksStatus;
        set
        {
            if (_settings.Views.AllTasksStatus == value) return;
            _settings.Views.AllTasksStatus = value;
            SaveViews();
        }
    }

    /// <summary>The All Tasks view's group mode; the change is saved at once.</summary>
    public AllTasksGroup AllTasksGroupMode
    {
        get => _settings.Views.AllTasksGroup;
        set
        {
            if (_settings.Views.AllTasksGroup == value) return;
            _settings.Views.AllTasksGroup = value;
            SaveViews();
        }
    }

    /// <summary>Whether any All Tasks filter (search text or controls) is active.</summary>
    public bool IsAllTasksFilterActive => _settings.Views.ToAllTasksFilter().IsActive;

    /// <summary>Resets the All Tasks filters and search and saves the change.</summary>
    public void ClearAllTasksFilter()
    {
        var filter = _settings.Views.ToAllTasksFilter();
        filter.Clear();
        _settings.Views.Store(filter);
        SaveViews();
    }

    /// <summary>The Completed view's project filter: a project id, <see cref="HistoryGroups.InboxProjectSentinel"/>, or <see langword="null"/> for all projects. Not persisted, like the filter bar it drives.</summary>
    public string? HistoryProjectFilter
    {
        get => _historyProjectFilter;
        set
        {
            // This filter is not persisted, so unlike the Today and All Tasks filters it raises
            // its own change and refreshes directly.
            if (string.Equals(_historyProjectFilter, value, StringComparison.Ordinal)) return;
            _historyProjectFilter = value;
            // The other filters rely on SaveViews to raise change notices, and this one does not
            // go through SaveViews.
            OnPropertyChanged(nameof(HistoryProjectFilter));
            RefreshTaskList();
        }
    }

    /// <summary>Projects offered as group filters. Today, All Tasks, and Completed each keep their own project setting.</summary>
    public IReadOnlyList<MoveTarget> FilterProjects =>
        _data is null
            ? System.Array.Empty<MoveTarget>()
            : ProjectListVisibility.Listable(_data.Projects)
                .Select(p => new MoveTarget(p.Id, string.IsNullOrEmpty(p.Name) ? "Project" : p.Name))
                .ToList();

    /// <summary>Saves the per-view filters and refreshes the visible list.</summary>
    private void SaveViews()
    {
        // Settings are saved before any notification, so a handler that reads settings sees stored
        // values. Every filter property is raised because Clear changes several at once.
        _settings.Save();
        OnPropertyChanged(nameof(TodaySortMode));
        OnPropertyChanged(nameof(TodayPriorityFilter));
        OnPropertyChanged(nameof(TodayProjectFilter));
        OnPropertyChanged(nameof(IsTodayFilterActive));
        OnPropertyChanged(nameof(AllTasksSearch));
        OnPropertyChanged(nameof(AllTasksSortMode));
        OnPropertyChanged(nameof(AllTasksPriorityFilter));
        OnPropertyChanged(nameof(AllTasksProjectFilter));
        OnPropertyChanged(nameof(AllTasksStatusFilter));
        OnPropertyChanged(nameof(AllTasksGroupMode));
        OnPropertyChanged(nameof(IsAllTasksFilterActive));
        // The refresh comes last so that the rebuilt list uses the new filter values.
        RefreshTaskList();
    }

    #region Multi-select

    /// <summary>The shown rows' ids in screen order, for Select All.</summary>
    public IReadOnlyList<string> DisplayOrder =>
        Tasks.Where(t => !t.IsHeaderOnly).Select(t => t.Id).ToList();

    /// <summary>The selected tasks that are currently shown, ordered as the view shows them.</summary>
    public IReadOnlyList<TLTask> SelectedTasks
    {
        get
        {
            // Only selected ids that are still shown are returned. A selected task that a filter
            // has since hidden is left out of bulk actions.
            var chosen = new HashSet<string>(Selection.Selected, StringComparer.Ordinal);
            return Tasks.Where(t => !t.IsHeaderOnly && chosen.Contains(t.Id))
                        .Select(t => t.Model)
                        .ToList();
        }
    }

    /// <summary>The bar's count, already pluralized: "1 task selected", "3 tasks selected".</summary>
    public string SelectionCountLabel => BulkCopy.SelectedCount(Selection.Count);

    /// <summary>The bar's Select All label, as the selection words it for the shown rows.</summary>
    public string SelectAllLabel => Selection.SelectAllLabel(DisplayOrder);

    /// <summary>Whether the bar's Complete action is on: at least one selected open task.</summary>
    public bool CanBulkComplete => TaskRowController.AnyOpen(SelectedTasks);

    /// <summary>Whether the bar shows and its actions are on; false ends the session.</summary>
    public bool HasSelection => Selection.Count > 0;

    /// <summary>Which view's bulk surface a run is recorded under: "all_tasks", "inbox", "history", or "today".</summary>
    public string BulkSurface => _selectedSection switch
    {
        SidebarSection.AllTasks => "all_tasks",
        SidebarSection.Inbox => "inbox",
        SidebarSection.Completed => "history",
        _ => "today"
    };

    /// <summary>Completes the selected tasks through the row controller, then ends the selection.</summary>
    public void BulkComplete()
    {
        var selected = SelectedTasks;
        // The bulk call is not awaited, and the selection ends at once. Because SelectedTasks was
        // read into a list first, clearing the selection cannot shrink what the controller acts
        // on.
        if (selected.Count > 0) Rows?.BulkCompleteAsync(selected, BulkSurface);
        Selection.Exit();
    }

    /// <summary>Deletes the selected tasks through the row controller, then ends the selection.</summary>
    public void BulkDelete()
    {
        var selected = SelectedTasks;
        if (selected.Count > 0) Rows?.BulkDeleteAsync(selected, BulkSurface);
        Selection.Exit();
    }

    /// <summary>Moves every selected task to <paramref name="projectId"/>, where null is Inbox.</summary>
    public void BulkMove(string? projectId)
    {
        var selected = SelectedTasks;
        if (selected.Count > 0) Rows?.BulkMoveAsync(selected, projectId, BulkSurface);
        Selection.Exit();
    }

    /// <summary>The bar's Move menu: one row for Inbox, then every project the caller may move to.</summary>
    public IReadOnlyList<MoveTarget> BulkMoveTargets =>
        new MoveTarget[] { new(null, "Inbox") }.Concat(Rows?.MoveTargets() ?? System.Array.Empty<MoveTarget>()).ToList();

    /// <summary>A session beginning, ending, or its contents changing: every row reads the selection again.</summary>
    private void OnSelectionChanged() => UiDispatcher.Post(() =>
    {
        // Header-only rows never enter selection mode, but IsSelected is still matched by id for
        // every row.
        var chosen = new HashSet<string>(Selection.Selected, StringComparer.Ordinal);
        foreach (var t in Tasks)
        {
            // Each row's flags are rewritten from scratch, so rows built before or after the
            // change end up consistent.
            t.IsSelecting = Selection.IsSelecting && !t.IsHeaderOnly;
            t.IsSelected = chosen.Contains(t.Id);
        }
        OnPropertyChanged(nameof(Selection));
        OnPropertyChanged(nameof(SelectionCountLabel));
        OnPropertyChanged(nameof(SelectAllLabel));
        OnPropertyChanged(nameof(CanBulkComplete));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsSelecting));
    });

    /// <summary>Whether a selection session is underway.</summary>
    public bool IsSelecting => Selection.IsSelecting;

    #endregion

    /// <summary>The empty state's headline: whichever state this pane is in now.</summary>
    public string EmptyTitle => EmptyMessage().Title;

    /// <summary>The empty state's detail line: whichever state this pane is in now.</summary>
    public string EmptyDetail => EmptyMessage().Subtitle;

    /// <summary>Whether the current pane offers the empty-state tips: only Today and Inbox, and only when the list's emptiness can be vouched for.</summary>
    public bool ShowsEmptyTips =>
        (_selectedSection == SidebarSection.Today || _selectedSection == SidebarSection.Inbox) && !CannotVouch;

    /// <summary>The empty state's tips.</summary>
    public IReadOnlyList<EmptyStateTip> EmptyTips => EmptyStates.TodayTips;

    /// <summary>Whether the tips offered now are the Inbox set, for the empty state's lead-in.</summary>
    public bool EmptyIsInbox => _selectedSection == SidebarSection.Inbox;

    /// <summary>A vouch failure overrides the drawn set: "could be missing tasks" beats any hopeful line about an empty list being real.</summary>
    private bool CannotVouch => _data?.SyncStatus.CannotVouchForEmptiness ?? true;

    /// <summary>The line to show right now: the vouch failure when there is one, else the section's own message.</summary>
    private EmptyStateMessage EmptyMessage() => CannotVouch
        ? new EmptyStateMessage(TaskListEmptyTitle, TaskListEmptyDetail)
        : _selectedSection switch
        {
            SidebarSection.Inbox => EmptyStates.At(EmptyStates.Inbox, _emptyStateIndex),
            SidebarSection.AllTasks => new EmptyStateMessage("No tasks yet", "Tasks you create will appear here."),
            SidebarSection.Completed => new EmptyStateMessage("No completed tasks", ""),
            _ => EmptyStates.At(EmptyStates.Today, _emptyStateIndex),
        };

    /// <summary>Raised when an Inbox task has just been added and the whole explainer applies: once, on Today or Inbox, for a genuine inbox task, when it lands somewhere nobody would look for it on purpose.</summary>
    public event Action? InboxExplainerRequested;

    /// <summary>Fires the one-time Inbox explainer when it applies to a just-added task, and records the flag first, before the card is known to have been seen. Whether it applies comes from <see cref="Services.InboxExplainer.AppliesTo"/>.</summary>
    /// <returns>Whether the explainer was offered, so the caller can announce it only when there is a card to announce.</returns>
    public bool MaybeExplainInbox(TLTask added)
    {
        if (_settings.Views.HasSeenInboxExplainer) return false;
        if (_selectedSection != SidebarSection.Today && _selectedSection != SidebarSection.Inbox) return false;
        var todayShowsIt = TaskViews.IsVisibleInToday(
            added, DateTimeOffset.Now, ShowUpcoming, _data?.SyncedSettings?.UpcomingDays ?? Utilities.Constants.Sync.DefaultUpcomingDays,
            HiddenFromTodayProjectIds(), _settings.Views.ToTodayFilter());
        var pid = added.ProjectId;
        // A task with a null or empty project id counts as not landing in an inbox project. So
        // does an id that matches no loaded project.
        var lands = pid is { Length: > 0 }
            ? _data?.Projects.FirstOrDefault(p => p.Id == pid) is { } project && (project.IsSharedInbox || project.IsPersonalInbox)
            : false;
        if (!InboxExplainer.AppliesTo(added, todayShowsIt, lands)) return false;

        // Recorded before the card is shown or announced: if the window goes away first, the card is simply never seen.
        _settings.Views.HasSeenInboxExplainer = true;
        _settings.Save();
        UiDispatcher.Post(() =>
        {
            // The invoke runs later on the UI dispatcher, so an exception here cannot reach
            // MaybeExplainInbox's caller. The catch keeps it from reaching the dispatcher loop
            // either.
            try { InboxExplainerRequested?.Invoke(); }
            catch { /* a card failure is cosmetic; the flag is already set */ }
        });
        return true;
    }

    /// <summary>The explainer's "take me there": turns on the no-date filter and opens Inbox.</summary>
    public void OpenInboxFromExplainer()
    {
        InboxShowNoDate = true;
        SetInboxMode(true);
    }

    /// <summary>Card headline for pending incoming friend requests, or <see langword="null"/> when there are none.</summary>
    public string? FriendRequestBanner
    {
        get
        {
            var incoming = _data?.ServerFriendRequests?.Incoming;
            if (incoming is null || incoming.Count == 0) return null;
            // Two or more requests collapse to a count, so no single sender is named.
            if (incoming.Count > 1) return $"{incoming.Count} friend requests";
            var from = incoming[0];
            var name = !string.IsNullOrWhiteSpace(from.FromDisplayName)
                ? from.FromDisplayName.Trim()
                : (from.FromEmail is { Length: > 0 } e && e.Contains('@') ? e[..e.IndexOf('@')] : "Someone");
            return $"{name} wants to be friends";
        }
    }

    /// <summary>Whether to show the banner at all.</summary>
    public bool ShowsFriendRequestBanner => FriendRequestBanner is not null;

    /// <summary>Opens the Friends sidebar, where pending requests are listed for accepting or declining.</summary>
    public void ViewFriendRequests() => ShowSection(SidebarSection.Friends);

    /// <summary>The flame's count: the stored streak, shown only while its last day is still today.</summary>
    public int ShownStreak => StreakRules.Shown(_data?.Streaks, DateTime.Now.Date);

    /// <summary>Whether the sidebar flame shows at all: a streak of at least one day.</summary>
    public bool ShowsStreakFlame => ShownStreak >= 1;

    /// <summary>The flame's own tooltip, e.g. "1-day streak" and "12-day streak".</summary>
    public string StreakFlameLabel => ShownStreak == 1 ? "1-day streak" : $"{ShownStreak}-day streak";

    /// <summary>Opens the Stats page straight from the sidebar flame.</summary>
    public void OpenStatsFromFlame()
    {
        ViewsTelemetry.Track("stats_viewed", new Dictionary<string, object> { ["source"] = "flame" });
        // The flag is raised only for the duration of ShowSection. It tells section-opening code
        // that this open came from the flame, and it is cleared at once, so later opens are not
        // attributed to the flame.
        _statsFromFlame = true;
        ShowSection(SidebarSection.Stats);
        _statsFromFlame = false;
    }

    /// <summary>The stats for the current data, computed the instant the Stats page opens.</summary>
    public StatsFigures StatsPage => ComputeStatsPage(DateTimeOffset.Now);

    /// <summary>The stats for the current data against an injected clock, so week and month bucketing can be tested.</summary>
    internal StatsFigures ComputeStatsPage(DateTimeOffset now)
    {
        var data = _data;
        // With no data the figures are still computed over empty inputs. The Stats page then shows
        // zeros rather than needing a null case.
        if (data is null) return StatsFigures.Compute(System.Array.Empty<StatsTask>(), null, null, now, null, System.Array.Empty<string>(), null, 0, null);

        // This set holds ids of tasks inside shared projects. It only marks each visible task as
        // shared and does not add shared tasks that are not already visible.
        var sharedIds = new HashSet<string>(
            data.SharedProjects.SelectMany(sp => sp.Tasks).Select(t => t.Id),
            StringComparer.Ordinal);
        // Every visible task, marked when it belongs to a shared project.
        var tasks = data.VisibleTasks
            .Select(t => new StatsTask(
                t.IsCompleted, t.CompletedAt, t.CompletedBy,
                t.CreatedAt, t.CreatedBy, t.DueDate, t.ProjectId,
                sharedIds.Contains(t.Id)))
            .ToList();
        var uid = _account?.BravelyAccountId;
        // Without an account id the uid list is empty. Any per-user figures in StatsFigures then
        // have no user to match.
        var uids = string.IsNullOrEmpty(uid) ? System.Array.Empty<string>() : new[] { uid! };
        return StatsFigures.Compute(tasks, data.Stats, data.Streaks, now, null,
            uids, HiddenFromTodayProjectIds(), ProjectListVisibility.Listable(data.Projects).Count, CultureInfo.CurrentCulture);
    }

    /// <summary>The window gaining focus, whether from the taskbar or an alt-tab: the moment right before the user looks.</summary>
    public void OnWindowActivated()
    {
        var data = _data;
        if (data?.Streaks is null) return;
        var now = DateTimeOffset.Now;
        // This throttles the streak reset to once per StreakCheckInterval, however often focus
        // bounces between windows.
        if (now - _streakCheckedAt < StreakCheckInterval) return;
        // The timestamp is stored before the op is sent. A failed or slow mutation is therefore
        // not retried until the interval passes again.
        _streakCheckedAt = now;
        var op = StatsCalculator.StreakResetOnOpenOp(data.Streaks, now);
        // The mutation is not awaited, so activation never waits on it.
        if (op is not null) data.MutateAsync(new[] { op });
    }

    /// <summary>The planned-work calendar, created the first time it is asked for.</summary>
    public CalendarPage Calendar => _calendar ??= new CalendarPage(this);

    /// <summary>The calendar's remembered choice of whether completed tasks show.</summary>
    internal bool CalendarShowCompletedSetting
    {
        get => _settings.Views.CalendarShowCompleted;
        // Unlike the filters, this saves even when the value is unchanged, and it raises no change
        // notice.
        set { _settings.Views.CalendarShowCompleted = value; _settings.Save(); }
    }

    /// <summary>The tasks the calendar reads from: the account's visible tasks, the same set the other surfaces filter from.</summary>
    internal IReadOnlyList<TLTask> CalendarTasks => _data?.VisibleTasks ?? System.Array.Empty<TLTask>();

    /// <summary>New task on a calendar cell: the ordinary new-task editor, its date prefilled from the day clicked.</summary>
    internal void OpenNewTaskForDay(DateTime day)
    {
        // Without the task service no editor opens, because the new task could not be saved.
        if (_tasksSvc is null) return;
        var task = NewBlankTask();
        task.DueDate = CalendarDays.DueDateFor(day);
        OpenTaskEditor(task, isNew: true);
    }

    /// <summary>A standalone list row for a calendar day panel: the same title, metadata, and row actions every other surface shows.</summary>
    internal TaskItemViewModel CreateListRow(TLTask task, bool spansProjects)
    {
        var projectsById = new Dictionary<string, Project>(StringComparer.Ordinal);
        // A later project with the same id replaces an earlier one, so duplicate ids never throw.
        foreach (var p in _data?.Projects ?? System.Array.Empty<Project>()) projectsById[p.Id] = p;
        var row = new TaskItemViewModel(task, OnRowToggleComplete, OnRowOpen, OnRowDelete);
        StampRow(row, task, projectsById, spansProjects);
        // Calendar rows stand outside the window's selection session, so they are pinned out of
        // it.
        row.IsSelecting = false;
        row.IsSelected = false;
        return row;
    }

    /// <summary>The window's selection, shared with the row controller.</summary>
    TaskSelection ITaskRowHost.Selection => Selection;

    /// <summary>Reordering is a single project's affair (see <see cref="ProjectDetailViewModel"/>'s own list host), so these lists never reorder.</summary>
    bool ITaskRowHost.CanReorder => false;

    /// <summary>No-op: see <see cref="ITaskRowHost.CanReorder"/>. The interface member still needs something to implement.</summary>
    void ITaskRowHost.MoveStep(TLTask task, int delta) { }

    /// <summary>No-op: see <see cref="ITaskRowHost.CanReorder"/>. The interface member still needs something to implement.</summary>
    void ITaskRowHost.DropAt(string movedId, int targetIndex) { }

    /// <summary>Builds one project's own full page, sharing the row controller Today and Inbox use. Null while there is no data or task service.</summary>
    private ProjectDetailViewModel? CreateProjectPage(Project project)
    {
        // Null is returned rather than a half-built page, and callers must handle that.
        if (_data is null || _tasksSvc is null) return null;
        var page = new ProjectDetailViewModel(_data, _tasksSvc, project, _notesSvc);
        // Both delivered from MainWindowViewModel itself: the row controller, and the app-wide navigation/actions only it has.
        page.AttachViews(Rows, _projectsSvc, QuickAddToProjectAsync);
        page.AttachActivityFeed(CreateActivityFeed);

        // The page's tab choices are kept in the window's shared memory.
        page.RememberTabsIn(_projectTabs);
        return page;
    }

    /// <summary>The one-line quick-add form's action, pointed at this project instead of at Today or Inbox. Parses the line exactly as those lists do when Smart input is on, then creates the task under this project and column, whatever the line itself said. A failure leaves the draft in place for the next attempt.</summary>
    private async System.Threading.Tasks.Task<bool> QuickAddToProjectAsync(string text, string projectId, string? column, bool honourTag)
    {
        if (_data is null || _tasksSvc is null || string.IsNullOrWhiteSpace(text)) return false;
        NLParseResult parsed;
        if (SmartInputEnabled)
        {
            try
            {
                parsed = NLParser.Parse(text);
            }
            catch (Exception ex)
            {
                AppLog.Warn("tasks", "QuickAddToProjectAsync: NL parse failed; the draft is kept.", ex);
                return false;
            }
        }
        else
        {
            parsed = new NLParseResult { Title = text.Trim() };
        }

        var target = projectId;
        if (honourTag && !string.IsNullOrWhiteSpace(parsed.ProjectQuery))
        {
            // The first argument is passed as null, so the tag alone decides the target, not any
            // current pane selection.
            var resolved = QuickAddTargets.Resolve(null, parsed.ProjectQuery, _data.Projects, CanAddToProject);
            // A tag that names a project the caller cannot add to stops the whole add. The task
            // does not fall back to the pane's project, and the draft is kept.
            if (resolved.Kind == QuickAddTargetKind.Refuse)
            {
                ShowTaskNotice("You don't have permission to add tasks to this project.");
                return false;
            }
            // The Create result makes a new project from the tag's name before the task is
            // written. If the task write below then fails, the new project stays.
            var named = resolved.Kind == QuickAddTargetKind.Create ? CreateQuickAddProject(resolved.NewProjectName!) : resolved.ProjectId;
            // Only a non-empty resolved id replaces the pane's project. A resolve that yields
            // nothing leaves the task in the pane's project, together with the column it offered.
            if (named is { Length: > 0 }) { target = named; column = null; }   // a column the pane offered belongs to the pane's own project, so it would be wrong in the one it resolves to
        }

        var now = DateTimeOffset.UtcNow;
        var task = new TLTask
        {
            Id = Guid.NewGuid().ToString(),
            Title = string.IsNullOrWhiteSpace(parsed.Title) ? text.Trim() : parsed.Title,
            DueDate = parsed.DueDate,
            DueTime = parsed.DueTime,
            Priority = parsed.Priority,
            ProjectId = target,
            RecurringRule = parsed.RecurringRule,
            IsCompleted = false,
            CreatedAt = now,
            UpdatedAt = now,
            KanbanColumn = column ?? "todo",
        };
        // Both a false result and a thrown write return false, so the caller keeps the draft
        // either way.
        try
        {
            if (!await _tasksSvc.CreateAsync(task)) return false;
            FireFirstTaskSignal();
            return true;
        }
        catch (Exception ex) { AppLog.Warn("tasks", "QuickAddToProjectAsync: the write failed; the draft is kept.", ex); return false; }
    }

    /// <summary>The Today and Inbox row models: every visible task, shaped for the view's sections, filters, and project filter.</summary>
    private List<TaskItemViewModel> BuildTaskRows()
    {
        var rows = new List<TaskItemViewModel>();
        var data = _data;
        if (data is null) return rows;

        var now = DateTimeOffset.Now;
        var tasks = data.VisibleTasks;
        var projectsById = new Dictionary<string, Project>(StringComparer.Ordinal);
        foreach (var p in data.Projects) projectsById[p.Id] = p;
        var waitingIds = data.WaitingToSyncTaskIds;

        IReadOnlyList<TaskSection> sections = _selectedSection switch
        {
            SidebarSection.Inbox => InboxSections(data, tasks),
            SidebarSection.AllTasks => AllTasksSections(tasks, now),
            // Completed shows the history groups, each as its own section.
            SidebarSection.Completed => HistoryGroups.Build(tasks, now, _historyProjectFilter)
                .Select(g => new TaskSection(g.Label, TaskSectionKind.Group, g.Tasks)).ToList(),
            _ => TaskViews.Today(tasks, now, ShowUpcoming, data.SyncedSettings?.UpcomingDays ?? Utilities.Constants.Sync.DefaultUpcomingDays, HiddenFromTodayProjectIds(), _settings.Views.ToTodayFilter())
        };
        foreach (var section in sections)
        {
            // A collapsed Completed section shows only its disclosure header.
            if (section.Kind == TaskSectionKind.Completed && !_settings.Views.AllTasksCompletedExpanded)
            {
                rows.Add(TaskItemViewModel.HeaderRow(section.Header!, TaskSectionKind.Completed, null, ToggleCompleted));
                continue;
            }
            var first = true;
            foreach (var t in section.Tasks)
            {
                var vm = new TaskItemViewModel(t, OnRowToggleComplete, OnRowOpen, OnRowDelete)
                {
                    IsWaitingToSync = waitingIds.Contains(t.Id)
                };
                StampRow(vm, t, projectsById, SpansProjects(section));
                // Only the first task of a headed section carries the group header. A section with
                // no tasks adds no rows, so its header is not shown.
                if (first && section.Header is { } header)
                {
                    vm.GroupLabel = header;
                    vm.IsGroupStart = true;
                    vm.GroupKind = section.Kind;
                    // The Completed view shows each group's task count.
                    if (_selectedSection == SidebarSection.Completed) vm.GroupCount = section.Tasks.Count;
                    if (section.Kind == TaskSectionKind.Completed) vm.GroupToggle = ToggleCompleted;
                }
                first = false;
                rows.Add(vm);
            }
        }

        if (_selectedSection == SidebarSection.Inbox)
        {
            // Then the inbox sections shared with friends.
            foreach (var group in SharedInboxes.FriendshipSections(data.Projects, data.TasksForProject, data.SharedProjects, data.Friends, data.IsCallerUid, _filter))
            {
                var first = true;
                foreach (var t in group.Tasks)
                {
                    var vm = new TaskItemViewModel(t, OnRowToggleComplete, OnRowOpen, OnRowDelete)
                    {
                        IsWaitingToSync = waitingIds.Contains(t.Id)
                    };
                    // Shared groups are never treated as spanning projects.
                    StampRow(vm, t, projectsById, spansProjects: false);
                    // These rows are labelled as Inbox.
                    vm.ProjectLabel = "Inbox";
                    if (first)
                    {
                        vm.GroupLabel = group.Header;
                        vm.IsGroupStart = true;
                        vm.GroupKind = TaskSectionKind.Group;
                    }
                    first = false;
                    rows.Add(vm);
                }
            }
        }

        // This runs after the shared-inbox rows are added. An Inbox holding only friends' shared
        // tasks therefore still counts as non-empty.
        var empty = rows.Count == 0;
        // A new message is drawn only on the move from non-empty to empty, so it stays put across
        // refreshes while the list remains empty. Drawing on every rebuild would change the
        // message each time the list updates.
        if (empty && !_emptyStateWasEmpty) _emptyStateIndex = EmptyStates.Draw();
        _emptyStateWasEmpty = empty;
        return rows;
    }
}
