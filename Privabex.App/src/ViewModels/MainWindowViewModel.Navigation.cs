/*
 * Handles navigation and startup for the main window view model. It reconciles roamed appearance
 * settings and rebuilds the shared task list for the selected sidebar section. It opens and closes
 * the task editor, asking before dirty edits are discarded, and live-parses quick-add text to
 * drive project-tag suggestions. Launch requests are queued until the main screen is up and no
 * onboarding experience is pending or running. A launch hold shows the loading screen and can
 * retry the account in the background until its token source is cancelled. Onboarding setup needs
 * the binding in place before the flow is built, and CompleteWelcomeAsync uses both to route
 * onward.
 */
using BravelyAccount;
using BravelyAccount.Onboarding;
using Privabex.App.Logging;
using Privabex.App.Models;
using Privabex.App.Onboarding;
using Privabex.App.Services;
using Privabex.Sync;
using Privabex.Sync.Parsing;
using Privabex.Sync.Models;
using TLTask = Privabex.Sync.Models.TLTask;

namespace Privabex.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, ITaskRowHost
{
    /// <summary>Applies the roamed theme, appearance and app icon when the synced settings are newer than the
    /// last ones applied.</summary>
    private void ReconcileRoamingSettings()
    {
        // Roamed preferences are reconciled on every call, before the null and timestamp checks
        // below that can end the method early.
        ReconcileRoamingPreferences();
        UserSettings? synced = _data?.SyncedSettings;
        if (synced is null)
            return;
        // Skips only when both timestamps exist and the synced one isn't newer; for example,
        // applied at 10:00 and synced at 10:00 returns here, while synced at 10:05 goes on. If
        // either timestamp is missing, the settings are applied.
        if (synced.UpdatedAt is { } updatedAt && _settingsApplied is { } applied && updatedAt <= applied)
            return;
        // A synced copy without a timestamp keeps the previous applied mark, so a later
        // timestamped copy is still compared against that older mark.
        _settingsApplied = synced.UpdatedAt ?? _settingsApplied;

        // Set by any of the three checks below; the settings are saved and ThemeRoamed is raised
        // only when at least one value actually differs.
        bool changed = false;
        if (!string.IsNullOrEmpty(synced.ResolvedTheme))
        {
            // The id is normalized before it is compared and stored, so the local setting only
            // ever holds the normalized form.
            string themeId = CosmosThemes.NormalizeThemeId(synced.ResolvedTheme);
            if (themeId != _settings.ThemeId)
            {
                _settings.ThemeId = themeId;
                changed = true;
            }
        }
        if (!string.IsNullOrEmpty(synced.AppearanceMode))
        {
            string mode = CosmosThemes.NormalizeMode(synced.AppearanceMode);
            if (mode != _settings.AppearanceMode)
            {
                _settings.AppearanceMode = mode;
                changed = true;
            }
        }
        // Unlike theme and mode, the icon is skipped only when null; an empty string is still
        // normalized and compared.
        if (synced.AppIcon is { } appIcon)
        {
            string iconId = CosmosThemes.NormalizeAppIconId(appIcon);
            if (iconId != _settings.AppIconId)
            {
                _settings.AppIconId = iconId;
                changed = true;
            }
        }
        if (changed)
        {
            _settings.Save();
            // Exceptions from ThemeRoamed subscribers are swallowed, so the save above stands and
            // reconciliation returns normally.
            try
            {
                ThemeRoamed?.Invoke();
            }
            catch
            {
            }
        }
    }

    private void RefreshTaskList()
    {
        if (_data is null)
            return;
        // Sections with their own panels don't show the shared task list.
        if (_selectedSection is SidebarSection.Projects or SidebarSection.Notes or SidebarSection.MyNotes
            or SidebarSection.Templates or SidebarSection.Friends or SidebarSection.Stats
            or SidebarSection.Settings or SidebarSection.Activity)
            return;
        // The collection is emptied and refilled in full, then AfterTaskRowsRebuilt runs once all
        // rows are present.
        Tasks.Clear();
        foreach (TaskItemViewModel row in BuildTaskRows())
            Tasks.Add(row);
        AfterTaskRowsRebuilt();
    }

    private HashSet<string> HiddenFromTodayProjectIds()
    {
        // Ids are matched with ordinal comparison, and the set is empty when no data is loaded.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (_data is null)
            return ids;
        foreach (Project project in _data.Projects)
        {
            if (project.HideFromToday)
                ids.Add(project.Id);
        }
        return ids;
    }

    private HashSet<string> HiddenFromInboxProjectIds()
    {
        // Same as the Today list above, but it collects the projects flagged to be hidden from the
        // Inbox.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (_data is null)
            return ids;
        foreach (Project project in _data.Projects)
        {
            if (project.HideFromInbox)
                ids.Add(project.Id);
        }
        return ids;
    }

    private void OnRowToggleComplete(TaskItemViewModel vm)
    {
        // Nothing happens while the task service isn't loaded; the returned task isn't awaited, so
        // the row handler returns right away.
        if (_tasksSvc is not null)
            _tasksSvc.ToggleCompleteAsync(vm.Model, CancellationToken.None);
    }

    private void OnRowDelete(TaskItemViewModel vm)
    {
        if (_tasksSvc is not null)
            _tasksSvc.DeleteAsync(vm.Model, CancellationToken.None);
    }

    private void OnRowOpen(TaskItemViewModel vm) => OpenTaskEditor(vm.Model, isNew: false);

    private TLTask NewBlankTask()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The id is a fresh GUID string, and CreatedAt and UpdatedAt share one UtcNow reading.
        var task = new TLTask { Id = Guid.NewGuid().ToString(), CreatedAt = now, UpdatedAt = now };
        // In the Projects section with a project selected, the blank task starts in that project;
        // OpenNewTask then overwrites ProjectId with its own argument.
        if (_selectedSection == SidebarSection.Projects && ProjectsVm?.SelectedProject is { } project)
            task.ProjectId = project.Id;
        return task;
    }

    private void OpenTaskEditor(TLTask task, bool isNew)
    {
        if (_tasksSvc is null)
            return;
        // With a dirty editor open and a confirm callback set, opening a new or different task
        // asks first; the callback clears the editor and calls this method again, which then finds
        // no active editor. Reopening the same task keeps the current editor. Without a callback,
        // a dirty editor is replaced without asking.
        if (ActiveTaskEditor is TaskEditViewModel current && current.IsDirty && AskBeforeDiscardingTaskEdits is { } ask)
        {
            if (isNew || current.TaskId != task.Id)
            {
                ask(() =>
                {
                    ActiveTaskEditor = null;
                    OpenTaskEditor(task, isNew);
                });
            }
            return;
        }

        // The project picker list is built around the task's current project id.
        var editor = new TaskEditViewModel(_tasksSvc, task, isNew, ProjectListVisibility.ForPicker(_data?.Projects, task.ProjectId));
        ApplySharingTo(editor, task, isNew);
        // Saving, deleting, cancelling and duplicating all close the editor through the same
        // handler.
        editor.Saved += CloseTaskEditor;
        editor.SmartInputOn = () => SmartInputEnabled;
        editor.Deleted += CloseTaskEditor;
        editor.Cancelled += CloseTaskEditor;
        editor.Duplicated += CloseTaskEditor;
        AttachReminderControl(editor);
        ActiveTaskEditor = editor;
    }

    /// <summary>
    /// The close is posted to the UI dispatcher, so it runs on the UI thread whichever thread
    /// raised the editor event.
    /// </summary>
    private void CloseTaskEditor() => UiDispatcher.Post(() => ActiveTaskEditor = null);

    private void DisposeSectionPanels()
    {
        // Each panel is disposed and then its reference is cleared, so the properties never hand
        // out a disposed panel.
        ProjectsVm?.Dispose();
        NotesVm?.Dispose();
        TemplatesVm?.Dispose();
        FriendsVm?.Dispose();
        ProjectsVm = null;
        NotesVm = null;
        TemplatesVm = null;
        FriendsVm = null;
    }

    /// <summary>Whether quick add parses dates and tags; on unless the synced settings turn it off.</summary>
    private bool SmartInputEnabled => _data?.SyncedSettings?.SmartInputEnabled ?? true;

    private void UpdateQuickAddPreview()
    {
        // Empty text drops the chosen quick-add project unless a project tag is being accepted at
        // that moment.
        if (string.IsNullOrWhiteSpace(_quickAddText) && !_acceptingProjectTag)
            ClearQuickAddProject();
        // With blank text or smart input off, no parse is shown and the project-tag picker is
        // emptied.
        if (string.IsNullOrWhiteSpace(_quickAddText) || !SmartInputEnabled)
        {
            SetQuickAddParse(null);
            RefreshProjectTagPicker(null);
            return;
        }
        try
        {
            // The parse's ProjectQuery is what drives the project-tag suggestions below.
            NLParseResult parse = NLParser.Parse(_quickAddText, null, QuickAddSkipping);
            SetQuickAddParse(parse);
            RefreshProjectTagPicker(parse.ProjectQuery);
        }
        catch (Exception ex)
        {
            // A parse failure is logged and the draft stays on screen without chips or
            // suggestions.
            AppLog.Warn("tasks", "Quick-add live parse failed; the draft is shown without chips.", ex);
            SetQuickAddParse(null);
            RefreshProjectTagPicker(null);
        }
    }

    private void RefreshProjectTagPicker(string? query)
    {
        // A null query means no project tag is being typed, so the remembered dismissal is
        // forgotten and suggestions are emptied.
        if (query is null)
        {
            _projectTagDismissedFor = null;
            SetProjectTagSuggestions(Array.Empty<ProjectTagSuggestion>());
            return;
        }
        // Typing a project tag clears any project picked earlier, so the pick always follows the
        // current tag.
        ClearQuickAddProject();
        string? dismissedFor = _projectTagDismissedFor;
        // A dismissal holds only for the exact text it was made on; for example, dismissed at "Buy
        // milk #wo", typing "r" changes the text and suggestions come back.
        if (dismissedFor is not null && string.Equals(dismissedFor, _quickAddText, StringComparison.Ordinal))
        {
            SetProjectTagSuggestions(Array.Empty<ProjectTagSuggestion>());
            return;
        }
        _projectTagDismissedFor = null;
        // Suggestions are filtered by CanAddToProject, and an unloaded data service passes a null
        // project list.
        SetProjectTagSuggestions(ProjectTagAutocomplete.Suggestions(query, _data?.Projects, CanAddToProject));
    }

    /// <summary>Creates the project a quick-add tag names and returns its id; null when it can't, so the task
    /// lands in the Inbox.</summary>
    private string? CreateQuickAddProject(string name)
    {
        // Returns null with no data, no project service, or a blank name, which sends the task to
        // the Inbox.
        if (_data is null || _projectsSvc is null || string.IsNullOrWhiteSpace(name))
            return null;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The new project's SortOrder is the current project count; with 4 projects it gets 4.
        var project = new Project
        {
            Id = Guid.NewGuid().ToString(),
            Name = name,
            SortOrder = _data.Projects.Count,
            CreatedAt = now,
            UpdatedAt = now,
        };
        Task send;
        // A synchronous throw from CreateAsync is logged and yields null.
        try
        {
            send = _projectsSvc.CreateAsync(project, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLog.Warn("tasks", "QuickAdd auto-create project failed; task lands in Inbox.", ex);
            return null;
        }
        // A task that has already faulted yields null; otherwise the id is returned without
        // waiting for the send to finish.
        if (send.IsFaulted)
        {
            AppLog.Warn("tasks", "QuickAdd auto-create project failed; task lands in Inbox.", send.Exception);
            return null;
        }
        // A fault that happens later is only logged, because the id has already been handed back
        // to the caller.
        send.ContinueWith(
            t => AppLog.Warn("tasks", "QuickAdd: the created project's send faulted; it stays queued.", t.Exception),
            TaskContinuationOptions.OnlyOnFaulted);
        return project.Id;
    }

    private void RaiseProState()
    {
        // Trial properties are re-raised first, then the settings overlay refreshes its plan
        // status and the paywall syncs from the account's access state, or Unknown with no
        // account.
        OnPropertyChanged(nameof(IsTrial));
        OnPropertyChanged(nameof(TrialRemaining));
        OnPropertyChanged(nameof(TrialChipLabel));
        (OverlayViewModel as SettingsViewModel)?.RefreshPlanStatus();
        _money?.SyncFromAccess(_account?.AccessState ?? AccessState.Unknown);
        // The chip timer runs only while the user is on a trial and is stopped otherwise.
        if (IsTrial)
        {
            StartChipTimer();
            return;
        }
        StopChipTimer();
    }

    /// <summary>The remembered sidebar section; unknown values and Upcoming fall back to Today.</summary>
    private static SidebarSection ParseSection(string value)
    {
        // For example, "Projects" gives Projects, while "Upcoming" and an unparseable value such
        // as "bogus" both give Today.
        if (!Enum.TryParse(value, out SidebarSection section))
            return SidebarSection.Today;
        return section == SidebarSection.Upcoming ? SidebarSection.Today : section;
    }

    /// <summary>Today's tab counter: open tasks due today or earlier.</summary>
    public int DueTodayCount => Services.DueTodayCounter.Count(
        AllTasks,
        _data?.Projects ?? System.Array.Empty<Project>(),
        System.DateTimeOffset.Now,
        null);

    /// <summary>The account service, null until it loads.</summary>
    public BravelyAccountService? HeadAccount => _account;

    /// <summary>Today's tab counter wording.</summary>
    public string DueTodayLabel => Services.DueTodayCounter.Label(DueTodayCount);

    /// <summary>Raised when the shell should move keyboard focus to the quick-add text field.</summary>
    public event Action? QuickAddFocusRequested;

    /// <summary>Queues a launch request (shortcut or URL) and runs it once the main screen is up and no
    /// onboarding experience is pending or running.</summary>
    public void HandleLaunchRequest(LaunchRequest request)
    {
        // A null request throws, and a request with no action is dropped.
        ArgumentNullException.ThrowIfNull(request);
        if (request.Action == LaunchAction.None)
            return;
        // Only one request is held, so a newer request replaces one that hasn't run yet.
        _pendingLaunch = request;
        // The property watcher is subscribed once and stays subscribed; a change to Screen,
        // ExperienceRunning or ExperiencePending retries the pending launch.
        if (!_watchingForLaunch)
        {
            _watchingForLaunch = true;
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(Screen) or nameof(ExperienceRunning) or nameof(ExperiencePending))
                    TryRunPendingLaunch();
            };
        }
        TryRunPendingLaunch();
    }

    public bool HasPendingLaunchRequest => _pendingLaunch is not null;

    private void TryRunPendingLaunch()
    {
        LaunchRequest? launch = _pendingLaunch;
        if (launch is null)
            return;
        // The request waits while the shell isn't on the main screen or an onboarding experience
        // is pending or running.
        if (Screen != ShellScreen.Main || _experienceRunning || _experiencePending)
            return;
        // The request is cleared before it runs, so a property change raised while it runs can't
        // run it a second time.
        _pendingLaunch = null;
        _analytics?.Track("app_shortcut_opened", new Dictionary<string, object>
        {
            ["shortcut"] = launch.Shortcut,
            ["surface"] = launch.Surface,
        });
        switch (launch.Action)
        {
            case LaunchAction.NewTask:
                // If the command can't run, the request is dropped, because it has already been
                // cleared.
                if (NewTaskCommand.CanExecute(null))
                    NewTaskCommand.Execute(null);
                break;
            case LaunchAction.AddTask:
                ShowSection(SidebarSection.Today);
                // "url" is a one-shot source that TakeQuickAddSource clears the first time it is
                // read.
                _quickAddSource = "url";
                try
                {
                    // Exceptions from focus subscribers are swallowed, so the launch still
                    // completes.
                    QuickAddFocusRequested?.Invoke();
                }
                catch
                {
                }
                break;
        }
    }

    public void QuickAddPanelOpened(string source)
    {
        // A hotkey opening is stored as "hotkey_panel", while the analytics event records the raw
        // source.
        _quickAddSource = source == "hotkey" ? "hotkey_panel" : source;
        _analytics?.Track("quick_add_panel_opened", new Dictionary<string, object> { ["source"] = source });
    }

    public void QuickAddPanelClosed() => _quickAddSource = null;

    /// <summary>The current quick-add source; a one-shot "url" source is cleared once taken.</summary>
    private string? TakeQuickAddSource()
    {
        // Sources other than "url" stay set until QuickAddPanelClosed clears them.
        string? source = _quickAddSource;
        if (source == "url")
            _quickAddSource = null;
        return source;
    }

    private static Dictionary<string, object> WithQuickAddSource(Dictionary<string, object> properties, string? source)
    {
        // The passed dictionary is changed in place and returned; a null source adds no key.
        if (source is not null)
            properties["source"] = source;
        return properties;
    }

    public void DesktopSettingChanged(string setting, bool enabled) =>
        _analytics?.Track("desktop_setting_changed", new Dictionary<string, object>
        {
            ["setting"] = setting,
            ["enabled"] = enabled,
        });

    public void LaunchAtLoginAutoEnabled() => _analytics?.Track("launch_at_login_auto_enabled", null);

    /// <summary>Reports the global hotkey's status once per run; "off" isn't reported.</summary>
    public void GlobalHotkeyStatus(string status)
    {
        // Neither "off" nor a missing analytics service uses up the once-per-run report.
        if (_hotkeyStatusSent || status == "off" || _analytics is null)
            return;
        _hotkeyStatusSent = true;
        _analytics.Track("global_hotkey_status", new Dictionary<string, object> { ["status"] = status });
    }

    public void ShortcutsOverlayOpened(string source) =>
        _analytics?.Track("shortcuts_overlay_opened", new Dictionary<string, object> { ["source"] = source });

    public PrivabexDataService? HeadData => _data;

    public TaskService? HeadTasks => _tasksSvc;

    public ProjectService? HeadProjects => _projectsSvc;

    public TemplateService? HeadTemplates => _templatesSvc;

    /// <summary>
    /// This list includes tasks from shared projects as well as the user's own.
    /// </summary>
    public IReadOnlyList<TLTask> AllTasks => _data?.AllTasksIncludingShared ?? Array.Empty<TLTask>();

    public StreakData? Streaks => _data?.Streaks;

    public StatsData? Stats => _data?.Stats;

    public SidebarSection SelectedSection => _selectedSection;

    public string HeadThemeId => _settings.ThemeId;

    public string HeadAppearanceMode => _settings.AppearanceMode;

    public string HeadAppIconId => _settings.AppIconId;

    public IReadOnlyList<SharedProject> SharedProjects => _data?.SharedProjects ?? Array.Empty<SharedProject>();

    public IReadOnlyList<SharedProject> SharedProjectsWithoutProjectRow =>
        _data?.SharedProjectsWithoutProjectRow ?? Array.Empty<SharedProject>();

    /// <summary>The shared project a project belongs to; null when it isn't shared.</summary>
    public SharedProject? SharedTreeFor(Project project)
    {
        // treeId is null whenever _data is null, so the null-forgiving access below runs only with
        // data loaded.
        string? treeId = _data?.SharedProjectIdForProject(project.Id);
        if (treeId is null)
            return null;
        // Returns null when the mapped id isn't in the shared project list.
        return _data!.SharedProjects.FirstOrDefault(s => string.Equals(s.Id, treeId, StringComparison.Ordinal));
    }

    public ProjectDetailViewModel? CreateProjectDetail(Project project) => CreateProjectPage(project);

    public ProjectSettingsViewModel? CreateProjectSettings(Project project)
    {
        // Returns null until the project service is loaded.
        if (_projectsSvc is null)
            return null;
        return new ProjectSettingsViewModel(_projectsSvc, project, _data?.ProjectGroups, _data, _tasksSvc);
    }

    public ActivityFeedViewModel? CreateActivityFeed(string sharedProjectId)
    {
        // Returns null until both the data and activity services are loaded.
        if (_data is null || _activitySvc is null)
            return null;
        return new ActivityFeedViewModel(_data, _activitySvc, sharedProjectId);
    }

    /// <summary>Opens a task's editor; unsaved edits in the editor already open are confirmed first.</summary>
    public void OpenTask(TLTask task)
    {
        // The call is ignored while the task service isn't loaded.
        if (_tasksSvc is not null)
            OpenTaskEditor(task, isNew: false);
    }

    /// <summary>Opens an empty editor for a brand-new task in the given project, or without a project when
    /// none is given.</summary>
    public void OpenNewTask(string? projectId = null)
    {
        if (_tasksSvc is null)
            return;
        TLTask task = NewBlankTask();
        // This always overwrites the project NewBlankTask chose, so passing null opens the task
        // without a project even in the Projects section.
        task.ProjectId = projectId;
        OpenTaskEditor(task, isNew: true);
    }

    /// <summary>Trash view model; null until the account loads.</summary>
    public TrashViewModel? CreateTrash()
    {
        // All four services must be loaded before a trash view model can be built.
        if (_data is null || _tasksSvc is null || _projectsSvc is null || _templatesSvc is null)
            return null;
        return new TrashViewModel(_data, _tasksSvc, _projectsSvc, _templatesSvc);
    }

    /// <summary>Search view model; null until the account loads.</summary>
    public SearchViewModel? CreateSearch() =>
        _data is null
            ? null
            : new SearchViewModel(
                _data,
                openTask: OpenTask,
                openNote: OpenNote,
                // Re-resolved at call time, so a row controller set up later is picked up.
                rows: () => Rows,
                makeRow: t => CreateListRow(t, spansProjects: true));

    /// <summary>Raised when a note is opened, for the notes list that holds it.</summary>
    public event Action<TLNote>? NoteOpenRequested;

    /// <summary>Jumps to a note: a personal note's home is My notes, a project note's is Projects.</summary>
    public void OpenNote(TLNote note)
    {
        // A null or empty ProjectId counts as a personal note.
        ShowSection(string.IsNullOrEmpty(note.ProjectId) ? SidebarSection.MyNotes : SidebarSection.Projects);
        NoteOpenRequested?.Invoke(note);
    }

    public void ShowSection(SidebarSection section)
    {
        // Settings never opens as a tab.
        if (section == SidebarSection.Settings)
            return;
        _selectedSection = section;
        // Remember the tab; the next launch starts here.
        _settings.SelectedSidebarItem = section.ToString();
        // The setting is saved on every switch, not only when the app closes.
        _settings.Save();
        // The selection and property notifications come first, then the task list is rebuilt for
        // the new section.
        UpdateSelection();
        OnPropertyChanged(nameof(SectionTitle));
        OnPropertyChanged(nameof(SelectedSection));
        RefreshTaskList();
    }

    /// <summary>Share dialog view model; null until the account loads.</summary>
    public ShareProjectViewModel? CreateShareProject(Project project)
    {
        if (_data is null)
            return null;
        return new ShareProjectViewModel(_data, project);
    }

    /// <summary>
    /// A launch hold counts as active while its token source is set.
    /// </summary>
    private bool IsLaunchHoldUp => _launchHoldCts is not null;

    public bool HoldOffersSignIn
    {
        get => _holdOffersSignIn;
        private set => SetField(ref _holdOffersSignIn, value, nameof(HoldOffersSignIn));
    }

    public bool HoldOffersRetry
    {
        get => _holdOffersRetry;
        private set => SetField(ref _holdOffersRetry, value, nameof(HoldOffersRetry));
    }

    public string HoldSignInLabel => "Sign in";

    public string HoldRetryLabel => "Try again";

    /// <summary>
    /// The command is created on first access and the same instance is reused.
    /// </summary>
    public RelayCommand HoldSignInCommand => _holdSignInCommand ??= new RelayCommand(SignInFromHold);

    public RelayCommand HoldRetryCommand => _holdRetryCommand ??= new RelayCommand(RetryHoldAsync);

    /// <summary>Shows the loading screen with the hold's status line and actions; holds that clear by
    /// themselves keep asking the account again in the background.</summary>
    private async Task ShowLaunchHoldAsync(LaunchHold hold)
    {
        // Any access hold is cancelled before this hold's token source is installed.
        CancelAccessHold();
        var cts = new CancellationTokenSource();
        _launchHoldCts = cts;
        // The screen, banner and hold actions are set on the UI thread, and the paywall is dropped
        // and its change raised.
        await UiDispatcher.InvokeAsync(() =>
        {
            Screen = ShellScreen.Loading;
            OverlayViewModel = null;
            _money = null;
            OnPropertyChanged(nameof(Money));
            StatusBanner = LaunchHoldRule.Line(hold);
            HoldOffersSignIn = LaunchHoldRule.OffersSignIn(hold);
            HoldOffersRetry = LaunchHoldRule.OffersRetry(hold);
        }).ConfigureAwait(false);
        // Background retries start only for holds that clear by themselves when an account exists;
        // they run under this hold's token source and aren't awaited.
        if (LaunchHoldRule.AsksAgainByItself(hold) && _account is { } account)
            _ = AskAgainWhileHoldingAsync(cts, account);
    }

    private async Task AskAgainWhileHoldingAsync(CancellationTokenSource cts, BravelyAccountService account)
    {
        // attempt selects the retry delay and grows only while the hold stays on Storage.
        int attempt = 0;
        while (!cts.IsCancellationRequested)
        {
            try
            {
                // Cancelling during the delay ends the loop.
                await Task.Delay(AccessHoldPolicy.RetryDelay(attempt), cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // Stops when the hold was cancelled or the account was replaced after the loop began.
            if (cts.IsCancellationRequested || !ReferenceEquals(_account, account))
                return;
            // The restore itself can't be cancelled by the hold, so cancellation is checked again
            // once it returns.
            RestoreResult? result = await account.RestoreWithResultAsync(CancellationToken.None).ConfigureAwait(false);
            if (cts.IsCancellationRequested)
                return;
            LaunchHold hold = LaunchHoldRule.For(
                result?.Outcome,
                result?.StorageUnreadable ?? false,
                account.SessionStorageStatus,
                account.IsSessionStorageHolding);
            // Any hold other than Storage routes the launch and ends the loop; Storage waits
            // again, for example moving from attempt 0 to attempt 1.
            if (hold != LaunchHold.Storage)
            {
                await RouteLaunchAsync(result).ConfigureAwait(false);
                return;
            }
            attempt++;
        }
    }

    public void SignInFromHold()
    {
        // The call is ignored unless the current hold offers sign-in.
        if (!HoldOffersSignIn)
            return;
        ShowSignIn(false);
    }

    public async Task RetryHoldAsync()
    {
        // The interlocked flag lets only one retry run at a time, so a second tap during a retry
        // returns at once.
        if (Interlocked.Exchange(ref _holdRetrying, 1) == 1)
            return;
        try
        {
            // With no account, the account stack is rebuilt and the start screen resolved again,
            // in that order.
            if (_account is null)
            {
                await RebuildAccountStackAsync().ConfigureAwait(false);
                await ResolveStartScreenAsync().ConfigureAwait(false);
                return;
            }
            RestoreResult? result = await _account.RestoreWithResultAsync(CancellationToken.None).ConfigureAwait(false);
            await RouteLaunchAsync(result).ConfigureAwait(false);
        }
        finally
        {
            // The flag is reset in finally, so a failed retry doesn't block later ones.
            Interlocked.Exchange(ref _holdRetrying, 0);
        }
    }

    /// <summary>Stops the launch hold's background retries and hides its actions.</summary>
    private void CancelLaunchHold()
    {
        // Cancelling ends the background retry loop at its next check.
        _launchHoldCts?.Cancel();
        _launchHoldCts = null;
        ClearHoldActions();
    }

    private void ClearHoldActions()
    {
        HoldOffersSignIn = false;
        HoldOffersRetry = false;
    }

    public OnboardingSignals OnboardingSignals => _signals;

    public static string QuickAddAnchorId => "quick_add_field";

    /// <summary>Switches to the section the onboarding experience runs on, if not already there.</summary>
    public void PrepareForExperience()
    {
        // Nothing changes when the experience's section is already selected.
        SidebarSection target = ExperienceAnchors.SectionForExperience(SelectedSection);
        if (target == SelectedSection)
            return;
        SelectTaskSubsectionCommand.Execute(target);
    }

    /// <summary>The welcome step's promise line.</summary>
    public static string WelcomePromise => "Tasks that stay in sync, wherever you are.";

    public BravelyJourney? HeadJourney => _account?.Journey;

    public PaywallViewModel? Money => _money;

    public bool ExperiencePending => _experiencePending;

    public bool ExperienceRunning
    {
        get => _experienceRunning;
        private set => SetField(ref _experienceRunning, value, nameof(ExperienceRunning));
    }

    public void AttachOnboardingHost(IOnboardingHost host) => _onboardingHost.Inner = host;

    public void StartPendingExperience()
    {
        // An experience starts only when one is pending and none is already running.
        if (!_experiencePending || _experienceRunning)
            return;
        RunExperienceAsync();
    }

    private async Task InitializeOnboardingAsync()
    {
        // The flow, binding and state are reset first, so they all stay empty when there is no
        // account.
        _flow = null;
        _onboardingBinding = null;
        _onboardingState = OnboardingState.Empty;
        BravelyAccountService? account = _account;
        if (account is null)
            return;
        // The binding is stored before the flow is built, so the reference check in
        // BuildOnboardingFlowAsync can tell whether a newer binding replaced it.
        var binding = new OnboardingAccountBinding(new BravelyOnboardingStateStore(account.Storage), _settings);
        _onboardingBinding = binding;
        await BuildOnboardingFlowAsync(account, binding).ConfigureAwait(false);
    }

    private async Task BuildOnboardingFlowAsync(BravelyAccountService account, OnboardingAccountBinding binding)
    {
        try
        {
            // A failure to confirm the install id is logged, and the flow is built anyway.
            await account.Manager.EnsureInstallIdAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("onboarding", "Could not confirm the install id before building the onboarding flow; building it anyway.", ex);
        }
        try
        {
            // The flow is built around the shared onboarding host, whose inner host comes from
            // AttachOnboardingHost.
            OnboardingFlow flow = PrivabexOnboardingFlow.Build(_onboardingHost, _signals, account.Journey, binding, account.Storage);
            // A newer binding may have replaced this one while the install id was checked.
            if (ReferenceEquals(_onboardingBinding, binding))
                _flow = flow;
        }
        catch (Exception ex)
        {
            // A build failure leaves _flow null; EnsureOnboardingFlowAsync can try again later.
            AppLog.Warn("onboarding", "Could not build the onboarding flow; the app still runs.", ex);
        }
    }

    private async Task EnsureOnboardingFlowAsync()
    {
        // The flow is rebuilt only when it is missing while both an account and a binding exist.
        if (_flow is null && _account is { } account && _onboardingBinding is { } binding)
            await BuildOnboardingFlowAsync(account, binding).ConfigureAwait(false);
    }

    private async Task BindOnboardingAccountAsync()
    {
        OnboardingAccountBinding? binding = _onboardingBinding;
        if (binding is null)
            return;
        try
        {
            // The account id is read through the lambda when binding runs; on failure the previous
            // state is kept.
            _onboardingState = await binding.BindAsync(() => _account?.BravelyAccountId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("onboarding", "Could not bind the onboarding progress to the signed-in account.", ex);
        }
    }

    private async Task<OnboardingState> LoadOnboardingStateAsync()
    {
        OnboardingAccountBinding? binding = _onboardingBinding;
        if (binding is null)
            return OnboardingState.Empty;
        try
        {
            // A failed read is logged and onboarding resumes from an empty state.
            return await binding.Store.LoadAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("onboarding", "Could not read the onboarding resume state; starting from scratch.", ex);
            return OnboardingState.Empty;
        }
    }

    private void ShowWelcome()
    {
        // The access hold is cancelled and the data session ended before Welcome is shown with a
        // blank banner and no overlay.
        CancelAccessHold();
        EndDataSession();
        Screen = ShellScreen.Welcome;
        StatusBanner = "";
        OverlayViewModel = null;
    }

    /// <summary>Records that Welcome was seen, then goes on to the signed-in app, sign-in, or a launch hold
    /// when the account or its session storage isn't available.</summary>
    public async Task CompleteWelcomeAsync()
    {
        OnboardingFlow? flow = _flow;
        if (flow is not null)
        {
            try
            {
                // A failure to record the first run is logged, and routing continues.
                await flow.MarkFirstRunCompletedAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Warn("onboarding", "Could not record that Welcome was seen.", ex);
            }
        }
        // The state is reloaded after the first run is recorded, so it reflects that step.
        _onboardingState = await LoadOnboardingStateAsync().ConfigureAwait(false);

        BravelyAccountService? account = _account;
        if (account is null)
        {
            // Without an account, the user sees the AccountUnavailable hold instead of sign-in.
            await ShowLaunchHoldAsync(LaunchHold.AccountUnavailable).ConfigureAwait(false);
            return;
        }
        if (account.IsSessionStorageHolding)
        {
            // Session storage that is holding is treated as a restore that reported storage
            // unavailable.
            await ShowLaunchHoldAsync(LaunchHoldRule.For(RestoreOutcome.StorageUnavailable, false, account.SessionStorageStatus, true)).ConfigureAwait(false);
            return;
        }
        // Routing runs on the UI thread: a signed-in account goes to the app, otherwise the
        // sign-in screen is shown.
        await UiDispatcher.InvokeAsync(() =>
        {
            if (account.IsSignedIn)
            {
                RouteAfterAuthAsync(false);
                return;
            }
            ShowSignIn(false);
        });
    }
}
