using Privabex.App.Logging;
using Privabex.Sync;
using Privabex.Sync.Models;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Privabex.Sync.Sync;

namespace Privabex.App.Services;

/// <summary>
/// The task write APIs, as the spec's TaskService names them - each call
/// builds the <see cref="SyncOp"/>s in <see cref="TaskOps"/> and hands them to
/// <see cref="PrivabexDataService.MutateAsync"/>.
/// </summary>
public sealed partial class TaskService
{
    /// <summary>
    /// The copy for a refused add to a shared list - moving a task INTO a shared
    /// list counts as an add.
    /// </summary>
    public const string CannotAddMessage = "You don't have permission to add tasks to this project.";

    /// <summary>The copy for a refused edit of a shared task.</summary>
    public const string CannotEditMessage = "You don't have permission to edit tasks in this project.";

    private readonly PrivabexDataService _data;
    private readonly Func<string>? _actorId;

    // The current account's display name, used to stamp a task's creator.
    private readonly Func<string>? _actorName;

    /// <summary>
    /// Writes one attributed activity entry per task action.
    /// </summary>
    private readonly ActivityService _activity;

    /// <summary>The copy shown when a task could not be taken out of a shared list.</summary>
    public static string CouldNotRemoveFromMessage(string projectName)
        => "This task couldn't be removed from “" + projectName + "”.";

    public TaskService(PrivabexDataService data, Func<string>? actorId = null, Func<string>? actorName = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _actorId = actorId;
        _actorName = actorName;
        _activity = new ActivityService(data, actorId, actorName);
        // A move the server stopped for lack of permission put the task
        // nowhere new - the user must be told so.
        _data.MoveNotCompleted += OnMoveNotCompleted;
    }

    /// <summary>Raised after a new task has been saved.</summary>
    public event Action<TLTask>? TaskCreated;
    /// <summary>A shared-task write was refused - the message to show.</summary>
    public event Action<string>? WriteRefused;

    /// <summary>The same refusal, structured so the interface can choose the right sheet.</summary>
    public event Action<RefusedWriteMessage.Refusal>? PermissionRefused;

    /// <summary>Save a new task. Null ProjectId means Inbox. Honours the
    /// destination project's ADD RIGHT for shared projects.</summary>
    public async Task<bool> CreateAsync(TLTask task, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var shared = _data.SharedProjectIdForProject(task.ProjectId);
        if (shared is not null)
        {
            if (!CanAdd(shared)) return Refuse(RefusedWriteMessage.Add);
            StampCreator(task, shared);
        }
        if (task.CreatedAt == default) task.CreatedAt = now;
        task.UpdatedAt = now;
        task.SortOrder = NextSortOrder(task.ProjectId);
        var ops = new List<SyncOp>(TaskOps.Create(task, shared));
        AddStats(ops, StatsIncrements.Created(1, now));
        ops.AddRange(_activity.OpsFor(shared, null, task, ActivityEvents.TaskAction.Added, now));
        await Mutate(ops, ct).ConfigureAwait(false);
        TaskCreated?.Invoke(task);
        return true;
    }

    /// <summary>Save edits to an existing task.</summary>
    public async Task<bool> UpdateAsync(TLTask task, CancellationToken ct = default,
        bool keepStoredReminder = false)
    {
        var now = DateTimeOffset.UtcNow;
        var home = _data.LocateTask(task.Id);
        var destinationShared = _data.SharedProjectIdForProject(task.ProjectId);
        if (home is null)
        {
            // Unknown id = new row; nothing to check against.
            await Mutate(TaskOps.Update(task, now, destinationShared), ct).ConfigureAwait(false);
            return true;
        }
        // An edit that changed the project into another tree is a MOVE, gated
        // on both ends: the destination's ADD right and the source's EDIT right.
        if (!string.Equals(home.SharedProjectId, destinationShared, StringComparison.Ordinal)
            && ProjectChangedInThisEdit(task, home.SharedProjectId))
        {
            return await MoveAsync(task, home.SharedProjectId, destinationShared, now, ct, keepStoredReminder).ConfigureAwait(false);
        }
        // The update is addressed to the task's current tree, not the destination's, since the
        // tree did not change.
        var ops = new List<SyncOp>(TaskOps.Update(task, now, home.SharedProjectId, keepStoredReminder));
        // Activity is recorded only for shared tasks, and only when the stored document still
        // deserializes, so the entry can show what changed from the previous version.
        if (home.SharedProjectId is string tree
            && StoredTask(task.Id, tree) is { } previous)
        {
            ops.AddRange(_activity.OpsFor(tree, previous, task, ActivityEvents.TaskAction.Edited, now));
        }
        await Mutate(ops, ct).ConfigureAwait(false);
        return true;
    }

    private bool ProjectChangedInThisEdit(TLTask edited, string? tree)
    {
        var doc = _data.StoredTaskDocument(edited.Id, tree);
        if (doc is null) return false;
        // A missing, non-string or empty projectId in the stored document reads as null, matching
        // how an empty ProjectId on the edited task is treated below, so Inbox compares equal to
        // Inbox.
        var was = doc["projectId"] is System.Text.Json.Nodes.JsonValue pv && pv.TryGetValue<string>(out var p) && p.Length > 0
            ? p : null;
        var now = string.IsNullOrEmpty(edited.ProjectId) ? null : edited.ProjectId;
        return !string.Equals(was, now, StringComparison.Ordinal);
    }

    /// <summary>The checkbox / row-action toggle - flips IsCompleted against the STORED row.</summary>
    public Task ToggleCompleteAsync(TLTask task, CancellationToken ct = default)
        => SetCompletedAsync(task, !task.IsCompleted, ct);

    /// <summary>Set completion against the STORED row, or no-op if already there.
    /// Completing advances the stored streak via
    /// <see cref="StatsCalculator.StreakOnCompletionOp"/>. Uncompleting a
    /// recurring task removes the occurrence its completion spawned.</summary>
    public Task SetCompletedAsync(TLTask task, bool completed, CancellationToken ct = default)
    {
        var home = _data.LocateTask(task.Id);
        if (home is null) return Task.CompletedTask;
        var stored = home.Task;
        if (stored.IsCompleted == completed) return Task.CompletedTask;
        var sharedProjectId = home.SharedProjectId;
        var now = DateTimeOffset.UtcNow;
        // ONE place decides whether a shared task may be toggled.
        var permissions = sharedProjectId is null ? null : _data.PermissionsForSharedProject(sharedProjectId);
        // A non-null refusal means the toggle is blocked; it is announced and no ops are sent.
        if (SharedPermissionGate.ToggleRefusal(stored, permissions, completed, now) is { } refusal)
        {
            Refuse(refusal);
            return Task.CompletedTask;
        }
        var ops = new List<SyncOp>(TaskOps.SetCompleted(stored, completed, now,
            ActorId, ActorName(sharedProjectId), sharedProjectId));
        if (completed)
        {
            // The streak op is added only when the calculator produces one.
            if (StatsCalculator.StreakOnCompletionOp(_data.Streaks, now) is { } streakOp)
                ops.Add(streakOp);
            AddStats(ops, StatsIncrements.Completed(1, now));
            // The undo is queued after the ops are built because it scans them for the spawned
            // successors it must take back.
            QueueCompletedUndo([stored], ops);
        }
        else
        {
            // The uncomplete tally uses the stored CompletedAt, so the count is taken from the
            // period in which the task was completed.
            AddStats(ops, StatsIncrements.Uncompleted(stored.CompletedAt));
            // Only an account that may edit the shared list tidies up the
            // occurrence the completion spawned.
            if ((permissions is null || permissions.CanEdit)
                && TaskOps.SpawnedOccurrence(stored, now) is { DueDate: { } spawnedDue })
            {
                var sibling = _data.TasksInTree(sharedProjectId)
                    .FirstOrDefault(t => TaskOps.IsSpawnedOccurrenceOf(t, stored, spawnedDue));
                if (sibling is not null)
                    ops.AddRange(TaskOps.SoftDelete(sibling, now, sharedProjectId));
            }
        }
        ops.AddRange(_activity.OpsFor(sharedProjectId, stored, stored,
            completed ? ActivityEvents.TaskAction.Completed : ActivityEvents.TaskAction.Uncompleted,
            now));
        return Mutate(ops, ct);
    }

    /// <summary>"Complete all" for the tasks the caller SAW - each one is
    /// checked against its stored row; one shared-project refusal line for the
    /// whole gesture.</summary>
    public Task CompleteAllAsync(IEnumerable<TLTask> tasks, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var count = 0;
        var completed = new List<TLTask>();
        var refused = new List<string?>();
        foreach (var shown in tasks)
        {
            // The same id shown twice is completed and counted once.
            if (!seen.Add(shown.Id)) continue;
            // Unknown and already-completed tasks are skipped silently and are not reported as
            // refused.
            if (_data.LocateTask(shown.Id) is not { } home || home.Task.IsCompleted) continue;
            var stored = home.Task;
            var sharedProjectId = home.SharedProjectId;
            if (sharedProjectId is not null
                && !SharedPermissionGate.CanToggle(stored, _data.PermissionsForSharedProject(sharedProjectId), true, now))
            {
                // The project id, not the shared id, is recorded so the refusal line can name the
                // project.
                refused.Add(stored.ProjectId);
                continue;
            }

            ops.AddRange(TaskOps.SetCompleted(stored, true, now, ActorId, ActorName(home.SharedProjectId), home.SharedProjectId));
            ops.AddRange(_activity.OpsFor(home.SharedProjectId, stored, stored, ActivityEvents.TaskAction.Completed, now));
            count++;
            completed.Add(stored);
        }

        // Refusals are reported even when nothing was completed, so a batch that was entirely
        // refused still tells the user.
        ReportSkipped(refused);
        if (count == 0) return Task.CompletedTask;

        // One streak op and one tally per gesture, whatever the count; for example, 3 tasks give
        // Completed(3, now) once.
        if (StatsCalculator.StreakOnCompletionOp(_data.Streaks, now) is { } streakOp)
            ops.Add(streakOp);
        AddStats(ops, StatsIncrements.Completed(count, now));
        QueueCompletedUndo(completed, ops);

        return Mutate(ops, ct);
    }

    /// <summary>Soft delete - into the Trash, restorable.</summary>
    public Task DeleteAsync(TLTask task, CancellationToken ct = default)
    {
        var home = _data.LocateTask(task.Id);
        if (home is null || home.Task.IsDeleted) return Task.CompletedTask;
        // Queue the undo before the mutation is dispatched.
        QueueDeletedUndo([home.Task]);
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>(TaskOps.SoftDelete(home.Task, now, home.SharedProjectId));
        ops.AddRange(_activity.OpsFor(home.SharedProjectId, home.Task, home.Task, ActivityEvents.TaskAction.Deleted, now));
        return Mutate(ops, ct);
    }

    /// <summary>Restore from the Trash.</summary>
    public Task RestoreAsync(TLTask task, CancellationToken ct = default)
    {
        var home = _data.LocateDeletedTask(task.Id);
        if (home is null) return Task.CompletedTask;
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>(TaskOps.Restore(home.Task, now, home.SharedProjectId));
        ops.AddRange(_activity.OpsFor(home.SharedProjectId, home.Task, home.Task, ActivityEvents.TaskAction.Restored, now));
        return Mutate(ops, ct);
    }

    /// <summary>Permanent delete from the Trash.</summary>
    public Task PermanentDeleteAsync(TLTask task, CancellationToken ct = default)
    {
        var home = _data.LocateDeletedTask(task.Id);
        if (home is null) return Task.CompletedTask;
        // The id comes from the given task while the tree comes from the stored row, so the delete
        // is addressed to the tree the store holds the task in.
        return Mutate([TaskOps.Delete(task.Id, home.SharedProjectId)], ct);
    }

    /// <summary>Move a task to a project (null = Inbox), also across the
    /// boundary between a project and a shared list; queues the move's Undo.</summary>
    public Task SetProjectAsync(TLTask task, string? projectId, CancellationToken ct = default)
    {
        var home = _data.LocateTask(task.Id);
        if (home is null) return Task.CompletedTask;
        projectId = string.IsNullOrEmpty(projectId) ? null : projectId;
        var now = DateTimeOffset.UtcNow;
        var ops = BuildMoveOps(home, projectId, now);
        // Null means the task is already in that project or the move was refused; neither queues
        // an undo.
        if (ops is null) return Task.CompletedTask;
        // The undo records the stored project before the move, not the caller's snapshot.
        QueueMovedUndo([(task.Id, home.Task.ProjectId)], projectId);
        return Mutate(ops, ct);
    }

    /// <summary>
    /// Write a task's Kanban column directly. A KANBAN gesture only -
    /// plain due-date, recurrence, snooze, and bulk writes carry their
    /// own rules and must not route through here.
    /// </summary>
    public Task SetKanbanColumnAsync(TLTask task, string column, CancellationToken ct = default)
        => _data.LocateTask(task.Id) is { } home
            ? Mutate(TaskOps.SetKanbanColumn(task.Id, column, DateTimeOffset.UtcNow, home.SharedProjectId), ct)
            : Task.CompletedTask;

    /// <summary>Write the one-per-document order key directly. The interface computes the sparse gesture order.</summary>
    public Task ReorderAsync(string taskId, int sortOrder, CancellationToken ct = default)
        => _data.LocateTask(taskId) is { } home
            ? Mutate(TaskOps.Reorder(taskId, sortOrder, DateTimeOffset.UtcNow, home.SharedProjectId), ct)
            : Task.CompletedTask;

    /// <summary>
    /// The quick date actions (Tomorrow, Next week) - writes the due date for
    /// <paramref name="option"/> and records an edit.
    /// </summary>
    public Task RescheduleAsync(TLTask task, TaskOps.RescheduleOption option, CancellationToken ct = default)
    {
        var home = _data.LocateTask(task.Id);
        if (home is null) return Task.CompletedTask;
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>(TaskOps.SetDue(home.Task, option, now, home.SharedProjectId));
        ops.AddRange(_activity.EditedOps(home.SharedProjectId, home.Task, now));
        return Mutate(ops, ct);
    }

    /// <summary>Tick off (or back on) one checklist item. False if the task has no such
    /// item or nothing changed. On a shared task the tick is checked with
    /// <see cref="SharedPermissionGate.Allows"/>, and refused when not allowed.</summary>
    public async Task<bool> SetSubtaskCompletedAsync(
        TLTask task, string subtaskId, bool completed, CancellationToken ct = default)
    {
        var home = _data.LocateTask(task.Id);
        // Null location, null subtasks and an empty list all return false before any permission
        // check.
        if (home?.Task.Subtasks is not { Count: > 0 } subtasks) return false;
        var sharedProjectId = home.SharedProjectId;
        if (sharedProjectId is not null
            && !SharedPermissionGate.Allows(SharedControl.ChecklistTick, _data.PermissionsForSharedProject(sharedProjectId)))
        {
            return Refuse(RefusedWriteMessage.Edit);
        }
        var changed = false;
        var list = new List<SubTask>(subtasks.Count);
        foreach (var s in subtasks)
        {
            var isTarget = string.Equals(s.Id, subtaskId, StringComparison.Ordinal);
            if (isTarget && s.IsCompleted != completed) changed = true;
            // New SubTask instances are built so the stored list is never mutated in place.
            list.Add(new SubTask { Id = s.Id, Title = s.Title, IsCompleted = isTarget ? completed : s.IsCompleted });
        }
        // A missing subtask id or a tick already in that state sends nothing.
        if (!changed) return false;
        await Mutate(TaskOps.SetSubtasks(task.Id, list, DateTimeOffset.UtcNow, sharedProjectId), ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>The permission block for <paramref name="task"/> - for the row's edit gate + footer.</summary>
    public SharingPermissions? PermissionsFor(TLTask task)
    {
        // A task the store does not know falls back to the shared list its project belongs to.
        var sharedProjectId = _data.LocateTask(task.Id)?.SharedProjectId
            ?? _data.SharedProjectIdForProject(task.ProjectId);
        return sharedProjectId is null ? null : _data.PermissionsForSharedProject(sharedProjectId);
    }

    /// <summary>Whether members who may complete tasks may also tick checklist
    /// items - follows the store's support for shared settings.</summary>
    public bool CompletersMayTickChecklists => _data.SupportsSharedSettings;

    /// <summary>
    /// Record how many assignees an edit added and removed. Only an edit that actually
    /// touched the set counts.
    /// </summary>
    public void TrackAssigneesChanged(int added, int removed)
    {
        // An edit that touched nothing records no event.
        if (added == 0 && removed == 0) return;
        _data.TrackSharing("task_assignees_changed", new()
        {
            ["added"] = added,
            ["removed"] = removed,
        });
    }

    /// <summary>
    /// Duplicate a task - the STORED row when the store knows it, otherwise
    /// the given snapshot.
    /// </summary>
    public Task DuplicateAsync(TLTask task, CancellationToken ct = default)
        => DuplicateAsync(_data.LocateTask(task.Id)?.Task ?? task, "row", ct);

    /// <summary>
    /// Duplicate <paramref name="task"/> as given (TaskOps.Duplicate): the copy lands at the end
    /// of its project's list and counts as a new task, under the ADD right of a shared project.
    /// <paramref name="surface"/> names where the duplicate was asked for.
    /// </summary>
    public async Task DuplicateAsync(TLTask task, string surface, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var shared = _data.SharedProjectIdForProject(task.ProjectId);
        if (shared is not null && !CanAdd(shared))
        {
            Refuse(RefusedWriteMessage.Add);
            return;
        }
        var (copy, _) = TaskOps.Duplicate(task, NextSortOrder(task.ProjectId), now, shared);
        // The creator is stamped before the write is built, as CreateAsync does.
        if (shared is not null) StampCreator(copy, shared);
        var ops = new List<SyncOp>(TaskOps.Create(copy, shared));
        AddStats(ops, StatsIncrements.Created(1, now));
        ops.AddRange(_activity.OpsFor(shared, null, copy, ActivityEvents.TaskAction.Added, now));
        await Mutate(ops, ct).ConfigureAwait(false);
        ViewsTelemetry.Track("task_duplicated", new Dictionary<string, object> { ["surface"] = surface });
        TaskCreated?.Invoke(copy);
    }

    /// <summary>
    /// Move across the project ⇄ shared-list boundary: write the destination tree's
    /// record, then remove the source. Two guards: the ADD right on the destination
    /// and the EDIT right on the source. False when refused, also when the server
    /// refused the destination phase.
    /// </summary>
    private async Task<bool> MoveAsync(
        TLTask moved, string? fromTree, string? toTree, DateTimeOffset now, CancellationToken ct,
        bool keepStoredReminder = false)
    {
        // The ADD check runs before the EDIT check, so a move that fails both reports the add
        // refusal.
        if (toTree is not null && !CanAdd(toTree)) return Refuse(RefusedWriteMessage.Add);
        if (fromTree is not null && !CanEdit(fromTree)) return Refuse(RefusedWriteMessage.Out);
        // Remembered before stamping: only a creator this call sets is cleared again if the
        // destination refuses.
        var stamped = toTree is not null && moved.CreatedBy is null;
        if (toTree is not null) StampCreator(moved, toTree);
        var destination = TaskOps.MoveDestination(
            _data.StoredTaskDocument(moved.Id, fromTree), moved, fromTree, toTree, now, keepStoredReminder);
        var refused = false;
        // Only a refused destination phase of THIS task's move counts - a
        // concurrent move of another task must not flip this call's verdict.
        void OnNotCompleted(IncompleteMove move)
        {
            if (move.DestinationRefused && !move.IsNote && string.Equals(move.TaskId, moved.Id, StringComparison.Ordinal))
                refused = true;
        }
        // Subscribed before the mutate and removed in finally, so a refusal raised during dispatch
        // is caught and the handler never outlives this call.
        _data.MoveNotCompleted += OnNotCompleted;
        try
        {
            var ops = new List<SyncOp>(TaskOps.Move(moved.Id, destination, fromTree, toTree));
            ops.AddRange(_activity.OpsFor(toTree, null, moved, ActivityEvents.TaskAction.Added, now));
            await Mutate(ops, ct).ConfigureAwait(false);
        }
        finally { _data.MoveNotCompleted -= OnNotCompleted; }
        // Nothing moved: undo the creator stamp this call put on the task.
        if (refused && stamped) { moved.CreatedBy = null; moved.CreatedByName = null; }
        // A refusal caught only after dispatch still returns false, although the ops were sent.
        return !refused;
    }

    /// <summary>Announce a move the server stopped for lack of permission.</summary>
    private void OnMoveNotCompleted(IncompleteMove move)
    {
        // Only permission stops on tasks are announced; notes and other failures stay silent here.
        if (!move.ForPermission || move.IsNote) return;
        string? message = move.DestinationRefused
            ? CannotAddMessage
            : move.SourceProjectName is { Length: > 0 } name ? CouldNotRemoveFromMessage(name) : null;
        if (message is null) return;
        AppLog.Warn("tasks", "The server did not complete a move: " + message);
        Announce(new RefusedWriteMessage.Refusal(message, move.DestinationRefused ? "add" : "move_out"));
    }

    /// <summary>Stamp a task with the caller's attribution on the way into
    /// a shared list - a creator already set is kept.</summary>
    private void StampCreator(TLTask task, string sharedProjectId)
    {
        task.SharedProjectId = sharedProjectId;
        // An existing creator is kept, but SharedProjectId is always overwritten with the
        // destination.
        if (task.CreatedBy is not null) return;
        task.CreatedBy = ActorId;
        task.CreatedByName = ActorName(sharedProjectId);
    }

    /// <summary>Acting–account UID from store-owned identity when wired.</summary>
    private string? ActorId => _data.DataUid ?? _actorId?.Invoke();

    private string? ActorName(string? sharedProjectId)
        => ActorNameRule.WithoutAddress(_actorName?.Invoke());

    /// <summary>ADD right on the shared list (moving INTO a shared list is an
    /// add). Without a permission block nothing is refused.</summary>
    private bool CanAdd(string sharedProjectId)
        => _data.PermissionsForSharedProject(sharedProjectId)?.CanAdd != false;

    /// <summary>EDIT right on the shared list. Without a permission block
    /// nothing is refused.</summary>
    private bool CanEdit(string sharedProjectId)
        => _data.PermissionsForSharedProject(sharedProjectId)?.CanEdit != false;

    /// <summary>Record a refused write and announce the friendly copy; always returns false.</summary>
    private bool Refuse(string message)
        => Refuse(new RefusedWriteMessage.Refusal(
            message,
            string.Equals(message, CannotAddMessage, StringComparison.Ordinal) ? "add" : "edit"));

    private bool Refuse(RefusedWriteMessage.Refusal refusal)
    {
        AppLog.Warn("tasks", "Write refused before sending: " + refusal.Message);
        Announce(refusal);
        return false;
    }

    private void Announce(RefusedWriteMessage.Refusal refusal)
    {
        // One misbehaving subscriber never stops the other announcement.
        try { WriteRefused?.Invoke(refusal.Message); } catch { }
        try { PermissionRefused?.Invoke(refusal); } catch { }
    }

    private Task Mutate(IReadOnlyList<SyncOp> ops, CancellationToken ct)
        => _data.MutateAsync(ops, ct);

    /// <summary>The task as its stored document reads, or null.</summary>
    private TLTask? StoredTask(string taskId, string? sharedProjectId)
    {
        var json = _data.StoredTaskDocument(taskId, sharedProjectId);
        if (json is null) return null;
        // An unparseable stored document is treated like a missing one.
        try { return System.Text.Json.JsonSerializer.Deserialize<TLTask>(json, SyncJson.Options); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// The delete prompt to show for <paramref name="task"/>.
    /// </summary>
    public TaskDeletePrompt DeletePromptFor(TLTask task) => TaskDeletePrompt.For(_data, task);

    /// <summary>
    /// The "Added by …" line for a shared task; one place, so the list card,
    /// search and Today cannot disagree about it.
    /// </summary>
    public string? AddedByLineFor(TLTask task) => AddedBy.EditorLine(_data, task);

    /// <summary>The refusal line a page lands on after its batch skipped shared-list items.
    /// Empty when nothing was skipped.</summary>
    public static string SkippedMessage(int count, IReadOnlyCollection<string> projectNames) =>
        SharedPermissionGate.SkippedMessage(count, [.. projectNames]) ?? string.Empty;

    /// <summary>
    /// Fold the stats op for <paramref name="deltas"/> into <paramref name="ops"/>
    /// if one was produced - the tally shares the write it tallies.
    /// </summary>
    private static void AddStats(List<SyncOp> ops, IReadOnlyDictionary<string, int> deltas)
    {
        // StatsOp can produce nothing, in which case no tally op is added.
        if (PrivabexDataService.StatsOp(deltas) is { } tally) ops.Add(tally);
    }

    /// <summary>
    /// A sort order that lands a new task at the END of <paramref name="projectId"/>'s
    /// list - what manual drag then reorders within.
    /// </summary>
    public int NextSortOrder(string? projectId)
        => ManualOrder.NewTaskOrder(_data.TasksForProject(projectId).Select(t => t.SortOrder));

    /// <summary>
    /// <paramref name="count"/> consecutive sort orders for multi-task
    /// creates, all after every key the store already holds in
    /// <paramref name="projectId"/> (see <see cref="ManualOrder.NewTaskOrders"/>).
    /// </summary>
    public IReadOnlyList<int> NextSortOrders(string? projectId, int count)
        => ManualOrder.NewTaskOrders(_data.TasksForProject(projectId).Select(t => t.SortOrder), count);

    /// <summary>
    /// Queue the snackbar's Undo for completing <paramref name="completed"/> -
    /// the spawned successors are every other task <paramref name="ops"/>
    /// SAVES, with the shared ids they were saved with, so the undo can take
    /// back exactly them and nothing else.
    /// </summary>
    private void QueueCompletedUndo(IReadOnlyList<TLTask> completed, IReadOnlyList<SyncOp> ops)
    {
        if (completed.Count == 0) return;
        var ids = completed.Select(t => t.Id).ToList();
        var idSet = new HashSet<string>(ids, StringComparer.Ordinal);
        // Scoped to saved task writes.
        var spawned = new List<(TLTask Task, string? Tree)>();
        // Every saved task in the batch that is not one of the completed tasks is taken as a
        // spawned successor; merges, deletes and other collections are ignored. The shared id
        // stays with each copy so the undo addresses the same tree.
        foreach (var op in ops)
        {
            if (op.Op != SyncOpType.Save || op.Collection is not ("tasks" or "sharedTasks")) continue;
            if (idSet.Contains(op.DocId)) continue;
            if (op.Data is not { } element) continue;
            // The copy is kept exactly as saved, so the undo can later tell whether the user
            // changed it since.
            if (JsonSerializer.Deserialize<TLTask>(element.GetRawText(), SyncJson.Options) is { } task)
                spawned.Add((task, op.SharedProjectId));
        }
        _data.Undo.Enqueue(
            completed.Count == 1 ? UndoKind.TaskCompleted : UndoKind.TasksCompleted,
            UndoCopy.Completed(completed.Count),
            () => UncompleteAllAsync(ids, spawned, default));
    }

    /// <summary>Queue the snackbar's Undo for moving <paramref name="deleted"/> to the
    /// Trash - undoing restores each task from the Trash.</summary>
    private void QueueDeletedUndo(IReadOnlyList<TLTask> deleted)
    {
        if (deleted.Count == 0) return;
        var ids = deleted.Select(t => t.Id).ToList();
        _data.Undo.Enqueue(
            deleted.Count == 1 ? UndoKind.TaskDeleted : UndoKind.TasksDeleted,
            UndoCopy.Deleted(deleted.Count),
            () => RestoreAllAsync(ids));
    }

    /// <summary>Queue the snackbar's Undo for a move - back into each task's
    /// recorded home, or Inbox when there was none.</summary>
    private void QueueMovedUndo(IReadOnlyList<(string TaskId, string? HomeProjectId)> moved, string? toProjectId)
    {
        if (moved.Count == 0) return;
        // A destination without a project name reads as "Inbox" in the snackbar copy.
        var to = _data.ProjectName(toProjectId) ?? "Inbox";
        _data.Undo.Enqueue(
            moved.Count == 1 ? UndoKind.TaskMoved : UndoKind.TasksMoved,
            UndoCopy.Moved(moved.Count, to),
            () => MoveBackAsync(moved));
    }

    /// <summary>
    /// Undo for a move - back into each task's recorded home, or Inbox when
    /// there was none.
    /// </summary>
    private Task MoveBackAsync(IReadOnlyList<(string TaskId, string? HomeProjectId)> moved)
    {
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>();
        foreach (var (id, home) in moved)
        {
            // A task deleted since the move is skipped; a move back that is now refused goes
            // through the normal refusal path.
            if (_data.LocateTask(id) is { } location
                && BuildMoveOps(location, home, now) is { } moveOps)
                ops.AddRange(moveOps);
        }
        return ops.Count == 0 ? Task.CompletedTask : Mutate(ops, default);
    }

    /// <summary>
    /// The move's ops between the task's current tree and <paramref name="projectId"/>'s
    /// (null = Inbox): within one tree a plain project change (<see cref="TaskOps.SetProject"/>);
    /// across trees the destination's ADD right and the source's EDIT right are checked
    /// first, then the task is moved. Null when there is nothing to do or it was refused.
    /// </summary>
    private IReadOnlyList<SyncOp>? BuildMoveOps(TaskLocation home, string? projectId, DateTimeOffset now)
    {
        projectId = string.IsNullOrEmpty(projectId) ? null : projectId;
        // Null and empty compare equal here, so moving an Inbox task to the Inbox is a no-op.
        if (string.Equals(home.Task.ProjectId ?? "", projectId ?? "", StringComparison.Ordinal)) return null;
        var from = home.SharedProjectId;
        var to = _data.SharedProjectIdForProject(projectId);
        // Same tree on both ends, including Inbox to a private project, is a plain project change
        // with no permission check.
        if (string.Equals(from, to, StringComparison.Ordinal))
            return TaskOps.SetProject(home.Task, projectId, now, to);
        if (to is not null && !CanAdd(to)) { Refuse(RefusedWriteMessage.Add); return null; }
        if (from is not null && !CanEdit(from)) { Refuse(RefusedWriteMessage.Out); return null; }

        // The stored task is cloned so that stamping and the new ProjectId never touch the row the
        // store holds.
        var moved = TaskOps.Clone(home.Task);
        moved.ProjectId = projectId;
        if (to is not null) StampCreator(moved, to);
        var destination = TaskOps.MoveDestination(
            _data.StoredTaskDocument(moved.Id, from), moved, from, to, now);
        var ops = new List<SyncOp>(TaskOps.Move(moved.Id, destination, from, to));
        ops.AddRange(_activity.OpsFor(to, null, moved, ActivityEvents.TaskAction.Added, now));
        return ops;
    }

    /// <summary>
    /// Uncomplete every listed task, trashing the occurrences its completion
    /// spawned.
    /// </summary>
    public Task UncompleteAllAsync(IEnumerable<string> taskIds, CancellationToken ct = default)
        => UncompleteAllAsync(taskIds, null, ct);

    /// <summary>
    /// Uncomplete the listed tasks. With <paramref name="spawned"/> the copies
    /// the completion saved are removed; without it each task's matching spawned
    /// occurrence is looked up in the store.
    /// </summary>
    private Task UncompleteAllAsync(IEnumerable<string> taskIds,
        IReadOnlyList<(TLTask Task, string? Tree)>? spawned, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>();
        var completedAts = new List<DateTimeOffset?>();
        foreach (var id in taskIds.Distinct(StringComparer.Ordinal))
        {
            if (_data.LocateTask(id) is { } home && home.Task.IsCompleted)
            {
                // A member who may not complete in this shared list is skipped.
                var stored = home.Task;
                var sharedProjectId = home.SharedProjectId;
                if (sharedProjectId is not null)
                {
                    var membership = _data.PermissionsForSharedProject(sharedProjectId);
                    // A missing permission block does not block; only an explicit lack of the
                    // complete right skips the task.
                    if (membership is not null && !membership.CanComplete) continue;
                }
                ops.AddRange(TaskOps.SetCompleted(stored, false, now, ActorId, ActorName(sharedProjectId), sharedProjectId));
                ops.AddRange(_activity.OpsFor(sharedProjectId, stored, stored, ActivityEvents.TaskAction.Uncompleted, now));
                completedAts.Add(stored.CompletedAt);
                // Without the saved copies from the undo, the spawned occurrence is looked up by
                // its due date and trashed, never deleted outright.
                if (spawned is null)
                    ops.AddRange(TrashMatchedSpawnOps(stored, sharedProjectId, now));
            }
        }
        // Nothing was uncompleted, so no stats op is written and spawned copies are left
        // untouched.
        if (completedAts.Count == 0) return Task.CompletedTask;

        // An untouched spawned copy is deleted outright; an edited one goes to the Trash.
        foreach (var (task, tree) in spawned ?? [])
        {
            if (_data.LocateTask(task.Id) is { } place && !place.Task.IsCompleted
                && string.Equals(place.SharedProjectId, tree, StringComparison.Ordinal))
            {
                // An unchanged copy is deleted outright so no Trash entry is left behind; a copy
                // the user edited goes to the Trash so the edits can be restored.
                if (IsUntouched(place.Task, task))
                    ops.Add(TaskOps.Delete(task.Id, tree));
                else
                    ops.AddRange(TaskOps.SoftDelete(place.Task, now, tree));
            }
        }
        // One tally for the whole batch.
        AddStats(ops, StatsIncrements.Uncompleted(completedAts));
        return Mutate(ops, ct);
    }

    /// <summary>
    /// Trash the occurrence that completing <paramref name="live"/> spawned,
    /// if it is still in the tree; otherwise no ops.
    /// </summary>
    private IReadOnlyList<SyncOp> TrashMatchedSpawnOps(TLTask live, string? tree, DateTimeOffset now)
    {
        if (TaskOps.SpawnedOccurrence(live, now) is not { DueDate: { } spawnedDue })
            return [];
        var sibling = _data.TasksInTree(tree)
            .FirstOrDefault(t => TaskOps.IsSpawnedOccurrenceOf(t, live, spawnedDue));
        return sibling is null ? [] : TaskOps.SoftDelete(sibling, now, tree);
    }

    /// <summary>
    /// A spawned copy is UNTOUCHED only when it is neither deleted nor
    /// completed and every field the spawn wrote reads unchanged.
    /// </summary>
    private static bool IsUntouched(TLTask current, TLTask asSpawned)
        => !current.IsDeleted && !current.IsCompleted
           && SpawnFingerprint(current) == SpawnFingerprint(asSpawned);

    /// <summary>
    /// The fields the spawn writes, serialized in a FIXED ORDER.
    /// </summary>
    private static string SpawnFingerprint(TLTask t) => JsonSerializer.Serialize(new
    {
        t.Title, t.Notes,
        DueDate = t.DueDate?.ToUnixTimeSeconds(),
        t.DueTime, t.Priority, t.ProjectId, t.KanbanColumn, t.ReminderMinutes, t.RecurringRule,
        Subtasks = t.Subtasks?.Select(x => new { x.Id, x.Title, x.IsCompleted }),
        AssigneeIds = t.AssigneeIds,
    }, SyncJson.Options);

    /// <summary>
    /// "Delete all" - move every shown task to the Trash. A shared task the
    /// account may not edit is skipped and reported.
    /// </summary>
    public Task DeleteAllAsync(IEnumerable<TLTask> tasks, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>();
        var done = new List<TLTask>();
        var refused = new List<string?>();
        foreach (var shown in Distinct(tasks))
        {
            if (_data.LocateTask(shown.Id) is not { } home || home.Task.IsDeleted) continue;
            if (home.SharedProjectId is not null && !CanEdit(home.SharedProjectId))
            {
                refused.Add(home.Task.ProjectId);
                continue;
            }
            ops.AddRange(TaskOps.SoftDelete(home.Task, now, home.SharedProjectId));
            ops.AddRange(_activity.OpsFor(home.SharedProjectId, home.Task, home.Task, ActivityEvents.TaskAction.Deleted, now));
            done.Add(home.Task);
        }
        ReportSkipped(refused);
        if (done.Count == 0) return Task.CompletedTask;
        QueueDeletedUndo(done);
        return Mutate(ops, ct);
    }

    /// <summary>Restore every listed task from the Trash.</summary>
    public Task RestoreAllAsync(IEnumerable<string> taskIds, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>();
        foreach (var id in taskIds.Distinct(StringComparer.Ordinal))
        {
            if (_data.LocateDeletedTask(id) is { } home)
            {
                ops.AddRange(TaskOps.Restore(home.Task, now, home.SharedProjectId));
                ops.AddRange(_activity.OpsFor(home.SharedProjectId, home.Task, home.Task, ActivityEvents.TaskAction.Restored, now));
            }
        }
        return ops.Count == 0 ? Task.CompletedTask : Mutate(ops, ct);
    }

    /// <summary>"Move all" to a project. Adding to a SHARED list needs the ADD
    /// RIGHT; a shared source needs the EDIT RIGHT, so a revoked editor cannot
    /// strip rows out of a shared list.</summary>
    public Task MoveAllAsync(IEnumerable<TLTask> tasks, string? projectId, CancellationToken ct = default)
    {
        projectId = string.IsNullOrEmpty(projectId) ? null : projectId;
        var toTree = _data.SharedProjectIdForProject(projectId);
        // The ADD right on the destination is checked once for the whole batch; a refusal sends
        // nothing.
        if (toTree is not null && !CanAdd(toTree)) { Refuse(CannotAddMessage); return Task.CompletedTask; }
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>();
        var moved = new List<(string TaskId, string? HomeProjectId)>();
        var skipped = new List<string?>();
        foreach (var task in Distinct(tasks))
        {
            if (_data.LocateTask(task.Id) is not { } home) continue;
            // A no-op for this task (already in the destination) must not
            // count as "skipped".
            var homeId = home.Task.ProjectId;
            // Tasks already in the destination are neither moved nor counted as skipped.
            if (string.Equals(homeId ?? "", projectId ?? "", StringComparison.Ordinal)) continue;
            // A source without the EDIT right is collected into the skipped line instead of
            // raising one refusal per task.
            if (home.SharedProjectId is string tree && !CanEdit(tree)) { skipped.Add(homeId); continue; }
            if (BuildMoveOps(home, projectId, now) is { } moveOps)
            {
                ops.AddRange(moveOps);
                // The previous project is recorded per task so the undo can send each one back to
                // its own home.
                moved.Add((task.Id, homeId));
            }
        }

        ReportSkipped(skipped);
        if (moved.Count == 0) return Task.CompletedTask;

        QueueMovedUndo(moved, projectId);
        return Mutate(ops, ct);
    }

    /// <summary>Set or clear (null) a task's priority.</summary>
    public Task SetPriorityAsync(TLTask task, TaskPriority? priority, CancellationToken ct = default)
    {
        if (_data.LocateTask(task.Id) is not { } home) return Task.CompletedTask;
        if (home.SharedProjectId is { } tree && !CanEdit(tree)) { Refuse(CannotEditMessage); return Task.CompletedTask; }
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>
        {
            Merge(task.Id, home.SharedProjectId, new() { ["priority"] = priority, ["updatedAt"] = now }),
        };
        ops.AddRange(_activity.EditedOps(home.SharedProjectId, home.Task, now));
        return Mutate(ops, ct);
    }

    /// <summary>Set the due DAY (time-of-day disregarded) the planner's drag and
    /// the "Add to day" gesture write. The stored repeat rule is left
    /// untouched.</summary>
    public Task SetDueDayAsync(TLTask task, DateTime day, CancellationToken ct = default)
    {
        if (_data.LocateTask(task.Id) is not { } home) return Task.CompletedTask;
        if (home.SharedProjectId is { } tree && !CanEdit(tree)) { Refuse(CannotEditMessage); return Task.CompletedTask; }
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>
        {
            Merge(task.Id, home.SharedProjectId, new()
            {
                ["dueDate"] = DueDates.ForCalendarDay(day.Year, day.Month, day.Day),
                ["updatedAt"] = now,
            }),
        };
        ops.AddRange(_activity.EditedOps(home.SharedProjectId, home.Task, now));
        return Mutate(ops, ct);
    }

    /// <summary>Remove a task's repeat rule, with an Undo that writes the
    /// previous rule back. No-op on a task without one.</summary>
    public Task RemoveRepeatAsync(TLTask task, CancellationToken ct = default)
    {
        // A task that is not found, and a task without a repeat rule, both return before any check
        // or undo.
        if (_data.LocateTask(task.Id) is not { Task.RecurringRule: not null } home) return Task.CompletedTask;
        if (home.SharedProjectId is { } tree && !CanEdit(tree)) { Refuse(CannotEditMessage); return Task.CompletedTask; }
        var previous = home.Task.RecurringRule!;
        var taskId = task.Id;
        // The undo is queued before the removal is dispatched; it captures the rule the store
        // held, and looks the tree up again when it runs, in case the task moved since.
        _data.Undo.Enqueue(
            UndoKind.RepeatRemoved,
            "Repeat removed",
            () =>
            {
                if (_data.LocateTask(taskId) is not { } h) return Task.CompletedTask;
                return Mutate([Merge(taskId, h.SharedProjectId, new()
                {
                    ["recurringRule"] = previous,
                    ["updatedAt"] = DateTimeOffset.UtcNow,
                })], default);
            });
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>
        {
            Merge(task.Id, home.SharedProjectId, new()
            {
                ["recurringRule"] = null,
                ["updatedAt"] = now,
            }),
        };
        ops.AddRange(_activity.EditedOps(home.SharedProjectId, home.Task, now));
        return Mutate(ops, ct);
    }

    /// <summary>Persist one drag's renumbering plan in a single mutate: every
    /// row's one-per-document op rides together. One telemetry point per drop,
    /// tagged with <paramref name="surface"/> and how many rows were
    /// renumbered. A shared row the account may not edit refuses the whole
    /// plan.</summary>
    public Task ApplyReorderAsync(ReorderPlan plan, string surface, CancellationToken ct = default)
    {
        if (plan.IsEmpty) return Task.CompletedTask;
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>(plan.Writes.Count);
        foreach (var row in plan.Writes)
        {
            if (_data.LocateTask(row.Id) is not { } home) continue;
            // One refused row refuses the whole plan: nothing is written, not even the rows that
            // were allowed.
            if (home.SharedProjectId is { } tree && !CanEdit(tree))
            {
                Refuse(CannotEditMessage);
                return Task.CompletedTask;
            }
            ops.AddRange(TaskOps.Reorder(row.Id, row.SortOrder, now, home.SharedProjectId));
        }
        // Rows the store does not know are dropped; if none are left, no telemetry is recorded and
        // nothing is sent.
        if (ops.Count == 0) return Task.CompletedTask;
        ViewsTelemetry.Track("task_reordered", new Dictionary<string, object>
        {
            ["surface"] = surface,
            ["renumbered"] = plan.Renumbered,
        });
        return Mutate(ops, ct);
    }

    /// <summary>
    /// The task's reminder lead time and time-of-day as STORED in its
    /// document; null for an unknown id or a missing document.
    /// </summary>
    public (int? LeadMinutes, string? StoredDueTime)? StoredReminderFacts(string? taskId)
    {
        if (_data.LocateTask(taskId) is not { } home) return null;
        // taskId cannot be null here, since LocateTask matched it.
        if (_data.StoredTaskDocument(taskId!, home.SharedProjectId) is not { } doc) return null;
        // A lead that is missing or not readable as an int reads as null, and so does a dueTime
        // that is missing or not a string.
        var lead = doc["reminderMinutes"] is JsonValue rm && rm.TryGetValue<int>(out var n) ? (int?)n : null;
        string? time = doc["dueTime"] is JsonValue tv && tv.TryGetValue<string>(out var t) ? t : null;
        return (lead, time);
    }

    /// <summary>The editor's read-modify-write seam: <paramref name="apply"/>
    /// runs on a copy of the LIVE stored task (or on <paramref name="edited"/>
    /// when the store does not know it), so fields the editor did not write
    /// keep any concurrent change.</summary>
    public Task<bool> UpdateFromEditorAsync(TLTask edited, Action<TLTask> apply,
        CancellationToken ct = default, bool keepStoredReminder = false)
    {
        TLTask live;
        if (_data.LocateTask(edited.Id) is { } home)
        {
            // The stored task is cloned so that apply never mutates the store's instance, and the
            // fields apply leaves alone keep their live values.
            live = TaskOps.Clone(home.Task);
        }
        else
            live = edited;
        apply(live);
        return UpdateAsync(live, ct, keepStoredReminder);
    }

    /// <summary>
    /// Editor write path: copies the editor's fields onto the live stored task
    /// and saves it.
    /// </summary>
    /// <param name="writesKanbanColumn">
    /// False leaves the stored Kanban column untouched.
    /// </param>
    public Task<bool> UpdateFromEditorAsync(TLTask edited, bool writesKanbanColumn, bool keepStoredReminder,
        CancellationToken ct = default)
        => UpdateFromEditorAsync(edited, live =>
        {
            // The editor's own instance is already the full edit, so copying its fields onto
            // itself is skipped.
            if (ReferenceEquals(live, edited)) return;   // already baseline-free
            live.Title = edited.Title;
            live.Notes = edited.Notes;
            live.DueDate = edited.DueDate;
            live.DueTime = edited.DueTime;
            live.Priority = edited.Priority;
            live.ProjectId = edited.ProjectId;
            live.ReminderMinutes = edited.ReminderMinutes;
            live.RecurringRule = edited.RecurringRule;
            live.Subtasks = edited.Subtasks;
            live.AssigneeIds = edited.AssigneeIds;
            live.AssigneeNames = edited.AssigneeNames;
            // The Kanban column is copied only when the editor wrote it; otherwise the stored
            // column is kept.
            if (writesKanbanColumn) live.KanbanColumn = edited.KanbanColumn;
        }, ct, keepStoredReminder);

    /// <summary>
    /// The tasks with duplicate ids dropped, first occurrence kept.
    /// </summary>
    private static IEnumerable<TLTask> Distinct(IEnumerable<TLTask> tasks)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in tasks) if (seen.Add(t.Id)) yield return t;
    }

    /// <summary>
    /// The single "Couldn't …"-family line for the shared tasks a batch
    /// skipped, naming their projects.
    /// </summary>
    private void ReportSkipped(IReadOnlyList<string?> skippedProjectIds)
    {
        if (skippedProjectIds.Count == 0) return;
        // Unknown projects are named "this project", and each name appears once, while the count
        // still includes every skipped task.
        var names = skippedProjectIds.Select(id => _data.ProjectName(id) ?? "this project")
            .Distinct(StringComparer.Ordinal).ToList();
        // The empty kind marks a batch skip rather than an add or edit refusal.
        Refuse(new RefusedWriteMessage.Refusal(SkippedMessage(skippedProjectIds.Count, names), string.Empty));
    }

    /// <summary>A partial-merge op addressed to the correct tree.</summary>
    private static SyncOp Merge(string docId, string? sharedProjectId, Dictionary<string, object?> fields)
        => new(sharedProjectId is null ? "tasks" : "sharedTasks",
            docId, SyncOpType.Merge, JsonSerializer.SerializeToElement(fields, SyncJson.Options),
            sharedProjectId);
}
