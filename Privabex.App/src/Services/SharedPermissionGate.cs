using Privabex.Sync.Models;

namespace Privabex.App.Services;

public static class SharedPermissionGate
{
    public const string NoViewMessage = "You can't see this project's tasks and notes. Ask the owner for View access.";
    public const string ViewOnlyTask = "You can view this task but not change it.";
    public const string ViewAndCompleteTask = "You can view this task and mark it done, but not change it.";
    public const string ViewOnlyNote = "You can view this note but not change it.";
    public const string OwnerOnlySettings = "Only the owner can change the name, icon, color, view and columns of a shared project.";

    /// <summary>
    /// A null permission set means the caller is not restricted by sharing, so every check passes.
    /// </summary>
    public static bool CanView(SharingPermissions? p) => p is null || p.CanView;
    public static bool CanAdd(SharingPermissions? p) => p is null || p.CanAdd;
    public static bool CanEdit(SharingPermissions? p) => p is null || p.CanEdit;
    public static bool CanComplete(SharingPermissions? p) => p is null || p.CanComplete;

    /// <summary>How one specific control behaves for a caller on a project. Absence means "behaves as normal".</summary>
    public static GateState Control(SharedControl control, SharingPermissions? permissions, bool isOwner = false)
    {
        // Controls that can only fail are hidden, while fields and the checkbox are disabled so
        // their content stays readable.
        switch (control)
        {
            // View
            case SharedControl.ProjectContent:
                return CanView(permissions) ? GateState.Enabled : GateState.Hidden;

            // Add. A view-only caller must not see a control that can only ever fail - hidden, not disabled.
            case SharedControl.QuickAdd:
            case SharedControl.AddTask:
            case SharedControl.NewNote:
            case SharedControl.UseTemplate:
            case SharedControl.Duplicate:
            case SharedControl.Destination:
                return CanAdd(permissions) ? GateState.Enabled : GateState.Hidden;

            // Edit. A row action here targets one task or note, so there is nothing to disable a part
            // of - it is hidden in full.
            case SharedControl.Reschedule:
            case SharedControl.Priority:
            case SharedControl.MoveToProject:
            case SharedControl.DeleteTask:
            case SharedControl.EditShortcuts:
            case SharedControl.InlineQuickEdit:
            case SharedControl.DragReorder:
            case SharedControl.KanbanDragWorking:
            case SharedControl.ChecklistEdit:
            case SharedControl.RemoveRepeat:
            case SharedControl.DeleteNote:
            case SharedControl.EditorSave:
            case SharedControl.EditorDelete:
                return CanEdit(permissions) ? GateState.Enabled : GateState.Hidden;

            // An editor refuses typing rather than hiding the field, so the caller keeps reading what
            // is there.
            case SharedControl.EditorFields:
            case SharedControl.NoteEditorFields:
                return CanEdit(permissions) ? GateState.Enabled : GateState.Disabled;

            // Complete. The checkbox stays presented, disabled rather than absent. The menu item and
            // the Kanban drop lane are hidden.
            case SharedControl.Checkbox:
                return CanComplete(permissions) ? GateState.Enabled : GateState.Disabled;
            case SharedControl.CompleteMenu:
            case SharedControl.KanbanDragDone:
                return CanComplete(permissions) ? GateState.Enabled : GateState.Hidden;

            // A checklist tick is allowed by either complete or edit.
            case SharedControl.ChecklistTick:
                // Enabled when either permission is held, for example a caller with Edit but not
                // Complete can still tick an item.
                return CanComplete(permissions) || CanEdit(permissions)
                    ? GateState.Enabled
                    : GateState.Disabled;

            // Owner-only. Settings and permission checkboxes are disabled for every other caller,
            // the member actions are hidden.
            case SharedControl.SharedSettings:
            case SharedControl.PermissionCheckboxes:
                return isOwner ? GateState.Enabled : GateState.Disabled;
            case SharedControl.AddUser:
            case SharedControl.RemoveMember:
            case SharedControl.MakeOwner:
            case SharedControl.StopSharing:
            case SharedControl.DeleteForEveryone:
                return isOwner ? GateState.Enabled : GateState.Hidden;

            // The owner cannot leave, so Leave is hidden from the owner.
            case SharedControl.LeaveProject:
                // This is the one control that inverts on ownership: every other caller may leave.
                return isOwner ? GateState.Hidden : GateState.Enabled;

            // A control with no rule here is never restricted.
            default:
                return GateState.Enabled;
        }
    }

    /// <summary>For a control with nothing to disable a part of. Disabled reads as Hidden - a caller
    /// is never left able to attempt a control that only ever fails.</summary>
    public static bool Allows(SharedControl control, SharingPermissions? permissions, bool isOwner = false)
        => Control(control, permissions, isOwner) == GateState.Enabled;

    /// <summary>The caption a task editor shows once the caller cannot edit what it would change. Null
    /// when it can edit.</summary>
    public static string? TaskEditorNotice(SharingPermissions? permissions)
    {
        if (CanEdit(permissions)) return null;
        return CanComplete(permissions) ? ViewAndCompleteTask : ViewOnlyTask;
    }

    public static string? NoteEditorNotice(SharingPermissions? permissions)
        => CanEdit(permissions) ? null : ViewOnlyNote;

    /// <summary>The refusal stated in plain words for completing or uncompleting this task. Null when
    /// the caller may make the change.</summary>
    public static RefusedWriteMessage.Refusal? ToggleRefusal(
        TLTask task, SharingPermissions? permissions, bool completing, DateTimeOffset now)
    {
        // No permissions means the task is not in a shared project the gate restricts, so nothing
        // is refused.
        if (permissions is null) return null;
        if (!permissions.CanComplete)
            return completing ? RefusedWriteMessage.Complete : RefusedWriteMessage.Uncomplete;

        // Completing a repeating task spawns its next occurrence, which is an add - without Add the
        // spawn would be realised in a project the caller cannot put things in.
        if (completing && !permissions.CanAdd && TaskOps.SpawnedOccurrence(task, now) is not null)
        {
            return new RefusedWriteMessage.Refusal(
                "You can't complete this repeating task because you can't add tasks to this project.",
                "complete");
        }
        return null;
    }

    public static bool CanToggle(TLTask task, SharingPermissions? permissions, bool completing, DateTimeOffset now)
        => ToggleRefusal(task, permissions, completing, now) is null;

    /// <summary>How a bulk action's work splits between what this caller may do and what it may not.</summary>
    public sealed record BulkPartition(
        IReadOnlyList<TLTask> Allowed,
        IReadOnlyList<TLTask> Skipped,
        string? Message);

    /// <summary>Bulk complete applies the same check as a single toggle. A task with no permissions
    /// always allows.</summary>
    public static BulkPartition Partition(
        IEnumerable<TLTask> tasks,
        BulkAction action,
        Func<TLTask, (string? OwnerId, SharingPermissions? Permissions)> accessFor,
        DateTimeOffset now)
    {
        var allowed = new List<TLTask>();
        var skipped = new List<TLTask>();
        var names = new List<string>();
        foreach (var task in tasks)
        {
            var (ownerId, permissions) = accessFor(task);
            // An already completed task counts as allowed, since completing it again changes
            // nothing the caller lacks permission for.
            var permitted = action == BulkAction.Complete
                ? task.IsCompleted || CanToggle(task, permissions, completing: true, now)
                : CanEdit(permissions);

            if (permitted)
            {
                allowed.Add(task);
                continue;
            }
            skipped.Add(task);
            // A missing owner id is grouped under the empty name, which SkippedMessage treats as
            // unnamed.
            var name = ownerId ?? "";
            // Each owner is listed once, so two skipped tasks from one project still read as a
            // single place.
            if (!names.Contains(name, StringComparer.Ordinal)) names.Add(name);
        }
        return new BulkPartition(allowed, skipped, SkippedMessage(skipped.Count, names));
    }

    /// <summary>The sentence the bulk bar shows in place of what it was about to do, or null when
    /// nothing was skipped.</summary>
    public static string? SkippedMessage(int skipped, IReadOnlyList<string> projectNames)
    {
        if (skipped <= 0) return null;
        var count = skipped == 1 ? "1 task was skipped" : $"{skipped} tasks were skipped";
        // The project is named only when exactly one non-blank name was collected; two or more, or
        // a blank one, fall back to "some shared projects".
        var places = projectNames.Count == 1 && !string.IsNullOrWhiteSpace(projectNames[0])
            ? "in “" + projectNames[0] + "”"
            : "in some shared projects";
        return $"{count} because you don't have permission {places}.";
    }
}
