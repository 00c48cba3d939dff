using System.Text.Json;
using System.Text.Json.Nodes;
using Privabex.Sync;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.Services;

/// <summary>
/// The task write path.
///
/// Each method is a pure builder: given a task and the device clock it mutates the model in
/// place where needed and returns the <see cref="SyncOp"/>s that persist the change.
///
/// Ops address a document by path (docId + owning-share id). Timestamps are stamped here, on
/// the device's clock, before the op is enqueued.
/// </summary>
public static class TaskOps
{
    /// <summary>
    /// Every builder routes to Shared whenever a share id is non-null, and to Personal only for
    /// null.
    /// </summary>
    private const string Personal = "tasks";
    private const string Shared = "sharedTasks";

    /// <summary>
    /// The reminder override's key in the written field set.
    /// </summary>
    private const string ReminderMinutesKey = "reminderMinutes";

    /// <summary>
    /// A brand-new task: a plain whole-document set.
    /// </summary>
    public static IReadOnlyList<SyncOp> Create(TLTask task, string? sharedProjectId = null)
        => [Set(task, sharedProjectId)];

    /// <summary>
    /// Edit a task's own fields: title, notes, due date/time, priority, project, recurring rule,
    /// reminder override. Stamps <c>updatedAt</c>. Completion, sort order, kanban column,
    /// subtasks, deletion and the rest have their own builders.
    /// </summary>
    /// <remarks>
    /// <paramref name="keepStoredReminder"/>: leaves the stored reminder override untouched by
    /// not writing <c>reminderMinutes</c> at all.
    /// </remarks>
    public static IReadOnlyList<SyncOp> Update(TLTask task, DateTimeOffset now, string? sharedProjectId = null, bool keepStoredReminder = false)
    {
        // This is stamped on the model before EditableFields reads it, so the merged set carries
        // the new time.
        task.UpdatedAt = now;
        // A Merge over the whole editable field set (not a full-document Set), so fields
        // outside this set that another client wrote are kept.
        Dictionary<string, object?> fields = EditableFields(task);
        // A null reminder is not written, so the stored override stays as it is.
        if (keepStoredReminder || task.ReminderMinutes is null) fields.Remove(ReminderMinutesKey);
        return [Merge(task.Id, fields, sharedProjectId)];
    }

    /// <summary>
    /// Update and MoveDestination share this set. The keys are the stored field names, so changing
    /// one changes both the edit merge and the move document. It also holds completion, sort order,
    /// column and subtasks, so Update rewrites those from the model too.
    /// </summary>
    private static Dictionary<string, object?> EditableFields(TLTask task) => new()
    {
        ["id"] = task.Id,
        ["title"] = task.Title,
        ["notes"] = task.Notes,
        ["dueDate"] = task.DueDate,
        ["dueTime"] = task.DueTime,
        ["priority"] = task.Priority,
        ["projectId"] = task.ProjectId,
        ["isCompleted"] = task.IsCompleted,
        ["completedAt"] = task.CompletedAt,
        ["createdAt"] = task.CreatedAt,
        ["updatedAt"] = task.UpdatedAt,
        ["recurringRule"] = task.RecurringRule,
        ["sortOrder"] = task.SortOrder,
        ["kanbanColumn"] = task.KanbanColumn,
        ["subtasks"] = task.Subtasks,
        ["createdBy"] = task.CreatedBy,
        ["createdByName"] = task.CreatedByName,
        ["completedBy"] = task.CompletedBy,
        ["completedByName"] = task.CompletedByName,
        ["assigneeIds"] = task.AssigneeIds,
        ["assigneeNames"] = task.AssigneeNames,
        [ReminderMinutesKey] = task.ReminderMinutes,
        ["isDeleted"] = task.IsDeleted,
        ["deletedAt"] = task.DeletedAt,
    };

    /// <summary>
    /// Mark a task complete/incomplete: stamps completion + completedBy on a shared task, and —
    /// when a recurring task is newly completed — spawns the next occurrence and returns it as
    /// a second op for the caller to add to the local store/queue. The spawn goes to the same
    /// collection as the completed task.
    /// </summary>
    public static IReadOnlyList<SyncOp> SetCompleted(TLTask task, bool completed, DateTimeOffset now, string? actorId = null, string? actorName = null, string? sharedProjectId = null)
    {
        Dictionary<string, object?> fields = new()
        {
            ["isCompleted"] = completed,
            ["completedAt"] = completed ? now : null,
            ["updatedAt"] = now,
        };

        bool shared = !string.IsNullOrEmpty(sharedProjectId);
        if (completed)
        {
            // The completer is stamped only on a shared task with a non-empty actor id. Without
            // one, the merge leaves any stored completer as it is. The name is written only when
            // it is also given.
            if (shared && !string.IsNullOrEmpty(actorId))
            {
                fields["completedBy"] = actorId;
                if (!string.IsNullOrEmpty(actorName)) fields["completedByName"] = actorName;
            }
        }
        else if (shared)
        {
            // Un-completing a shared task clears the completer. A personal task never sends these
            // keys.
            fields["completedBy"] = null;
            fields["completedByName"] = null;
        }

        // The completion merge is always first; a spawned occurrence, when there is one, is the
        // second entry.
        List<SyncOp> ops = [Merge(task.Id, fields, sharedProjectId)];

        // Only fires on the not-completed -> completed edge: re-confirming an already-completed
        // task mustn't spawn again.
        if (completed && !task.IsCompleted)
        {
            TLTask? spawned = SpawnedOccurrence(task, now);
            if (spawned is not null)
            {
                // SpawnNext leaves SharedProjectId unset, so it is filled here to match the
                // collection the Set goes to.
                if (shared) spawned.SharedProjectId = sharedProjectId;
                ops.Add(Set(spawned, sharedProjectId));
            }
        }

        return ops;
    }

    /// <summary>
    /// The next occurrence of a recurring task that has just been completed, rolled forward
    /// until it's on/after today; null if the task isn't actually recurring or its rule has no
    /// next occurrence.
    /// </summary>
    public static TLTask? SpawnedOccurrence(TLTask task, DateTimeOffset now)
    {
        RecurringRule? rule = task.RecurringRule;
        // A rule without a due date has nothing to step from, so no occurrence is spawned.
        if (rule is null || task.DueDate is not { } due) return null;

        // Occurrences are compared by local calendar day, not by instant, so an occurrence later
        // today counts as on time and is kept.
        DateTime today = now.LocalDateTime.Date;
        DateTimeOffset? next = rule.NextOccurrence(due);
        // Hard cap on iterations too — a rule that somehow keeps returning past dates must
        // still terminate, not spin forever.
        int safety = 0;
        // The cap is checked last, so it only counts steps taken while the date is still before
        // today. For a rule that steps one day, a task due three days ago walks to yesterday and
        // then to today, where the loop stops.
        while (next is { } n && n.LocalDateTime.Date < today && safety++ < 1000)
            next = rule.NextOccurrence(n);
        if (next is not { } nextDue) return null;

        return SpawnNext(task, nextDue, now);
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> looks like a recurring spawn of
    /// <paramref name="original"/> whose due date falls on <paramref name="nextDue"/>'s
    /// calendar day. Mirrors what <see cref="SpawnNext"/> writes: id is always fresh (never
    /// equal), title is copied, <c>RecurringRule</c> is copied.
    /// </summary>
    public static bool IsSpawnedOccurrenceOf(TLTask candidate, TLTask original, DateTimeOffset nextDue) =>
        candidate.Id != original.Id &&
        candidate.Title == original.Title &&
        candidate.RecurringRule is not null &&
        !candidate.IsCompleted &&
        candidate.DueDate is { } due &&
        due.LocalDateTime.Date == nextDue.LocalDateTime.Date;

    /// <summary>Move to the deleted bin.</summary>
    public static IReadOnlyList<SyncOp> SoftDelete(TLTask task, DateTimeOffset now, string? sharedProjectId = null)
        => [Merge(task.Id, new Dictionary<string, object?>
        {
            ["isDeleted"] = true,
            ["deletedAt"] = now,
            ["updatedAt"] = now,
        }, sharedProjectId)];

    /// <summary>Rescue from the bin. Undo of <see cref="SoftDelete"/>.</summary>
    public static IReadOnlyList<SyncOp> Restore(TLTask task, DateTimeOffset now, string? sharedProjectId = null)
        => [Merge(task.Id, new Dictionary<string, object?>
        {
            ["isDeleted"] = false,
            ["deletedAt"] = null,
            ["updatedAt"] = now,
        }, sharedProjectId)];

    /// <summary>
    /// Move a task to another project within its own account/share (cross-account move is
    /// <see cref="Move(string,JsonObject,string?,string?)"/>).
    /// </summary>
    public static IReadOnlyList<SyncOp> SetProject(TLTask task, string? projectId, DateTimeOffset now, string? sharedProjectId = null)
        => [Merge(task.Id, new Dictionary<string, object?>
        {
            ["projectId"] = projectId,
            ["updatedAt"] = now,
        }, sharedProjectId)];

    /// <summary>
    /// Move a task between kanban columns: a field merge of the column.
    /// </summary>
    public static IReadOnlyList<SyncOp> SetKanbanColumn(string taskId, string? column, DateTimeOffset now, string? sharedProjectId = null)
        => [Merge(taskId, new Dictionary<string, object?>
        {
            ["kanbanColumn"] = column,
            ["updatedAt"] = now,
        }, sharedProjectId)];

    /// <summary>
    /// Replace the whole subtask list (toggle one, add one, rename/reorder one — the UI
    /// always rewrites the full list).
    /// </summary>
    public static IReadOnlyList<SyncOp> SetSubtasks(string taskId, IReadOnlyList<SubTask>? subtasks, DateTimeOffset now, string? sharedProjectId = null)
        => [Merge(taskId, new Dictionary<string, object?>
        {
            ["subtasks"] = subtasks,
            ["updatedAt"] = now,
        }, sharedProjectId)];

    /// <summary>A drag-to-reorder: the new sort order, merged.</summary>
    public static IReadOnlyList<SyncOp> Reorder(string taskId, int sortOrder, DateTimeOffset now, string? sharedProjectId = null)
        => [Merge(taskId, new Dictionary<string, object?>
        {
            ["sortOrder"] = sortOrder,
            ["updatedAt"] = now,
        }, sharedProjectId)];

    /// <summary>
    /// The reschedule options offered for a task's due date.
    /// </summary>
    public enum RescheduleOption { Today, Tomorrow, NextWeek, NoDate }

    /// <summary>
    /// Like <see cref="SetProject"/>, this is a Merge rather than a whole-document Set — a
    /// due-date change shouldn't overwrite fields another client may have just updated in
    /// parallel.
    /// </summary>
    public static IReadOnlyList<SyncOp> SetDue(TLTask task, RescheduleOption option, DateTimeOffset now, string? sharedProjectId = null)
    {
        // updatedAt is written for every option, including NoDate.
        Dictionary<string, object?> fields = new() { ["updatedAt"] = now };
        if (option == RescheduleOption.NoDate)
        {
            fields["dueDate"] = null;
            // Clearing the date drops the time too (a dueTime with no dueDate means nothing).
            fields["dueTime"] = null;
        }
        else
        {
            // The day comes from the device's local clock. NextWeek is the same weekday seven days
            // on; for example, a Saturday gives the following Saturday.
            DateTime today = now.LocalDateTime.Date;
            DateTime local = option switch
            {
                RescheduleOption.Tomorrow => today.AddDays(1),
                RescheduleOption.NextWeek => today.AddDays(7),
                _ => today, // Today
            };
            // Setting a date leaves dueTime out of the merge, so any stored time is kept.
            fields["dueDate"] = DueDates.ForCalendarDay(local.Year, local.Month, local.Day);
        }
        return [Merge(task.Id, fields, sharedProjectId)];
    }

    /// <summary>
    /// A fresh copy of <paramref name="task"/> with a new id, the current creation time and
    /// fresh subtask ids (so they don't collide across the two tasks): a done-column source
    /// starts back in the todo column, the copy is not completed and not recurring, and
    /// priority, due date/time, notes, assignees and reminder override are copied as-is.
    /// </summary>
    public static (TLTask, IReadOnlyList<SyncOp>) Duplicate(TLTask task, int sortOrder, DateTimeOffset now, string? sharedProjectId = null)
    {
        List<SubTask>? subtasks = null;
        // An empty subtask list becomes null on the copy. Each subtask gets a new id and starts
        // not completed.
        if (task.Subtasks is { Count: > 0 })
        {
            subtasks = new List<SubTask>(task.Subtasks.Count);
            foreach (SubTask? st in task.Subtasks)
                subtasks.Add(new SubTask { Id = Guid.NewGuid().ToString(), Title = st.Title, IsCompleted = false });
        }

        // Creator and completer fields are not set on the copy.
        TLTask copy = new()
        {
            Id = Guid.NewGuid().ToString(),
            Title = task.Title,
            Notes = task.Notes,
            DueDate = task.DueDate,
            DueTime = task.DueTime,
            Priority = task.Priority,
            ProjectId = task.ProjectId,
            IsCompleted = false,
            CompletedAt = null,
            RecurringRule = null,
            CreatedAt = now,
            UpdatedAt = now,
            SortOrder = sortOrder,
            KanbanColumn = task.KanbanColumn == "done" ? "todo" : task.KanbanColumn,
            Subtasks = subtasks,
            ReminderMinutes = task.ReminderMinutes,
        };
        // Empty assignee collections become null. Non-empty ones are copied into new collections,
        // so edits to the copy don't reach the source.
        copy.AssigneeIds = task.AssigneeIds is { Count: > 0 } assignees ? new List<string>(assignees) : null;
        copy.AssigneeNames = task.AssigneeNames is { Count: > 0 } assigneeNames ? new Dictionary<string, string>(assigneeNames) : null;
        // The copy carries the share id of the collection the Set goes to.
        copy.SharedProjectId = sharedProjectId;
        return (copy, [Set(copy, sharedProjectId)]);
    }

    /// <summary>
    /// Move a task between accounts, or personal ↔ shared: write the complete document at the
    /// destination, then delete the origin — strictly in that order, coupled in one op so the
    /// failure mode is "the task exists in both places" (a recoverable duplicate) and never
    /// "it exists in neither" (silent data loss).
    ///
    /// The destination gets <c>updatedAt = now</c>, and its sharing fields are rebuilt by
    /// <see cref="MoveDestination"/>.
    /// </summary>
    public static IReadOnlyList<SyncOp> Move(TLTask moved, string? fromSharedProjectId, string? toSharedProjectId, DateTimeOffset now) =>
        Move(moved.Id, MoveDestination(null, moved, fromSharedProjectId, toSharedProjectId, now), fromSharedProjectId, toSharedProjectId);

    /// <summary>
    /// <inheritdoc cref="Move(TLTask,string?,string?,DateTimeOffset)"/> Low-level adapter with an
    /// explicit destination document.
    /// </summary>
    public static IReadOnlyList<SyncOp> Move(string taskId, JsonObject destination, string? fromSharedProjectId, string? toSharedProjectId)
    {
        JsonElement element = JsonSerializer.SerializeToElement(destination, SyncJson.Options);
        // The destination collection is chosen by the destination share id, and the delete by the
        // origin share id. A personal-to-shared move therefore writes to Shared and deletes from
        // Personal.
        SyncOp create = new(toSharedProjectId is null ? Personal : Shared, taskId, SyncOpType.Set, element, toSharedProjectId);
        SyncOp delete = Delete(taskId, fromSharedProjectId);
        delete.AfterMove = true;
        // The origin delete is attached to the create rather than returned as its own op, so the
        // list always holds exactly one op.
        create.Then = delete;
        return [create];
    }

    /// <summary>
    /// The complete destination document for a move. The caller supplies the current
    /// destination body when one exists so unknown top-level fields survive; its stale sharing
    /// fields are removed or rebuilt for the destination.
    /// </summary>
    /// <remarks>
    /// <paramref name="keepStoredReminder"/>: same rule as <see cref="Update"/> — when a stored
    /// destination exists, its reminder override is left as it is.
    /// </remarks>
    public static JsonObject MoveDestination(JsonObject? stored, TLTask moved, string? fromSharedProjectId, string? toSharedProjectId, DateTimeOffset now, bool keepStoredReminder = false)
    {
        // This stamps the caller's model in place, so the moved task and the destination document
        // carry the same updatedAt.
        moved.UpdatedAt = now;
        // The stored body is cloned so the caller's object is never changed by the overlay below.
        JsonObject body = stored is null ? new JsonObject() : (JsonObject)stored.DeepClone();
        JsonObject fresh = JsonSerializer.SerializeToNode(EditableFields(moved), SyncJson.Options) as JsonObject ?? new JsonObject();
        // A default CreatedAt is left out, so a stored destination's createdAt survives the
        // overlay.
        if (moved.CreatedAt == default) fresh.Remove("createdAt");
        // Mirrors Update's keepStoredReminder handling — an absent key leaves the destination's
        // existing value alone instead of clearing it.
        if (keepStoredReminder && stored is not null) fresh.Remove(ReminderMinutesKey);
        // Each value is cloned because a JsonNode can only have one parent; adding a node that
        // still belongs to fresh would throw.
        foreach ((string key, JsonNode? value) in fresh.ToList())
        {
            // A null value in the model removes the key at the destination instead of writing JSON
            // null, so a stored field the model leaves unset is dropped too.
            if (value is null) body.Remove(key);
            else body[key] = value.DeepClone();
        }
        // A personal destination keeps none of the sharing-only fields, so no prior shared
        // state survives the move.
        if (toSharedProjectId is null)
        {
            // This also strips createdBy and completedBy, which EditableFields wrote just above.
            foreach (string key in SharedOnlyFields) body.Remove(key);
        }
        else
        {
            // The destination share id is written into the body even though EditableFields never
            // carries it.
            body["sharedProjectId"] = toSharedProjectId;
            // A task leaving a share had the old share's assignee state. Remove rather than
            // nulling it.
            if (fromSharedProjectId is not null) { body.Remove("assigneeIds"); body.Remove("assigneeNames"); }
        }
        return body;
    }

    /// <summary>
    /// Delete from the personal or the shared collection, whichever applies.
    /// </summary>
    public static SyncOp Delete(string docId, string? sharedProjectId) => sharedProjectId is null
        ? SyncOp.ForDelete(Personal, docId)
        : SyncOp.ForSharedDelete(Shared, docId, sharedProjectId);

    /// <summary>
    /// A deep copy via the same serialization the sync layer uses — for callers that need a
    /// safe snapshot without mutating the original.
    /// </summary>
    public static TLTask Clone(TLTask task) =>
        JsonSerializer.Deserialize<TLTask>(JsonSerializer.Serialize(task, SyncJson.Options), SyncJson.Options)!;

    /// <summary>
    /// The next occurrence of a recurring task: a fresh, not-completed copy due on
    /// <paramref name="nextDue"/>, with new ids for itself and its subtasks. It keeps the
    /// recurring rule, sort order, reminder override and creator; a done-column source starts
    /// back in the todo column.
    /// </summary>
    internal static TLTask? SpawnNext(TLTask task, DateTimeOffset nextDue, DateTimeOffset now)
    {
        // An empty subtask list becomes null. Subtask ids are regenerated and completion is reset,
        // as in Duplicate.
        List<SubTask>? subtasks = null;
        if (task.Subtasks is { Count: > 0 })
        {
            subtasks = new List<SubTask>(task.Subtasks.Count);
            foreach (SubTask? st in task.Subtasks)
                subtasks.Add(new SubTask { Id = Guid.NewGuid().ToString(), Title = st.Title, IsCompleted = false });
        }

        // IsSpawnedOccurrenceOf relies on this shape: a new id, the same title and a non-null
        // rule. Changing any of these breaks that match.
        return new TLTask
        {
            Id = Guid.NewGuid().ToString(),
            Title = task.Title,
            Notes = task.Notes,
            DueDate = nextDue,
            DueTime = task.DueTime,
            Priority = task.Priority,
            ProjectId = task.ProjectId,
            IsCompleted = false,
            CompletedAt = null,
            CreatedAt = now,
            UpdatedAt = now,
            RecurringRule = task.RecurringRule,
            SortOrder = task.SortOrder,
            // A done-column source spawns back into 'todo'.
            KanbanColumn = task.KanbanColumn == "done" ? "todo" : task.KanbanColumn,
            Subtasks = subtasks,
            ReminderMinutes = task.ReminderMinutes,
            CreatedBy = task.CreatedBy,
            CreatedByName = task.CreatedByName,
            // AssigneeIds/AssigneeNames/SharedProjectId/CompletedBy/CompletedByName are left at
            // their defaults.
        };
    }

    /// <summary>Sibling of <see cref="Merge"/>'s branching; a whole-document set.</summary>
    private static SyncOp Set(TLTask task, string? sharedProjectId)
        => sharedProjectId is null
            ? SyncOp.ForModel(Personal, task.Id, SyncOpType.Set, task)
            : SyncOp.ForSharedModel(Shared, task.Id, SyncOpType.Set, task, sharedProjectId);

    private static SyncOp Merge(string docId, Dictionary<string, object?> fields, string? sharedProjectId)
    {
        JsonElement element = JsonSerializer.SerializeToElement(fields, SyncJson.Options);
        return new SyncOp(
            sharedProjectId is null ? Personal : Shared,
            docId,
            SyncOpType.Merge,
            element,
            sharedProjectId);
    }

    /// <summary>
    /// Fields that only a shared task carries; a move to a personal destination drops them.
    /// </summary>
    private static readonly string[] SharedOnlyFields = ["createdBy", "createdByName", "completedBy", "completedByName", "assigneeIds", "assigneeNames", "sharedProjectId"];
}
