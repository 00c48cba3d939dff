using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// One entry in the task row's right-click menu: a plain action, an
/// action carrying a value, a separator, or a submenu.
/// </summary>
public sealed record RowMenuItem(
    RowMenuAction Action,
    string Label,
    string? Hint = null,
    bool IsChecked = false,
    bool IsDestructive = false,
    string? Value = null,
    IReadOnlyList<RowMenuItem>? Children = null)
{
    /// <summary>True for a divider — it needs no value and no
    /// handler.</summary>
    public bool IsSeparator => Action == RowMenuAction.Separator;

    /// <summary>True when the item opens a submenu of
    /// <see cref="Children"/>.</summary>
    public bool IsSubmenu => Children != null;
}

/// <summary>
/// The per-user rights the menu honours. Every right is on by
/// default; an item the user may not use is hidden rather than
/// disabled.
/// </summary>
public sealed record RowPermissions(
    bool CanEdit = true,
    bool CanComplete = true,
    bool CanAdd = true)
{
    /// <summary>Everything allowed.</summary>
    public static readonly RowPermissions All = new();
}

/// <summary>A project as a move target ("Personal", "Work").</summary>
public sealed record MoveTarget(string ProjectId, string Name);

/// <summary>One of a project's columns as a menu target —
/// <paramref name="Key"/> is its stable identity, <paramref name="Title"/>
/// the shown name.</summary>
public sealed record ColumnTarget(string Key, string Title);

/// <summary>
/// Builds the task row's right-click menu: its items, their order,
/// separators and checkmarks.
/// </summary>
public static class TaskRowMenu
{
    public const string Edit = "Edit";
    public const string Complete = "Complete";
    public const string MarkIncomplete = "Mark Incomplete";
    public const string Reschedule = "Reschedule";
    public const string Today = "Today";
    public const string Tomorrow = "Tomorrow";
    public const string NextWeek = "Next Week";
    public const string RemoveDate = "Remove Date";
    public const string PickDate = "Pick a Date…";
    public const string Priority = "Priority";
    public const string MoveToProject = "Move to Project";
    public const string MoveToColumn = "Move to Column";
    public const string Inbox = "Inbox";
    public const string Duplicate = "Duplicate";
    public const string Delete = "Delete";

    /// <summary>
    /// The row's menu. Reschedule, priority and the move submenus go
    /// when the task is completed or the user may not edit it; the
    /// completion item goes when the user may not complete; duplicate
    /// needs the add right and delete the edit right. Every gate shows
    /// or hides — never disables. Move to Project always offers the
    /// Inbox first, then the given projects; Move to Column appears
    /// only when columns are given.
    /// </summary>
    public static IReadOnlyList<RowMenuItem> Build(
        bool isCompleted,
        bool pointer,
        RowPermissions? permissions = null,
        TaskPriority? priority = null,
        string? projectId = null,
        IReadOnlyList<MoveTarget>? moveTargets = null,
        IReadOnlyList<ColumnTarget>? columns = null,
        string? currentColumn = null)
    {
        // A null rights record means every right is on.
        var p = permissions ?? RowPermissions.All;
        var items = new List<RowMenuItem>();

        // Edit, with its key hint, only when the menu came from the
        // pointer.
        if (pointer)
            items.Add(new(RowMenuAction.Edit, Edit, Hint: "E"));
        if (p.CanComplete)
            items.Add(isCompleted
                ? new(RowMenuAction.MarkIncomplete, MarkIncomplete)
                : new(RowMenuAction.Complete, Complete));

        // This gate is separate from the completion gate: a user who may complete but not edit
        // still sees Complete.
        if (!isCompleted && p.CanEdit)
        {
            items.Add(new(
                RowMenuAction.Reschedule,
                Reschedule,
                Children: new[]
                {
                    new RowMenuItem(RowMenuAction.RescheduleToday, Today),
                    new RowMenuItem(RowMenuAction.RescheduleTomorrow, Tomorrow),
                    new RowMenuItem(RowMenuAction.RescheduleNextWeek, NextWeek),
                    new RowMenuItem(RowMenuAction.RemoveDate, RemoveDate),
                    new RowMenuItem(RowMenuAction.Separator, ""),
                    new RowMenuItem(RowMenuAction.PickDate, PickDate),
                }));

            items.Add(new(
                RowMenuAction.Priority,
                Priority,
                Children: Priorities
                    .Select(p => new RowMenuItem(
                        RowMenuAction.SetPriority,
                        p.Label,
                        Value: p.Value,
                        IsChecked: p.Priority == priority))
                    .ToList()));

            // The Inbox first, then each project with an id; the
            // task's current one carries the checkmark.
            var targets = new List<RowMenuItem>
            {
                new(RowMenuAction.MoveToProjectTarget, Inbox,
                    IsChecked: string.IsNullOrEmpty(projectId)),
            };
            foreach (var target in moveTargets ?? Array.Empty<MoveTarget>())
                if (!string.IsNullOrEmpty(target.ProjectId))
                    targets.Add(new RowMenuItem(
                        RowMenuAction.MoveToProjectTarget,
                        target.Name,
                        IsChecked: string.Equals(
                            target.ProjectId, projectId, StringComparison.Ordinal),
                        Value: target.ProjectId));

            items.Add(new(RowMenuAction.MoveToProject, MoveToProject,
                Children: targets));

            // Hidden, not disabled, where there's nowhere to move; the
            // task's current column carries the checkmark.
            if (columns is { Count: > 0 })
                items.Add(new(
                    RowMenuAction.MoveToColumn, MoveToColumn,
                    Children: columns.Select(c => new RowMenuItem(
                        RowMenuAction.MoveToColumnTarget,
                        c.Title,
                        IsChecked: string.Equals(
                            c.Key, currentColumn, StringComparison.Ordinal),
                        Value: c.Key)).ToList()));
        }

        // A divider before the plain actions.
        items.Add(new(RowMenuAction.Separator, ""));
        if (p.CanAdd)
            items.Add(new(RowMenuAction.Duplicate, Duplicate));
        if (p.CanEdit)
            items.Add(new(
                RowMenuAction.Delete, Delete,
                Hint: pointer ? "Del" : null,
                IsDestructive: true));
        // Hidden groups can leave a leading, doubled or trailing divider; tidying here means
        // callers never see one, e.g. a completed task with no add or edit rights ends on its
        // completion item alone.
        return TidySeparators(items);
    }

    /// <summary>
    /// The four priority choices, in the priority submenu's order.
    /// </summary>
    public static readonly IReadOnlyList<(string Value, string Label, TaskPriority? Priority)>
        Priorities =
    [
        ("none", "None", null),
        ("low", "Low", TaskPriority.Low),
        ("medium", "Medium", TaskPriority.Medium),
        ("high", "High", TaskPriority.High),
    ];

    /// <summary>
    /// Drops dividers that lead, trail or follow another divider, so
    /// an absent group leaves no blank.
    /// </summary>
    public static IReadOnlyList<RowMenuItem> TidySeparators(
        IReadOnlyList<RowMenuItem> items)
    {
        var kept = new List<RowMenuItem>(items.Count);
        foreach (var item in items)
        {
            // A divider is dropped when nothing precedes it or the last kept item is already a
            // divider, so runs collapse to one and a leading divider vanishes.
            if (item.IsSeparator && (kept.Count == 0 || kept[^1].IsSeparator))
                continue;
            kept.Add(item);
        }
        // Trailing dividers can only be known once the list is walked, so they are trimmed
        // afterwards; an all-divider input comes back empty.
        while (kept.Count > 0 && kept[^1].IsSeparator)
            kept.RemoveAt(kept.Count - 1);
        return kept;
    }

    /// <summary>The task priority a priority-submenu choice names;
    /// null clears the priority.</summary>
    public static TaskPriority? PriorityFor(string value) => value switch
    {
        "low" => TaskPriority.Low,
        "medium" => TaskPriority.Medium,
        "high" => TaskPriority.High,
        _ => null,
    };
}
