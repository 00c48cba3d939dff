/*
 * Builds the task sections for the Inbox and All Tasks views, stamps per-row display state onto
 * task view models, and reacts to sidebar, access and account changes. Sections come from
 * TaskViews after local filtering; rows are then stamped with project name, color, permissions and
 * selection state, and AfterTaskRowsRebuilt prunes the selection and re-raises the derived
 * properties. Quick add parses the typed text, resolves a target project, creates the task and
 * reports the send outcome from a detached follow-up. Switching accounts tears down reminders,
 * sync, sign-in and entitlements before returning to the sign-in screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privabex.App.Logging;
using Privabex.App.Onboarding;
using Privabex.App.Models;
using Privabex.App.Services;
using BravelyAccount;
using BravelyAccount.Onboarding;
using Privabex.Sync.Models;
using Privabex.Sync.Parsing;

namespace Privabex.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, ITaskRowHost
{
    private static readonly TimeSpan EntitlementConfirmRetryDelay = TimeSpan.FromSeconds(2);

    public static IReadOnlyList<string> ExperienceAnchorIds { get; } =
        ExperienceAnchors.Required(PrivabexExperience.BuildSteps());

    private static readonly TimeSpan StreakCheckInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Tasks in friendship shared inboxes are dropped here, while tasks with no project id are
    /// kept. The own-inbox predicate compares ids ordinally and is false for every id when no own
    /// inbox exists.
    /// </summary>
    private IReadOnlyList<TaskSection> InboxSections(PrivabexDataService data, IReadOnlyList<TLTask> visible)
    {
        IReadOnlyList<Project> projects = data.Projects;
        string? ownInboxId = SharedInboxes.OwnInbox(projects)?.Id;
        ISet<string> friendship = SharedInboxes.FriendshipInboxIds(projects);
        return TaskViews.Inbox(
            visible.Where(t => string.IsNullOrEmpty(t.ProjectId) || !friendship.Contains(t.ProjectId)),
            InboxShowNoDate,
            HiddenFromInboxProjectIds(),
            _settings.Views.ToTodayFilter(),
            id => ownInboxId != null && string.Equals(id, ownInboxId, StringComparison.Ordinal));
    }

    /// <summary>
    /// False in two cases where every row already shares a context: All Tasks grouped by project,
    /// and the Inbox's "NEEDS FILING" section. Every other case shows the project on each row.
    /// </summary>
    private bool SpansProjects(TaskSection section) =>
        !(_selectedSection == SidebarSection.AllTasks && AllTasksGroupMode == AllTasksGroup.ByProject)
        && !(_selectedSection == SidebarSection.Inbox && section.Header == "NEEDS FILING");

    /// <summary>
    /// Besides returning sections, this updates AllTasksCountLine and raises its change
    /// notification. The Completed section is appended last, and only when it has at least one
    /// task.
    /// </summary>
    private IReadOnlyList<TaskSection> AllTasksSections(IReadOnlyList<TLTask> visible, DateTimeOffset now)
    {
        AllTasksResult result = TaskViews.AllTasks(visible, _settings.Views.ToAllTasksFilter(), now, id => _data?.ProjectName(id));
        AllTasksCountLine = result.CountLine;
        OnPropertyChanged(nameof(AllTasksCountLine));
        List<TaskSection> sections = result.Active.ToList();
        if (result.Completed.Count > 0)
        {
            sections.Add(new TaskSection(TaskViews.CompletedHeader(result.Completed.Count), TaskSectionKind.Completed, result.Completed));
        }
        return sections;
    }

    private void ToggleCompleted()
    {
        // The flag is saved before the refresh, so the rebuilt list reads the new expanded state.
        _settings.Views.AllTasksCompletedExpanded = !_settings.Views.AllTasksCompletedExpanded;
        _settings.Save();
        RefreshTaskList();
    }

    private void StampRow(TaskItemViewModel vm, TLTask task, IReadOnlyDictionary<string, Project> projectsById, bool spansProjects)
    {
        Project? project = null;
        if (!string.IsNullOrEmpty(task.ProjectId))
        {
            projectsById.TryGetValue(task.ProjectId, out project);
        }
        // A missing project yields null, either inbox kind yields "Inbox", and a blank project
        // name falls back to "Project".
        string? name = project == null
            ? null
            : project.IsSharedInbox || project.IsPersonalInbox
                ? "Inbox"
                : string.IsNullOrEmpty(project.Name) ? "Project" : project.Name;
        vm.ProjectName = name;
        // The label separates two null-name cases: a task with no project id reads "Inbox", while
        // a project id absent from projectsById reads "Project".
        vm.ProjectLabel = string.IsNullOrEmpty(task.ProjectId) ? "Inbox" : name ?? "Project";
        vm.ProjectColorHex = ProjectAppearance.HexForColor(project?.Color);
        vm.ShowProject = spansProjects;
        vm.Permissions = _data?.PermissionsForProject(task.ProjectId);
        // When Rows is null, row rights, expansion and the added-by label keep whatever values the
        // view model already had.
        TaskRowController? rows = Rows;
        if (rows != null)
        {
            vm.RowRights = rows.PermissionsFor(task);
            vm.IsExpanded = rows.IsExpanded(task.Id);
            vm.AddedByLabel = rows.AddedByFor(task);
        }
        vm.IsSelecting = Selection.IsSelecting;
        vm.IsSelected = Selection.Contains(task.Id);
    }

    private void AfterTaskRowsRebuilt()
    {
        // Selection is pruned against the current display order first, so the notifications below,
        // such as SelectAllLabel, see the pruned selection.
        Selection.Prune(DisplayOrder);
        OnPropertyChanged(nameof(InboxBadge));
        OnPropertyChanged(nameof(ShowsInboxBadge));
        OnPropertyChanged(nameof(InboxSegmentLabel));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyDetail));
        OnPropertyChanged(nameof(ShowsEmptyTips));
        OnPropertyChanged(nameof(EmptyIsInbox));
        OnPropertyChanged(nameof(IsInboxMode));
        OnPropertyChanged(nameof(IsTodayRow));
        OnPropertyChanged(nameof(ShowUpcoming));
        OnPropertyChanged(nameof(ShownStreak));
        OnPropertyChanged(nameof(ShowsStreakFlame));
        OnPropertyChanged(nameof(StreakFlameLabel));
        OnPropertyChanged(nameof(FriendRequestBanner));
        OnPropertyChanged(nameof(ShowsFriendRequestBanner));
        OnPropertyChanged(nameof(FilterProjects));
        OnPropertyChanged(nameof(SelectAllLabel));
    }

    private void OnTaskSectionChanged()
    {
        // Changing section leaves selection mode and collapses every expanded row.
        Selection.Exit();
        _rows?.CollapseAll();
        if (_selectedSection == SidebarSection.Stats && !_statsFromFlame)
        {
            // Only sidebar visits count here; a visit that came through the streak flame is
            // skipped.
            ViewsTelemetry.Track("stats_viewed", new Dictionary<string, object> { ["source"] = "sidebar" });
        }
        if (_selectedSection == SidebarSection.Stats)
        {
            OnPropertyChanged(nameof(StatsPage));
        }
    }

    private async Task OnAccessStateChangedAsync()
    {
        AccessStateKind kind = _account?.AccessState.Kind ?? default;
        // The session is refreshed only for a new grant, and _sessionMintedFor moves forward only
        // when that refresh succeeds, so a failed refresh is attempted again on the next change.
        if (GrantLandingRule.IsNewGrant(_sessionMintedFor, kind) && await RefreshEntitlementSessionAsync())
        {
            _sessionMintedFor = kind;
        }
        RaiseProState();

        BravelyAccountService? account = _account;
        // During the launch hold-up the access change triggers a restore and launch routing, and
        // returns before the landing rule is checked.
        if (IsLaunchHoldUp && account != null)
        {
            RestoreResult restore = await account.RestoreWithResultAsync(default);
            await RouteLaunchAsync(restore);
            return;
        }

        // EnterMainAsync runs only when the landing rule says to leave the current screen and the
        // landing entry can still be claimed.
        if (EntitlementLandingRule.LeavesTheScreen(Screen, _money?.Surface, _money?.Origin ?? default, _account?.AccessState.Kind ?? default)
            && TryClaimLandingEntry())
        {
            await EnterMainAsync();
        }
    }

    private async Task OnSwitchAccountAsync()
    {
        // The teardown runs in order; an exception stops the remaining steps, but the flow still
        // reaches sign-in.
        try
        {
            EndRemindersForAccount();
            if (_data != null)
            {
                await _data.StopAsync();
            }
            if (_account != null)
            {
                await _account.SignOutAsync(default);
            }
            if (_entitlements != null)
            {
                await _entitlements.LogOutAsync(default);
            }
            _analytics?.SetAppSessionToken(null);
        }
        catch (Exception ex)
        {
            AppLog.Warn("shell", "OnSwitchAccountAsync: sign-out or sync teardown faulted; routing to sign-in regardless.", ex);
        }
        await BindOnboardingAccountAsync();
        // ShowSignIn runs through the UI dispatcher because this method may resume off the UI
        // thread.
        await UiDispatcher.InvokeAsync(() => ShowSignIn(false));
    }

    public async Task<bool> QuickAddAsync()
    {
        // Returns false before touching any state when the data or task service is missing or the
        // input is blank.
        if (_data == null || _tasksSvc == null || string.IsNullOrWhiteSpace(_quickAddText))
        {
            return false;
        }

        string source = TakeQuickAddSource();
        bool smart = SmartInputEnabled;
        NLParseResult parsed;
        // With smart input on, a parser exception falls back to the trimmed text as the title;
        // with it off, no date, priority or recurrence is extracted.
        if (smart)
        {
            try
            {
                parsed = NLParser.Parse(_quickAddText, null, QuickAddSkipping);
            }
            catch (Exception ex)
            {
                AppLog.Warn("tasks", "QuickAddAsync: NL parse failed; adding the task with its title as typed.", ex);
                parsed = new NLParseResult { Title = _quickAddText.Trim() };
            }
        }
        else
        {
            parsed = new NLParseResult { Title = _quickAddText.Trim() };
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A pinned project that is no longer valid is cleared first, so Resolve sees no stale pin.
        if (HasQuickAddProject && !QuickAddTargets.IsPinValid(_quickAddProjectId, _data.Projects, CanAddToProject))
        {
            ClearQuickAddProject();
        }
        // The project named in the text is only considered in smart mode.
        QuickAddTarget target = QuickAddTargets.Resolve(_quickAddProjectId, smart ? parsed.ProjectQuery : null, _data.Projects, CanAddToProject);
        if (target.Kind == QuickAddTargetKind.Refuse)
        {
            ShowTaskNotice("You don't have permission to add tasks to this project.");
            return false;
        }

        // A Create target makes a new project from the parsed name and files the task there.
        string? projectId = target.Kind == QuickAddTargetKind.Create ? CreateQuickAddProject(target.NewProjectName) : target.ProjectId;
        // SortOrder equals the project's current task count, so with three tasks already there the
        // new one gets 3 and lands last. Only tasks in a project get a kanban column.
        var task = new TLTask
        {
            Id = Guid.NewGuid().ToString(),
            Title = string.IsNullOrWhiteSpace(parsed.Title) ? _quickAddText.Trim() : parsed.Title,
            DueDate = parsed.DueDate,
            DueTime = parsed.DueTime,
            Priority = parsed.Priority,
            ProjectId = projectId,
            RecurringRule = parsed.RecurringRule,
            IsCompleted = false,
            CreatedAt = now,
            UpdatedAt = now,
            SortOrder = _data.TasksForProject(projectId).Count,
            KanbanColumn = projectId != null ? "todo" : null,
        };

        // The service is captured so the follow-up reports against this instance even if _data
        // changes meanwhile.
        PrivabexDataService data = _data;
        Task<bool> create = _tasksSvc.CreateAsync(task, default);
        // A create that already finished is checked now: a fault shows a notice and a false result
        // returns quietly, both keeping the draft. A still-pending create is treated as saved, and
        // its outcome is handled by FollowSendAsync.
        if (create.IsCompleted)
        {
            bool saved;
            try
            {
                saved = await create;
            }
            catch (Exception ex)
            {
                AppLog.Warn("tasks", "QuickAdd task save failed; preserving draft input.", ex);
                ShowTaskNotice("Couldn't add the task — try again.");
                return false;
            }
            if (!saved)
            {
                return false;
            }
        }

        // When the Inbox explanation was shown, the Inbox toast is skipped.
        bool explained = MaybeExplainInbox(task);
        // Deliberately not awaited; it watches the send after the method returns.
        _ = FollowSendAsync();
        _analytics?.Track("quick_add_used", null);
        _analytics?.Track("task_created", WithQuickAddSource(new Dictionary<string, object>
        {
            ["has_due_date"] = parsed.DueDate.HasValue,
            ["has_recurrence"] = parsed.RecurringRule != null,
            ["has_project"] = projectId != null,
        }, source));
        if (!explained)
        {
            ShowInboxToastIfDue(task);
        }
        // The bar is reset only on this success path, so every failed add leaves the typed text in
        // place.
        ResetQuickAddBar();
        FireFirstTaskSignal();
        return true;

        async Task FollowSendAsync()
        {
            try
            {
                await create;
            }
            catch (Exception ex)
            {
                AppLog.Warn("tasks", "QuickAdd: the saved task's send faulted; it stays queued.", ex);
            }
            // The notice is computed even after a faulted send, from the sync status and last
            // rejection at that moment.
            string? notice = TaskWriteNotice.AfterSavedAdd(data.SyncStatus, data.LastRejectionStatus);
            if (notice != null)
            {
                ShowTaskNotice(notice);
                // The refused-write event is matched by the exact notice text.
                if (notice == "Not syncing right now. We couldn't confirm your access.")
                {
                    _analytics?.Track("shared_write_refused", new Dictionary<string, object> { ["action"] = "add", ["tree"] = "own" });
                }
            }
        }
    }
}
