using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// The logic shared by the desktop row surfaces — the Task List renderer and
/// the experimental Agenda — so the rich row controls live in ONE place on
/// desktop (the "one codebase" rule extended): the `…` context menu, the
/// inline expand panel, and the actions behind them.
///
/// It owns ZERO storage: the menu ENUMERATES from the same service entry
/// points the rows call, and the expansion set is per-window UI state.
///
/// The Tasks Window row is deliberately NOT a consumer: it has its own,
/// narrower menu (InlineMenu + RowMenuFlyoutView) and is already free to edit.
/// </summary>
public sealed class TaskRowController
{
    private readonly PrivabexDataService _data;
    private readonly TaskService _tasks;
    private readonly Action<TLTask> _openEditor;
    /// <summary>
    /// Ordinal comparison: task ids are matched exactly, never by culture or case.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);

    public TaskRowController(PrivabexDataService data, TaskService tasks, Action<TLTask> openEditor)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _tasks = tasks ?? throw new ArgumentNullException(nameof(tasks));
        _openEditor = openEditor ?? throw new ArgumentNullException(nameof(openEditor));
    }

    /// <summary>
    /// Fired when the user must pick a custom date: due is a DATE with no
    /// time, so there is no inline row control to open — the host shows the
    /// one shared calendar popup instead (the Task Editor's button opens that
    /// same popup; the controller only names who asked). Delivered while that
    /// task still carries its OLD due; the host re-resolves the task before
    /// applying a day, so a pick never writes to anything gone.
    /// </summary>
    public event Action<TLTask>? PickDateRequested;

    /// <summary>Fired after any expand/collapse, so the host appends+repaints.</summary>
    public event Action? ExpandedChanged;

    /// <summary>
    /// The small right-aligned "Added by X" sublabel, or null when the task
    /// isn't worth a line (no creator info, or it's the local person's own and
    /// the setting wants only others) — the ONE place every desktop row
    /// consults it. Reads settings at call time, so a setting flip shows on
    /// the next frame.
    /// </summary>
    public string? AddedByFor(TLTask task) => AddedBy.RowLine(_data, task);

    /// <summary>
    /// What the local person may do on this task: OWNED projects keep every
    /// row affordance; a SHARED task is bounded by the owner's grant, looked up
    /// off the SharingStore behind IDataService (the same store the editor
    /// readonly gate reads), so the two can never disagree. Inherited tasks
    /// resolve against the EFFECTIVE project's shared grant (its root pair),
    /// exactly like the editor.
    /// </summary>
    public RowPermissions PermissionsFor(TLTask task)
    {
        // `task` may be the agenda's independently-loaded snapshot — re-resolve
        // the LIVE record first, exactly like the editor, or a revoked grant /
        // a just-toggled sub-permission is invisible to an open surface.
        var located = _data.LocateTask(task.Id);
        // The live record's shared id wins; only when the task can't be located does the
        // snapshot's project decide, so a task moved since the snapshot is judged by where it
        // lives now.
        var sharedId = located?.SharedProjectId ?? _data.SharedProjectIdForProject(task.ProjectId);
        var p = sharedId is null ? null : _data.PermissionsForSharedProject(sharedId);
        // No shared id, or no stored grant for it, means the project is treated as owned and every
        // row affordance stays on.
        return p is null ? RowPermissions.All : new RowPermissions(p.CanEdit, p.CanComplete, p.CanAdd);
    }

    /// <summary>
    /// Folder-scoped twin for the inline-add target glyph: a TARGET that is
    /// truly shared with the local person carries that grant (Add off → the
    /// folder is not a pickable stamp target). Inherited rows use
    /// <see cref="PermissionsFor(TLTask)"/> and resolve the EFFECTIVE project
    /// — a row inheriting `inboxish` stamped to a shared leaf keeps the leaf's
    /// grant and is bounded exactly like the editor.
    /// </summary>
    public RowPermissions PermissionsForProject(string? projectId)
    {
        var sharedId = _data.SharedProjectIdForProject(projectId);
        var p = sharedId is null ? null : _data.PermissionsForSharedProject(sharedId);
        return p is null ? RowPermissions.All : new RowPermissions(p.CanEdit, p.CanComplete, p.CanAdd);
    }

    /// <summary>
    /// What the inline move TARGET may pick: listable projects (minus the
    /// protected inbox layer — the editor's mutable-target shape) whose
    /// truly-shared grant (if any) allows Add. Owned and unshared projects
    /// always pass.
    /// </summary>
    public IReadOnlyList<MoveTarget> MoveTargets()
    {
        var results = new List<MoveTarget>();
        foreach (var p in ProjectListVisibility.Listable(_data.Projects))
        {
            // Owned projects own their visible boundary; only stored shared
            // projects carry a grant, and a shared project whose grant
            // withholds Add is not offered.
            var sharedId = _data.SharedProjectIdForProject(p.Id);
            if (sharedId is not null)
            {
                var grant = _data.PermissionsForSharedProject(sharedId);
                // A shared project with no stored grant is still offered; only an explicit grant
                // that withholds Add removes it.
                if (grant is not null && !grant.CanAdd) continue;
            }
            // An empty or null project name falls back to the label "Project" so the menu never
            // shows a blank entry.
            results.Add(new MoveTarget(p.Id, string.IsNullOrEmpty(p.Name) ? "Project" : p.Name));
        }
        return results;
    }

    /// <summary>
    /// Menu items for a task, in display order — permission-gated, with
    /// "Mark incomplete" where "Complete" would be and no delete backdoor on
    /// repeats (see TaskRowMenu / MoveTaskToTrashRules). Surfaces that have
    /// columns (only Task List: the board is Kanban-only) supply them and the
    /// current column. Values are LIVE-resolved.
    /// </summary>
    public IReadOnlyList<RowMenuItem> BuildMenu(
        TLTask task, IReadOnlyList<ColumnTarget>? columns = null, string? currentColumn = null)
    {
        // Menu state is built from the live record when it can be found, so completion, priority
        // and project reflect edits made since the row's copy was taken.
        var t = _data.LocateTask(task.Id)?.Task ?? task;
        return TaskRowMenu.Build(
            t.IsCompleted, pointer: true, PermissionsFor(t), t.Priority, t.ProjectId,
            MoveTargets(), columns, currentColumn);
    }

    /// <summary>
    /// Execute one menu action against the task, through the same service +
    /// projection pipeline the desktop uses. Menu VALUES are LIVE-resolved.
    /// </summary>
    public Task InvokeAsync(
        RowMenuItem item, TLTask task,
        Func<TLTask, string, Task>? moveToColumn = null, string surface = "row")
    {
        switch (item.Action)
        {
            case RowMenuAction.Edit:
                _openEditor(task);
                return Task.CompletedTask;
            case RowMenuAction.Complete:
                return _tasks.SetCompletedAsync(task, true);
            case RowMenuAction.MarkIncomplete:
                return _tasks.SetCompletedAsync(task, false);
            case RowMenuAction.RescheduleToday:
                return _tasks.RescheduleAsync(task, TaskOps.RescheduleOption.Today);
            case RowMenuAction.RescheduleTomorrow:
                return _tasks.RescheduleAsync(task, TaskOps.RescheduleOption.Tomorrow);
            case RowMenuAction.RescheduleNextWeek:
                return _tasks.RescheduleAsync(task, TaskOps.RescheduleOption.NextWeek);
            case RowMenuAction.RemoveDate:
                return _tasks.RescheduleAsync(task, TaskOps.RescheduleOption.NoDate);
            case RowMenuAction.PickDate:
                // No Task Editor round trip: the host shows the shared
                // calendar anchored to its surface, exactly like the editor's
                // Pick date button.
                RequestPickDate(task);
                return Task.CompletedTask;
            case RowMenuAction.SetPriority:
                return _tasks.SetPriorityAsync(task, TaskRowMenu.PriorityFor(item.Value));
            case RowMenuAction.MoveToProjectTarget:
                // Menu items of this action are expected to carry the target project id in Value;
                // the null-forgiving operator assumes that.
                return _tasks.SetProjectAsync(task, item.Value!);
            case RowMenuAction.MoveToColumnTarget:
                // With no column value or no column handler (surfaces without columns), this is a
                // no-op rather than an error.
                return item.Value is { } column && moveToColumn is not null ? moveToColumn(task, column) : Task.CompletedTask;
            case RowMenuAction.Duplicate:
                // Duplicate re-resolves the live record, unlike the other actions, which act on
                // the supplied copy.
                return _tasks.DuplicateAsync(_data.LocateTask(task.Id)?.Task ?? task, surface);
            case RowMenuAction.Delete:
                return _tasks.DeleteAsync(task);
            // Unknown actions complete immediately without touching the task.
            default:
                return Task.CompletedTask;
        }
    }

    public void Open(TLTask task) => _openEditor(task);

    public Task ToggleCompleteAsync(TLTask task) => _tasks.ToggleCompleteAsync(task);
    public Task DeleteAsync(TLTask task) => _tasks.DeleteAsync(task);

    /// <summary>Duplicate ignores the supplied copy and works off the LIVE record, so stale menu state can never resurrect an edit (TaskService.DuplicateAsync's spec).</summary>
    public Task DuplicateAsync(TLTask task, string surface = "row") => _tasks.DuplicateAsync(_data.LocateTask(task.Id)?.Task ?? task, surface);
    public Task RemoveRepeatAsync(TLTask task) => _tasks.RemoveRepeatAsync(task);
    public Task MoveAsync(TLTask task, string projectId) => _tasks.SetProjectAsync(task, projectId);
    public Task SetPriorityAsync(TLTask task, TaskPriority? priority) => _tasks.SetPriorityAsync(task, priority);

    public void RequestPickDate(TLTask task)
    {
        // An exception thrown by a host handler is swallowed here, so a failing calendar host
        // never breaks the menu action that asked for the pick.
        try { PickDateRequested?.Invoke(task); } catch { }
    }

    /// <summary>Quick reschedule straight to a chosen calendar day (stamp middle-of-day, like Pick date).</summary>
    public Task SetDueDayAsync(TLTask task, DateTime day) => _tasks.SetDueDayAsync(task, day);
    /// <summary>
    /// Same path as the menu's Remove date, through the NoDate reschedule option.
    /// </summary>
    public Task RemoveDateAsync(TLTask task) => _tasks.RescheduleAsync(task, TaskOps.RescheduleOption.NoDate);

    /// <summary>The calendar's initial SELECTION: the task's due local calendar day; today is only its fallback month.</summary>
    public static DateTime? DueDayOf(TLTask task) => task.DueDate?.LocalDateTime.Date;

    /// <summary>
    /// Whether this task's inline expand panel is open — the row's ONE source,
    /// so the "show only the header" rendering check is a single call. State is
    /// per controller (per open surface), ephemeral, in-memory — never resolved
    /// or persisted.
    /// </summary>
    public bool IsExpanded(string taskId) => _expanded.Contains(taskId);

    public void ToggleExpanded(string taskId)
    {
        // Remove returns false when the id wasn't open, so one call flips the state either way.
        if (!_expanded.Remove(taskId)) _expanded.Add(taskId);
        // Handler exceptions are swallowed so a failing repaint can't leave the set toggled but
        // the call throwing.
        try { ExpandedChanged?.Invoke(); } catch { }
    }

    /// <summary>Drop every open panel and tell the host — the experimental daily-note clear.</summary>
    public void CollapseAll()
    {
        // An already-empty set skips the notification, sparing the host a needless repaint.
        if (_expanded.Count == 0) return;
        _expanded.Clear();
        try { ExpandedChanged?.Invoke(); } catch { }
    }

    // Bulk operations.

    /// <summary>Users mix the mouse menu (intent) with shortcuts (mechanism):
    /// the shortcut path often has NO intended target surface, so it carries
    /// the honest "unscoped" sentinel.</summary>
    private static void TrackBulk(string action, int count, string surface) =>
        ViewsTelemetry.Track("bulk_action_used", new Dictionary<string, object?>
        {
            ["action"] = action,
            ["count_bucket"] = ViewsTelemetry.CountBucket(count),
            ["surface"] = surface,
        });

    public Task BulkCompleteAsync(IReadOnlyCollection<TLTask> tasks, string surface)
    {
        // Usage is recorded before the operation runs, so a failed bulk action is still counted;
        // only a count bucket is sent, not the exact size.
        TrackBulk("complete", tasks.Count, surface);
        return _tasks.CompleteAllAsync(tasks);
    }
    public Task BulkDeleteAsync(IReadOnlyCollection<TLTask> tasks, string surface)
    {
        TrackBulk("delete", tasks.Count, surface);
        return _tasks.DeleteAllAsync(tasks);
    }
    public Task BulkMoveAsync(IReadOnlyCollection<TLTask> tasks, string projectId, string surface)
    {
        TrackBulk("move", tasks.Count, surface);
        return _tasks.MoveAllAsync(tasks, projectId);
    }

    /// <summary>Closed-only selections deliberately show NO bulk bar (the Task
    /// List header owns Restore/delete-forever; a bulk Delete would re-trash
    /// rows the user deliberately emptied out of the Trash).</summary>
    public static bool AnyOpen(IEnumerable<TLTask> tasks) => tasks.Any(t => !t.IsCompleted);
}
