/*
 * Turns the data and task services' state into bindable properties for sharing permissions, the
 * quick-add bar, the sync status strip, undo and the inbox heading. Refusal events from the
 * services and from sync become a single permission notice, which is set through
 * UiDispatcher.Post. Quick-add edits update a parse tracker and a set of dismissed matches, and
 * each parse becomes a chip strip that is published only when it differs from the current one. The
 * sync strip is rebuilt from _syncStatus, and all of its properties are raised together. WireViews
 * connects the data service's undo, snapshot and friend-request events to UI refreshes, and it can
 * be called again for a new data service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privabex.App.Logging;
using Privabex.Sync.Models;
using Privabex.Sync.Parsing;
using Privabex.Sync.Sync;
using Privabex.App.Services;

namespace Privabex.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ViewModelBase, ITaskRowHost
    {
        /// <summary>
        /// An empty string counts as no notice, just like null.
        /// </summary>
        public bool HasPermissionNotice => !string.IsNullOrEmpty(_permissionNotice);

        /// <summary>
        /// The command is created on first access and then reused; running it clears the notice,
        /// and it can always run.
        /// </summary>
        public RelayCommand DismissPermissionNoticeCommand => _dismissPermissionNotice
            ??= new RelayCommand(() => PermissionNotice = null, () => true);

        /// <summary>Shows the refusal notice for a shared write and records which action was refused.</summary>
        public void ShowPermissionDenied(RefusedWriteMessage.Refusal refusal)
        {
            // Only refusals that name an action are tracked, and nothing is tracked while no data
            // service is loaded; the message is shown in either case.
            if (!string.IsNullOrEmpty(refusal.Action))
            {
                _data?.TrackSharing("shared_write_refused", new Dictionary<string, object?> { ["action"] = refusal.Action, ["tree"] = "shared" });
            }

            ShowPermissionNotice(refusal.Message);
        }

        private void ShowPermissionNotice(string message)
        {
            // A blank message is ignored, so it never replaces a notice that is already showing.
            if (string.IsNullOrEmpty(message)) { return; }
            // The property is set inside a post to the UI dispatcher rather than directly,
            // whichever thread raised the refusal.
            UiDispatcher.Post(() => PermissionNotice = message);
        }

        /// <summary>Wire the data service's telemetry through to the analytics service and route the services' permission refusals into the notice.</summary>
        private void WireSharing(PrivabexDataService data, TaskService tasks, NoteService notes, TemplateService? templates = null)
        {
            // _analytics is captured when wiring happens, so the sink keeps using that instance;
            // when it is null, telemetry is dropped.
            var analytics = _analytics;
            data.AnalyticsSink = (name, properties) => analytics?.Track(name, properties);
            // Removing a handler that was never attached has no effect.
            tasks.WriteRefused -= ShowTaskNotice;
            tasks.PermissionRefused += ShowPermissionDenied;
            notes.PermissionRefused += ShowPermissionDenied;
            if (templates is not null) { templates.PermissionRefused += ShowPermissionDenied; }
            data.SharedWriteRefused += ShowPermissionDenied;
        }

        /// <summary>
        /// Starts from every task, shared ones included, and applies the current filter, the
        /// no-date setting and the hidden project ids.
        /// </summary>
        private IReadOnlyList<TLTask> InboxWithOwnSharedInbox()
            => SharedInboxes.BuildInbox(_data.AllTasksIncludingShared, _filter, InboxShowNoDate, HiddenFromInboxProjectIds(), _data.Projects);

        /// <summary>Adds the shared-list sections beneath the inbox rows, each task wearing its project's permissions.</summary>
        private void AppendFriendshipInboxSections()
        {
            // Takes a local copy of _data so the whole loop works against one service, and adds
            // nothing while none is loaded.
            var data = _data;
            if (data is null) { return; }
            foreach (var section in SharedInboxes.FriendshipSections(
                data.Projects, data.TasksForProject, data.SharedProjects, data.Friends, data.IsCallerUid, _filter))
            {
                // Only the first row of each section is marked as a group start, which gives one
                // header per section; a section with no tasks adds no rows.
                var first = true;
                foreach (var task in section.Tasks)
                {
                    // Each row carries the permissions of its own task's project rather than one
                    // set for the whole section.
                    Tasks.Add(new TaskItemViewModel(task, OnRowToggleComplete, OnRowOpen, OnRowDelete) { ProjectLabel = "Inbox", GroupLabel = section.Header, IsGroupStart = first, Permissions = data.PermissionsForProject(task.ProjectId) });
                    first = false;
                }
            }
        }

        /// <summary>Wear a task's sharing onto its editor: its permissions (none for a new task), its list's members, and the destinations a move may pick.</summary>
        private void ApplySharingTo(TaskEditViewModel editor, TLTask task, bool isNew)
        {
            var data = _data; var tasks = _tasksSvc;
            if (data is null || tasks is null) { return; }
            // A new task gets null permissions, while its members and move destinations still come
            // from its project id.
            editor.ConfigureSharing(isNew ? null : tasks.PermissionsFor(task), data.MembersForProject(task.ProjectId), data.DestinationProjects(task.ProjectId));
        }

        /// <summary>Rebuilds the open editor's sharing for the current permissions; when they changed, tells the person and reopens the editor.</summary>
        private void RefreshEditorSharing()
        {
            // Applies only to an open editor for an existing task while the task service is
            // present.
            if (ActiveTaskEditor is not TaskEditViewModel open || open.IsNew || _tasksSvc is not { } tasks) { return; }
            // Goes on only when UpdatePermissions reports true; otherwise the editor is left as it
            // is.
            if (!open.UpdatePermissions(tasks.PermissionsFor(open.Model))) { return; }

            ShowPermissionNotice("You no longer have permission to edit tasks in this project.");
            // Reopens the editor with the data service's current copy of the task, and falls back
            // to the editor's own model when the task can no longer be found.
            var task = _data?.LocateTask(open.Model.Id)?.Task ?? open.Model;
            OpenTaskEditor(task, isNew: false);
        }

        /// <summary>The lists offered as a task's move targets; none when the task's list does not allow moving.</summary>
        public IReadOnlyList<Project> MoveTargets(TLTask task)
        {
            var data = _data; var tasks = _tasksSvc;
            if (data is null || tasks is null) { return System.Array.Empty<Project>(); }

            // When the gate refuses MoveToProject for the task's permissions, the caller gets no
            // targets at all.
            if (!SharedPermissionGate.Allows(SharedControl.MoveToProject, tasks.PermissionsFor(task))) { return System.Array.Empty<Project>(); }

            return data.DestinationProjects(task.ProjectId);
        }

        /// <summary>Partition a bulk write by the permissions of each task's list, naming the list where it is shared.</summary>
        public SharedPermissionGate.BulkPartition PartitionForBulk(IEnumerable<TLTask> tasks, BulkAction action)
        {
            var data = _data;
            // DateTimeOffset.Now is read once, so every task in one call is judged against the
            // same instant.
            return SharedPermissionGate.Partition(tasks, action, task =>
            {
                // While no data service is loaded, each task is partitioned with a null name and
                // null permissions.
                if (data is null) { return (null, null); }
                var permissions = data.PermissionsForProject(task.ProjectId);
                // The project name is looked up only for projects that have permissions, so lists
                // that are not shared stay unnamed.
                var name = permissions is null ? null
                    : data.Projects.FirstOrDefault(p => string.Equals(p.Id, task.ProjectId, StringComparison.Ordinal))?.Name;
                return (name, permissions);
            }, DateTimeOffset.Now);
        }

        /// <summary>
        /// Uses the same notice as permission refusals, so a blank message leaves any current
        /// notice in place.
        /// </summary>
        public void ShowBulkSkipped(string message) => ShowPermissionNotice(message);

        /// <summary>The enclosing list's permissions for one task.</summary>
        public SharingPermissions? PermissionsForTask(TLTask task) => _data?.PermissionsForProject(task.ProjectId);

        /// <summary>The share sheet for the inbox. Null when nothing is loaded.</summary>
        public ShareProjectViewModel? CreateShareInbox()
        {
            var data = _data;
            if (data is null) { return null; }
            return ShareProjectViewModel.ForInbox(data);
        }

        /// <summary>The quick-add bar's chip strip, derived once per parse.</summary>
        public IReadOnlyList<QuickAddChip> QuickAddChips => _quickAddChips;
        public bool HasQuickAddChips => _quickAddChips.Count > 0;
        public bool QuickAddHasContent => _quickAddHasContent;

        /// <summary>
        /// Combines the tracker's broken keywords with the dismissed matches; RefreshProjectTagRows
        /// passes the result to NLParser.Parse as its skipped ranges.
        /// </summary>
        private IReadOnlyCollection<string> QuickAddSkipping
            => SmartInputBar.Skipping(_quickAddTracker.BrokenKeywords, _quickAddDismissed);

        public void DismissQuickAddChip(QuickAddChip chip)
        {
            // Chips that are null or have no matched text are ignored.
            if (chip is null || string.IsNullOrEmpty(chip.MatchedText)) { return; }
            // Add returns false when this text is already dismissed, so a repeat dismissal neither
            // logs again nor parses again.
            if (!_quickAddDismissed.Add(chip.MatchedText)) { return; }
            _analytics?.Track("smart_input_chip_dismissed", new Dictionary<string, object?>
            {
                ["category"] = chip.AnalyticsCategory,
                ["surface"] = QuickAddSurface
            });
            // Parses again so the strip drops the dismissed chip.
            UpdateQuickAddPreview();
        }

        private void OnQuickAddEdited(string oldText, string newText)
        {
            // Clearing depends on the text, so it is raised on every edit, whether smart input is
            // on or off.
            OnPropertyChanged(nameof(CanClearQuickAdd));
            // With smart input off, the tracker and the dismissals are reset, so turning it back
            // on starts from a fresh state.
            if (!SmartInputEnabled)
            {
                _quickAddTracker.Reset();
                _quickAddDismissed.Clear();
                return;
            }
            // The dismissed set is pruned against the new text before the tracker processes the
            // change, and the tracker then receives the pruned set.
            SmartInputBar.PruneDismissed(_quickAddDismissed, newText);
            _quickAddTracker.ProcessTextChange(oldText, newText, _quickAddDismissed);
        }

        /// <summary>Publish a new quick-add parse's derived state, notifying only on actual changes.</summary>
        private void SetQuickAddParse(NLParseResult parsed)
        {
            // The chip text follows the 24-hour preference.
            var chips = SmartInputBar.Chips(parsed, TimeFormatting.Use24Hour);
            var hadChips = _quickAddChips.Count > 0;
            // The chips are compared element by element, so an identical strip raises nothing.
            if (!chips.SequenceEqual(_quickAddChips))
            {
                _quickAddChips = chips;
                OnPropertyChanged(nameof(QuickAddChips));
                // This is raised only when the strip changes between empty and non-empty; going
                // from 0 to 2 chips raises it, but going from 2 to 3 does not.
                if (hadChips != chips.Count > 0) { OnPropertyChanged(nameof(HasQuickAddChips)); }
            }
            // A null parse counts as having no content.
            var hasContent = parsed?.HasNLContent ?? false;
            if (hasContent != _quickAddHasContent) { _quickAddHasContent = hasContent; OnPropertyChanged(nameof(QuickAddHasContent)); }
        }

        public void RefreshQuickAddChips() => UpdateQuickAddPreview();

        /// <summary>Whether the bar holds anything the clear button should clear — text or a pinned project.</summary>
        public bool CanClearQuickAdd => !string.IsNullOrEmpty(_quickAddText) || HasQuickAddProject;

        /// <summary>The bar's clear button: clears the typed text and drops a quick-add project pin.</summary>
        public void ClearQuickAdd()
        {
            // CanClearQuickAdd is raised here after the reset, in addition to any raising the
            // reset triggers through the pin.
            ResetQuickAddBar();
            OnPropertyChanged(nameof(CanClearQuickAdd));
        }

        private void ResetQuickAddBar()
        {
            // Parse tracking and dismissals are cleared together with the text and the pin, so the
            // next typing starts from a clean state.
            _quickAddTracker.Reset();
            _quickAddDismissed.Clear();
            QuickAddText = "";
            ClearQuickAddProject();
        }

        /// <summary>Whether the quick-add popup is open; the bar then logs its surface as "tray".</summary>
        public bool IsQuickAddPopupOpen { get; set; }

        /// <summary>
        /// This value becomes the "surface" property on quick-add analytics events.
        /// </summary>
        private string QuickAddSurface => IsQuickAddPopupOpen ? "tray" : SmartInputBar.Surface(_selectedSection);

        /// <summary>
        /// The check uses the permissions of the project's own list, looked up by its id.
        /// </summary>
        private bool CanAddToProject(Project project) => SharedPermissionGate.CanAdd(_data?.PermissionsForProject(project.Id));

        /// <summary>
        /// Rebuilt on each read from the current projects and their permissions.
        /// </summary>
        public IReadOnlyList<QuickAddTargetOption> QuickAddTargetOptions => QuickAddTargets.PickerOptions(_data?.Projects, CanAddToProject);

        public string? QuickAddProjectId => _quickAddProjectId;

        public string QuickAddProjectEmoji
        {
            get
            {
                // With no pin, or a pinned id that matches no project, a null icon is passed to
                // EmojiForIcon.
                var id = _quickAddProjectId;
                var icon = id is null
                    ? null
                    : _data?.Projects.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal))?.Icon;
                return ProjectAppearance.EmojiForIcon(icon);
            }
        }

        public string QuickAddProjectRemoveLabel => SmartInputBar.DontAddTo(_quickAddProjectName);

        /// <summary>
        /// Every property that depends on the pin is raised together; CanClearQuickAdd is included
        /// because a pin alone makes clearing possible.
        /// </summary>
        private void OnQuickAddPinChanged()
        {
            OnPropertyChanged(nameof(QuickAddProjectId));
            OnPropertyChanged(nameof(QuickAddProjectEmoji));
            OnPropertyChanged(nameof(QuickAddProjectRemoveLabel));
            OnPropertyChanged(nameof(CanClearQuickAdd));
        }

        /// <summary>Pins the chosen project when it is one the person may add to; an empty id clears the pin.</summary>
        public void ChooseQuickAddTarget(string? projectId)
        {
            // Null or empty clears the pin.
            if (string.IsNullOrEmpty(projectId)) { ClearQuickAddProject(); return; }
            // Only projects the person may add to are searched, matching the id with ordinal
            // comparison.
            var project = QuickAddTargets.Addable(_data?.Projects, CanAddToProject)
                .FirstOrDefault(p => string.Equals(p.Id, projectId, StringComparison.Ordinal));
            // An id that is unknown or may not be added to is ignored, and the current pin stays.
            if (project is null) { return; }
            // A project with a null name is pinned with an empty name.
            PinQuickAddProject(project.Id, project.Name ?? string.Empty);
        }

        /// <summary>After a reconcile, a pin whose list disappeared or can no longer be added to is cleared.</summary>
        private void RevalidateQuickAddBar()
        {
            // With no data service loaded, nothing is revalidated and the options are not raised.
            if (_data is null) { return; }
            // A pin is cleared when its list is gone or can no longer be added to.
            if (HasQuickAddProject && !QuickAddTargets.IsPinValid(_quickAddProjectId, _data.Projects, CanAddToProject))
            {
                ClearQuickAddProject();
            }
            var enabled = SmartInputEnabled;
            // When smart input was turned on or off since the last check, the whole preview is
            // rebuilt; otherwise only the project suggestions are refreshed against the new
            // project list.
            if (enabled != _smartInputWasEnabled)
            {
                _smartInputWasEnabled = enabled;
                UpdateQuickAddPreview();
            }
            else
            {
                RefreshProjectTagRows();
            }
            // The target options are raised after every reconcile, because projects or their
            // permissions may have changed.
            OnPropertyChanged(nameof(QuickAddTargetOptions));
        }

        private void RefreshProjectTagRows()
        {
            // Blank text, or smart input turned off, leaves the suggestions untouched.
            if (string.IsNullOrWhiteSpace(_quickAddText) || !SmartInputEnabled) { return; }
            var dismissed = _projectTagDismissedFor;
            // When suggestions were dismissed for exactly this text, they stay hidden.
            if (dismissed != null && string.Equals(dismissed, _quickAddText)) { return; }
            string? query;
            // A parse that throws leaves the current suggestions in place.
            try { query = NLParser.Parse(_quickAddText, skippedRanges: QuickAddSkipping).ProjectQuery; }
            catch { return; }
            if (query is null) { return; }
            var rows = ProjectTagAutocomplete.Suggestions(query, _data?.Projects, CanAddToProject);
            // Suggestions are replaced only when the rows actually differ.
            if (!rows.SequenceEqual(_projectTagSuggestions))
            {
                SetProjectTagSuggestions(rows);
            }
        }

        public bool InboxToastVisible
        {
            get => _inboxToastVisible;
            private set => SetField(ref _inboxToastVisible, value);
        }

        public void DismissInboxToast()
        {
            // The exchange takes the timer out and clears the field in one step; cancelling it
            // stops its continuation from hiding the toast later.
            Interlocked.Exchange(ref _inboxToastTimer, null)?.Cancel();
            UiDispatcher.Post(() => InboxToastVisible = false);
        }

        /// <summary>Shows the toast and starts its timer; a newer toast cancels the previous timer.</summary>
        private void ShowInboxToastNow()
        {
            // Each time the toast is shown it gets its own token source, which replaces and
            // cancels any earlier one.
            var timer = new CancellationTokenSource();
            Interlocked.Exchange(ref _inboxToastTimer, timer)?.Cancel();
            UiDispatcher.Post(() => InboxToastVisible = true);
            // The continuation runs on the default scheduler and posts the hide. It hides only
            // when this timer is still the current one, so a timer that finished just as a newer
            // toast replaced it, or after a dismissal, does nothing.
            _ = Task.Delay(InboxToast.VisibleFor, timer.Token).ContinueWith(
                t => { if (!t.IsCanceled) UiDispatcher.Post(() => { if (ReferenceEquals(Volatile.Read(in _inboxToastTimer), timer)) InboxToastVisible = false; }); },
                TaskScheduler.Default);
        }

        private void ShowInboxToastIfDue(TLTask added)
        {
            // Whether the inbox is showing is passed on so ShouldShow can take it into account.
            var inInbox = _selectedSection == SidebarSection.Inbox;
            if (InboxToast.ShouldShow(true, added.ProjectId, added.DueDate, ShowInboxToast, inInbox, ExperienceRunning))
            {
                ShowInboxToastNow();
            }
        }

        /// <summary>
        /// Tips appear only in Today, and only when the sync status can vouch that the list is
        /// really empty.
        /// </summary>
        public bool ShowTodayTips => _selectedSection == SidebarSection.Today && !_syncStatus.CannotVouchForEmptiness;

        public void TrackSmartInputReferenceOpened()
        {
            _analytics?.Track("smart_input_reference_opened", new Dictionary<string, object?> { ["from"] = "settings" });
        }

        public Task<bool> SubmitQuickAddAsync()
        {
            // When a quick add is not allowed, this returns an already-completed false without
            // trying to add.
            if (!CanQuickAdd) { return Task.FromResult(false); }
            return QuickAddAsync();
        }

        public event Action? SyncStripChanged;

        public bool IsSyncStripVisible => _strip.IsVisible;
        public string SyncStripText => _strip.Text;
        public bool SyncStripShowsRetry => _strip.ShowsRetry;
        public bool SyncStripShowsDiscard => _strip.ShowsDiscard;
        public bool SyncStripIsWarning => _strip.IsWarning;
        /// <summary>
        /// The label and the enabled state both follow _syncRetrying, which RetrySyncAsync sets
        /// around its work.
        /// </summary>
        public string SyncStripRetryLabel => _syncRetrying ? "Trying…" : "Try again";
        public bool SyncStripRetryEnabled => !_syncRetrying;
        public string SyncStripDiscardLabel => "Discard";
        public string SyncDiscardConfirmTitle => SyncStrip.DiscardTitle(_syncStatus.BlockedCount);
        public string SyncDiscardConfirmMessage => SyncStrip.DiscardMessage(_syncStatus.BlockedCount);

        /// <summary>
        /// The command can run only while no retry is in progress and the strip offers a retry;
        /// RaiseSyncStrip re-queries this.
        /// </summary>
        public RelayCommand SyncRetryCommand => _syncRetryCommand
            ??= new RelayCommand(RetrySyncAsync, () => !_syncRetrying && _strip.ShowsRetry);

        private void UpdateSyncStrip()
        {
            // The current status is reported to NoteAccountLoaded before the strip is rebuilt from
            // it.
            NoteAccountLoaded(_syncStatus);
            var next = SyncStrip.ForStatus(_syncStatus, AccessRefreshFailed);
            var previous = _strip;
            // An unchanged strip raises nothing.
            if (next == previous) { return; }
            _strip = next;
            // A "shown" event is logged only when a visible strip changes its kind or reason. A
            // change in count alone, with the same kind and reason, still raises the properties
            // but logs nothing.
            if (next.IsVisible && (next.Kind != previous.Kind || next.Reason != previous.Reason))
            {
                _analytics?.Track("sync_strip_shown", new Dictionary<string, object?>
                {
                    ["state"] = SyncStrip.StateValue(next.Kind),
                    ["reason"] = SyncStrip.ReasonValue(next.Reason)
                });
            }
            RaiseSyncStrip();
        }

        private void RaiseSyncStrip()
        {
            // Every strip property is raised together because they all come from the same _strip
            // value.
            OnPropertyChanged(nameof(IsSyncStripVisible));
            OnPropertyChanged(nameof(SyncStripText));
            OnPropertyChanged(nameof(SyncStripShowsRetry));
            OnPropertyChanged(nameof(SyncStripShowsDiscard));
            OnPropertyChanged(nameof(SyncStripIsWarning));
            OnPropertyChanged(nameof(SyncStripRetryLabel));
            OnPropertyChanged(nameof(SyncStripRetryEnabled));
            OnPropertyChanged(nameof(SyncDiscardConfirmTitle));
            OnPropertyChanged(nameof(SyncDiscardConfirmMessage));
            // Lets the retry command re-query whether it can run.
            _syncRetryCommand?.RaiseCanExecuteChanged();
            // An exception from a subscriber is swallowed, so it cannot break the strip update.
            try { SyncStripChanged?.Invoke(); }
            catch { }
        }

        /// <summary>The strip's retry: requeues parked changes when they were not sent, otherwise refreshes the entitlement session.</summary>
        private async Task RetrySyncAsync()
        {
            var data = _data;
            if (data is null || _syncRetrying) { return; }
            // The strip is captured at the moment of the tap; this choice of branch and the
            // analytics both refer to it, even if the strip changes during the await.
            var asked = _strip;
            // The flag blocks a second retry while this one runs; the posted raise shows "Trying…"
            // and disables the button.
            _syncRetrying = true;
            UiDispatcher.Post(RaiseSyncStrip);
            try
            {
                if (asked.Kind == SyncStripKind.NotSent)
                {
                    // ConfigureAwait(false) lets the code after this resume off the UI thread,
                    // which is why the final update is posted.
                    await data.RequeueParkedAsync(CancellationToken.None).ConfigureAwait(false);
                }
                else
                {
                    await RefreshEntitlementSessionAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // A failure is logged and not rethrown, and the strip is still refreshed
                // afterwards.
                AppLog.Warn("sync", "The strip's retry faulted; the changes stay saved on this computer.", e);
            }
            finally
            {
                // Cleared in finally, so a retry that faults can still be tried again.
                _syncRetrying = false;
            }
            UiDispatcher.Post(() =>
            {
                UpdateSyncStrip();
                RaiseSyncStrip();
                _analytics?.Track("sync_retry_tapped", new Dictionary<string, object?>
                {
                    ["state"] = SyncStrip.StateValue(asked.Kind),
                    ["reason"] = SyncStrip.ReasonValue(asked.Reason),
                    ["result"] = !_strip.IsVisible && !AccessRefreshFailed ? "cleared" : "still_failing"
                });
            });
        }

        public void DiscardParkedChanges()
        {
            var data = _data;
            if (data is null) { return; }
            var discarded = data.DiscardParked();
            // Analytics are logged only when something was discarded, and they report a count
            // bucket rather than the exact number.
            if (discarded > 0)
            {
                _analytics?.Track("sync_changes_discarded", new Dictionary<string, object?> { ["count_bucket"] = SyncStrip.CountBucket(discarded) });
            }
        }

        private void OnChangesRefused(IReadOnlyList<SyncOp> refused)
        {
            string? message = null;
            // Each refused operation that maps to an action is tracked separately, and the notice
            // uses the message of the last one. For example, with three refused operations of
            // which two map to actions, two events are logged and the second action's message is
            // shown.
            foreach (var op in refused)
            {
                if (WriteRefusalCopy.ActionFor(op) is { } action)
                {
                    message = WriteRefusalCopy.MessageFor(action);
                    _analytics?.Track("shared_write_refused", new Dictionary<string, object?>
                    {
                        ["action"] = WriteRefusalCopy.AnalyticsValue(action),
                        ["tree"] = "shared"
                    });
                }
            }
            // At most one notice is shown per batch, and none when no operation mapped to an
            // action.
            if (message != null) { ShowTaskNotice(message); }
        }

        public Action<Action>? AskBeforeDiscardingTaskEdits { get; set; }

        private void WireViews(PrivabexDataService data, TaskService tasks)
        {
            var analytics = _analytics;
            // With no analytics service, the sink is null and views telemetry goes nowhere.
            ViewsTelemetry.Sink = analytics is null ? null : (name, props) => analytics.Track(name, props);
            // The handler is removed from the previous undo stack before the new one is attached,
            // so switching data services does not leave the old stack driving OnUndoChanged.
            if (_undoWatched is not null) { _undoWatched.Changed -= OnUndoChanged; }
            _undoWatched = data.Undo;
            _undoWatched.Changed += OnUndoChanged;
            // _rowsFor records which data service the controller belongs to; Rows hides the
            // controller once _data points to a different service.
            _rows = new TaskRowController(data, tasks, t => OpenTaskEditor(t, false));
            _rowsFor = data;
            // These are two separate handlers: one refreshes the task list and the other refreshes
            // the calendar, and each is posted to the UI dispatcher.
            _rows.ExpandedChanged += () => UiDispatcher.Post(RefreshTaskList);
            _rows.ExpandedChanged += () => UiDispatcher.Post(() => _calendar?.Refresh());
            data.SnapshotUpdated += () => UiDispatcher.Post(() =>
            {
                _calendar?.Refresh();
                OnPropertyChanged(nameof(StatsPage));
            });
            _rows.PickDateRequested += t => UiDispatcher.Post(() => PickDateRequested?.Invoke(t));
            data.FriendRequestsChanged += () => UiDispatcher.Post(() =>
            {
                OnPropertyChanged(nameof(FriendRequestBanner));
                OnPropertyChanged(nameof(ShowsFriendRequestBanner));
            });
            // Setting this to MinValue makes the next streak check treat the last check as long
            // ago.
            _streakCheckedAt = DateTimeOffset.MinValue;
            // The selection handler is attached only once, however many times the views are wired.
            if (!_selectionWired)
            {
                Selection.Changed += OnSelectionChanged;
                _selectionWired = true;
            }
            // Rows and the undo properties are raised so bindings pick up the new controller and
            // the new undo stack.
            OnPropertyChanged(nameof(Rows));
            OnUndoChanged();
        }

        internal void AttachForViewsTests(PrivabexDataService data, TaskService tasks)
        {
            // Sets the services directly and wires only the views, without any of the other
            // wiring.
            _data = data;
            _tasksSvc = tasks;
            WireViews(data, tasks);
        }

        public TaskRowController? Rows => _rows is null || !ReferenceEquals(_rowsFor, _data) ? null : _rows;

        public event Action<TLTask>? PickDateRequested;

        /// <summary>
        /// These read the current data service's undo stack and are null, false or false while none
        /// is loaded.
        /// </summary>
        public string? UndoMessage => _data?.Undo.VisibleMessage;
        public bool IsUndoVisible => _data?.Undo.HasEntries ?? false;
        public bool UndoShowsAll => _data?.Undo.ShowsUndoAll ?? false;
        public string UndoLabel => "Undo";
        public string UndoAllLabel => "Undo All";

        public void Undo()
        {
            var data = _data;
            // The undo task is started and not awaited.
            if (data is not null) { _ = data.Undo.UndoLastAsync(); }
        }

        public void UndoAll()
        {
            var data = _data;
            if (data is not null) { _ = data.Undo.UndoAllAsync(); }
        }

        public event Action<string?>? UndoChanged;

        private void OnUndoChanged()
        {
            // Runs on the UI dispatcher. An exception from an UndoChanged subscriber is swallowed,
            // and subscribers receive the current visible message.
            UiDispatcher.Post(() =>
            {
                OnPropertyChanged(nameof(UndoMessage));
                OnPropertyChanged(nameof(IsUndoVisible));
                OnPropertyChanged(nameof(UndoShowsAll));
                try { UndoChanged?.Invoke(UndoMessage); }
                catch { }
            });
        }

        public bool IsInboxMode => _selectedSection == SidebarSection.Inbox;

        /// <summary>
        /// True for Today, Upcoming and Inbox.
        /// </summary>
        public bool IsTodayRow => _selectedSection is SidebarSection.Today or SidebarSection.Upcoming or SidebarSection.Inbox;

        public bool ShowUpcoming
        {
            get => _data?.SyncedSettings?.ShowUpcomingTasks ?? false;
            set
            {
                // A value that is already set, or a missing data service, makes the setter do
                // nothing.
                if (ShowUpcoming == value || _data is not { } data) { return; }
                // The settings write is started and not awaited, and the property is raised and
                // the list refreshed right away.
                _ = data.UpdateRoamingSettingsAsync(s => s.ShowUpcomingTasks = value, CancellationToken.None);
                OnPropertyChanged(nameof(ShowUpcoming));
                RefreshTaskList();
            }
        }

        public int InboxBadge
        {
            get
            {
                var data = _data;
                if (data is null) { return 0; }
                // Recomputed on every read. InboxSegmentLabel reads it twice, so a badge of 3
                // gives "Inbox 3".
                return TaskViews.InboxBadge(data.VisibleTasks, InboxShowNoDate, HiddenFromInboxProjectIds(), null);
            }
        }

        public bool ShowsInboxBadge => InboxBadge > 0;

        public string InboxSegmentLabel => InboxBadge <= 0 ? "Inbox" : $"Inbox {InboxBadge}";

        public string TodayLongDate => LongDate(DateTime.Now, CultureInfo.CurrentCulture);

        /// <summary>The heading's long date; English cultures get an ordinal day ("1st", "22nd", "13th").</summary>
        public static string LongDate(DateTime day, CultureInfo culture)
        {
            // The format gives the weekday name, a comma, and the month name followed by a space,
            // and the day number is appended to it.
            var prefix = day.ToString("dddd, MMMM ", culture);
            if (!culture.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase))
            {
                // Cultures that are not English get the day number as plain culture digits with no
                // suffix.
                return prefix + day.Day.ToString(culture);
            }
            var dayNumber = day.Day;
            // Days 11, 12 and 13 take "th" because of the %100 check; otherwise the last digit
            // decides. So 1 gives "st", 22 gives "nd", 23 gives "rd" and 13 gives "th".
            var suffix = dayNumber % 100 is >= 11 and <= 13
                ? "th"
                : (dayNumber % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
            // English days use invariant digits, so the suffix always follows ASCII numerals.
            return prefix + dayNumber.ToString(CultureInfo.InvariantCulture) + suffix;
        }

        public void SetInboxMode(bool inbox)
        {
            var section = inbox ? SidebarSection.Inbox : SidebarSection.Today;
            // Choosing the section that is already showing changes nothing.
            if (_selectedSection == section) { return; }
            // A new empty-state index is drawn on each switch, before the section is shown.
            _emptyStateIndex = EmptyStates.Draw(null);
            ShowSection(section);
            OnPropertyChanged(nameof(IsInboxMode));
        }
    }
}
