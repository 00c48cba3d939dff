using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>Pure classification of a task mutation, shared by both shells
/// (one classifier, not two near-identical ones). Given a task before and after a mutation, it says
/// which activity events that mutation produces; the emitters ship each one through
/// <c>IActivityPublisher</c>. No I/O, no shell types — callable and unit-testable headless. True
/// top-level class: file-scoped namespace + enums.</summary>
public static class ActivityEvents
{
    /// <summary>Collapse window for a member's field edits into one Edited event. A
    /// member's edit session on one task — autosave plus every sidebar toggle — reads as one
    /// history line until this much time passes with no new field edit.</summary>
    public static readonly TimeSpan EditedCoalesceWindow = TimeSpan.FromSeconds(60);

    /// <summary>What happened to a task, from the point of view of the emitter. An edit that adds
    /// assignees produces <em>two</em> events (Edited + Assignee added), so a mutation is a set of
    /// these, not exactly one — see <see cref="EventsFor"/>.</summary>
    public enum TaskAction
    {
        Added,
        /// <summary>A task brought back; ships as a creation marked <c>restored</c>.</summary>
        Restored,
        Edited,
        Completed,
        Uncompleted,
        Deleted,
        Reordered,
        /// <summary>Recurring-repeat spawn (kind-catalog row); produces no event here.</summary>
        RepeatSpawned,
    }

    /// <summary>One event to ship: the kind plus the data in its <c>details</c> slot (see the
    /// kind catalog — <c>assigneeName</c>, <c>assigneeIds</c>, <c>restored</c>).</summary>
    public sealed record Planned(
        ActivityEventType Type,
        string TargetId,
        string? TargetName,
        Dictionary<string, string>? Details = null);

    /// <summary>What the mutation ships as. Non-member callers (shared guests, suggesters)
    /// are rejected by the relay ingress role gate and never call this.</summary>
    public static IReadOnlyList<Planned> EventsFor(TLTask? before, TLTask after, TaskAction action)
    {
        ArgumentNullException.ThrowIfNull(after);
        // A blank or whitespace title ships as a null name rather than an empty one.
        var name = string.IsNullOrWhiteSpace(after.Title) ? null : after.Title;
        return action switch
        {
            TaskAction.Added => One(ActivityEventType.TaskCreated, after.Id, name),
            TaskAction.Restored => One(ActivityEventType.TaskCreated, after.Id, name,
                new Dictionary<string, string> { ["restored"] = "true" }),
            TaskAction.Completed => One(ActivityEventType.TaskCompleted, after.Id, name),
            TaskAction.Uncompleted => One(ActivityEventType.TaskUncompleted, after.Id, name),
            TaskAction.Deleted => One(ActivityEventType.TaskDeleted, after.Id, name),
            TaskAction.Edited => EditedEvents(before, after, name),
            _ => Array.Empty<Planned>(),
        };
    }

    /// <summary>Whether two task states differ in any field that is shown in activity history.
    /// Order and timestamps are not part of a user-visible "edit"; completion changes are reported
    /// as Completed/Uncompleted, not Edited. Assignee *additions* are not an edit here (they ship
    /// their own assignee event); assignee *removals* count as an edit — there is no per-assignee
    /// removed event.</summary>
    public static bool IsEdit(TLTask before, TLTask after)
    {
        if (!string.Equals(before.Title, after.Title, StringComparison.Ordinal)) return true;
        // Null and empty notes count as equal, so clearing an empty field is not an edit; the same
        // holds for due time and column.
        if (!string.Equals(before.Notes ?? "", after.Notes ?? "", StringComparison.Ordinal)) return true;
        if (before.DueDate != after.DueDate) return true;
        if (!string.Equals(before.DueTime ?? "", after.DueTime ?? "", StringComparison.Ordinal)) return true;
        if (before.Priority != after.Priority) return true;
        if (!SameRule(before.RecurringRule, after.RecurringRule)) return true;
        // Checklist order matters: the same items in a different order count as an edit.
        if (!SameChecklistItems(before.Subtasks, after.Subtasks)) return true;
        if (!string.Equals(before.KanbanColumn ?? "", after.KanbanColumn ?? "", StringComparison.Ordinal)) return true;
        // Removals count as an edit, but additions are left to the separate assignee event.
        return RemovedAssignees(before, after).Count > 0;
    }

    public static IReadOnlyList<string> AddedAssignees(TLTask? before, TLTask after)
    {
        // With no previous state, every current assignee counts as added.
        var had = new HashSet<string>(before?.AssigneeIds ?? [], StringComparer.Ordinal);
        return (after.AssigneeIds ?? []).Where(id => !had.Contains(id)).ToList();
    }

    public static IReadOnlyList<string> RemovedAssignees(TLTask before, TLTask after)
    {
        var has = new HashSet<string>(after.AssigneeIds ?? [], StringComparer.Ordinal);
        return (before.AssigneeIds ?? []).Where(id => !has.Contains(id)).ToList();
    }

    /// <summary>Whether a field edit at <paramref name="now"/> should emit a new Edited event, or
    /// extend the last one (coalescing). The caller records the edit time per
    /// (member, task) and compares here.</summary>
    public static bool ShouldEmitEdited(DateTimeOffset now, DateTimeOffset? lastEditedAt)
        => lastEditedAt is not { } last || now - last >= EditedCoalesceWindow;

    /// <summary>The FullAccess-equivalent comparison ladder, shared by the shells' member-row
    /// labels and the access card so they never diverge again (R32.8 Finding 9: two private copies
    /// of this ladder already disagreed on combinations like add+complete without edit).</summary>
    /// <remarks>A transfer-offer row labels Owner — its stored <c>SharingInvitation.Role</c> holds
    /// the sharer's own edit-capable truth, projected as all-true at the offer listing (see
    /// <c>AccessSummaryService.ProjectPendingTransferOfferees</c>), which would otherwise ladder to
    /// Full Access. Any consumer that eventually reads the projected value off the offer row needs
    /// the same pre-pass this parameter carries.</remarks>
    public static string PermissionLabel(SharingPermissions permissions, bool isTransfer = false)
    {
        // Checked before the ladder, because a transfer offer's projected all-true permissions
        // would otherwise read "Full Access".
        if (isTransfer) return "Owner";
        var view = permissions.CanView;
        var add = permissions.CanAdd;
        var edit = permissions.CanEdit;
        var complete = permissions.CanComplete;
        // Any combination not matched exactly falls through to a comma list, e.g. view+add+edit
        // without complete gives "View, Add, Edit"; all four false is caught earlier as "No
        // Access".
        return (view, add, edit, complete) switch
        {
            (true, true, true, true) => "Full Access",
            (true, false, false, false) => "View Only",
            (false, false, false, false) => "No Access",
            (true, true, false, true) => "Can Complete",
            _ => List(view, add, edit, complete),
        };

        static string List(bool view, bool add, bool edit, bool complete)
        {
            var parts = new List<string>(4);
            if (view) parts.Add("View");
            if (add) parts.Add("Add");
            if (edit) parts.Add("Edit");
            if (complete) parts.Add("Mark Done");
            return string.Join(", ", parts);
        }
    }

    /// <summary>A set of permission toggles as the stored <c>SharingPermissions.Preset</c> string —
    /// <c>"full"</c>, <c>"view_only"</c>, <c>"can_complete"</c>, or <c>"custom"</c> for any
    /// combination outside those three presets (R32.8 Finding 9: both shells had the same
    /// near-identical mapping, stood up independently). Not a <c>SharingPreset</c> parser — see
    /// that type's doc for the distinction.</summary>
    public static string PermissionPreset(SharingPermissions permissions) => PermissionLabel(permissions) switch
    {
        "Full Access" => "full",
        "View Only" => "view_only",
        "Can Complete" => "can_complete",
        _ => "custom",
    };

    private static IReadOnlyList<Planned> One(ActivityEventType type, string targetId, string? targetName,
        Dictionary<string, string>? details = null) => [new Planned(type, targetId, targetName, details)];

    /// <summary>Edited always ships first (it is the "what changed" line); one assignee-added
    /// event follows for the additions, naming them. An edit that is nothing but an assignee add
    /// emits the assignee event with no Edited — document's edit-vs-assignee-add contract lists
    /// add-assignee separately.</summary>
    private static List<Planned> EditedEvents(TLTask? before, TLTask after, string? name)
    {
        var events = new List<Planned>(2);
        // With no before state there is nothing to diff against, so an Edited event is always
        // emitted.
        if (before is null || IsEdit(before, after))
        {
            events.Add(new Planned(ActivityEventType.TaskEdited, after.Id, name));
        }

        var added = AddedAssignees(before, after);
        if (added.Count > 0)
        {
            // An assignee with no name in the map, or a blank one, appears as "someone"; ids keep
            // their order, e.g. two additions give "Ann, someone".
            var names = added.Select(id => after.AssigneeNames is { } nameMap
                && nameMap.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n
                : "someone");
            events.Add(new Planned(ActivityEventType.TaskAssigneeAdded, after.Id, name, new Dictionary<string, string>
            {
                ["assigneeName"] = string.Join(", ", names),
                ["assigneeIds"] = string.Join(",", added),
            }));
        }

        return events;
    }

    private static bool SameRule(RecurringRule? a, RecurringRule? b)
    {
        // Two null rules are the same; one null and one present differ.
        if (a is null || b is null) return a is null && b is null;
        return a.Frequency == b.Frequency
            && a.Interval == b.Interval
            && a.EndDate == b.EndDate
            && (a.DaysOfWeek ?? []).SequenceEqual(b.DaysOfWeek ?? []);
    }

    private static bool SameChecklistItems(List<SubTask>? a, List<SubTask>? b)
    {
        var left = a ?? [];
        var right = b ?? [];
        if (left.Count != right.Count) return false;
        for (var i = 0; i < left.Count; i++)
        {
            if (!string.Equals(left[i].Id, right[i].Id, StringComparison.Ordinal)) return false;
            if (!string.Equals(left[i].Title, right[i].Title, StringComparison.Ordinal)) return false;
        }
        return true;
    }
}
