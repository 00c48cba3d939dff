using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.Services;

/// <summary>
/// Reorders and regroups the user's own templates through the ordinary
/// SyncCore mutation path.
/// </summary>
public sealed class TemplateArrangementService
{
    private readonly PrivabexDataService _data;

    public TemplateArrangementService(PrivabexDataService data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
    }

    /// <summary>The user's own templates: not deleted, and not shared with
    /// this account from another one. A template this account owns stays
    /// here whether it is shared or not.</summary>
    public IReadOnlyList<Template> Mine =>
        _data.Templates.Where(t => !t.IsDeleted && !IsSharedWithMe(t)).ToList();

    /// <summary>Live shared-with-me templates: entries this account
    /// does not own, plus shared rows from other accounts. Templates built
    /// from the entries win over any bare shared row in the rare overlap.</summary>
    public IReadOnlyList<Template> SharedWithMe
    {
        get
        {
            var derived = _data.SharedTemplates
                .Where(e => !e.IsOwner)
                .Select(SharedTemplateView.ToTemplate)
                .ToList();

            // Derived shared templates are keyed by their own Id. Plain rows are matched by
            // SharedTemplateId when they have one, so a copy of an entry already shown is skipped.
            var ids = derived.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
            var plain = _data.Templates
                .Where(t => !t.IsDeleted && IsSharedWithMe(t) && !ids.Contains(t.SharedTemplateId ?? t.Id));
            return derived.Concat(plain).ToList();
        }
    }

    /// <summary>All template groups, for the "Move to Group" picker and the
    /// group manager.</summary>
    public IReadOnlyList<TemplateGroup> Groups =>
        TemplateArrangement.OrderedGroups(_data.TemplateGroups);

    /// <summary>A template carrying a shared anchor that another account
    /// owns.</summary>
    private bool IsSharedWithMe(Template t) =>
        !string.IsNullOrEmpty(t.SharedTemplateId)
        && !string.IsNullOrEmpty(t.OwnerId)
        && !_data.IsCallerUid(t.OwnerId);

    /// <summary>
    /// Recomputed on every access from the live groups. Callers read it once into a local so a
    /// single operation sees one set.
    /// </summary>
    private HashSet<string> GroupIds =>
        Groups.Select(g => g.Id).ToHashSet(StringComparer.Ordinal);

    /// <summary>The ids the picker renders for this template's group, in its
    /// order: the group
    /// it actually sits under (its default list when it is in a deleted
    /// group), so the move offers exactly what the picker shows.</summary>
    public IReadOnlyList<string> GroupOrder(Template template)
    {
        var ids = GroupIds;
        var group = TemplateArrangement.ListedGroupId(template, ids);

        return TemplateArrangement
            .InGroupOrder(Mine.Where(t => TemplateArrangement.ListedGroupId(t, ids) == group))
            .Select(t => t.Id)
            .ToList();
    }

    public bool CanMove(Template template, ProjectMove move) =>
        ProjectArrangement.CanMove(GroupOrder(template), template.Id, move);

    /// <summary>Reorders within the template's group. Only the user's own
    /// templates are arranged, so collaborators' shared rows are untouched.</summary>
    public Task MoveAsync(Template template, ProjectMove move, CancellationToken ct = default)
    {
        // The order is the same list the picker shows for this template's group, so CanMove and
        // the move agree on neighbours.
        var order = GroupOrder(template);
        if (!ProjectArrangement.CanMove(order, template.Id, move))
        {
            return Task.CompletedTask;
        }

        // Every row in the group gets its place (ProjectArrangement.Renumber),
        // not only the rows that moved.
        var stored = Mine.ToDictionary(t => t.Id, t => t.SortOrder, StringComparer.Ordinal);

        var writes = ProjectArrangement.Renumber(
            ProjectArrangement.Moved(order, template.Id, move),
            id => stored.TryGetValue(id, out var value) ? value : int.MinValue);

        return Write("templates", writes, ct);
    }

    /// <summary>Moves a template to the end of another group (or back to the
    /// default list, with a null/empty id).</summary>
    public Task MoveToGroupAsync(Template template, string? groupId, CancellationToken ct = default)
    {
        var ids = GroupIds;
        // An empty string and null both mean the default list.
        var target = string.IsNullOrEmpty(groupId) ? null : groupId;

        // Never park a template in a group that does not exist.
        if (target != null && !ids.Contains(target))
        {
            return Task.CompletedTask;
        }

        // Already in the target group is a no-op, and this also covers a template left in a
        // deleted group being "moved" to the default list.
        if (TemplateArrangement.ListedGroupId(template, ids) == target)
        {
            return Task.CompletedTask;
        }

        // The template itself is excluded, so its current sortOrder cannot affect the end
        // position.
        var end = ProjectArrangement.EndOf(
            Mine.Where(t => t.Id != template.Id && TemplateArrangement.ListedGroupId(t, ids) == target)
                .Select(t => t.SortOrder));

        var op = ProjectService.Merge(
            "templates",
            template.Id,
            new Dictionary<string, object?>
            {
                ["groupId"] = target,
                ["sortOrder"] = end,
                ["updatedAt"] = DateTimeOffset.UtcNow,
            });

        return _data.MutateAsync(new[] { op }, ct);
    }

    /// <summary>Whether a group can move up (-1) or down (+1) the arrangement.</summary>
    public bool CanMoveGroup(TemplateGroup group, int delta)
    {
        var ids = Groups.Select(g => g.Id).ToList();
        var index = ids.IndexOf(group.Id);
        // Only the sign of delta counts, so +5 moves one place down, like +1.
        var other = index + Math.Sign(delta);

        // Also false for a group not in Groups, such as one without an id.
        return index >= 0 && delta != 0 && other >= 0 && other < ids.Count;
    }

    /// <summary>Swaps a group with its neighbour. The whole order is
    /// renumbered, so every group gets a place of its own.</summary>
    public Task MoveGroupAsync(TemplateGroup group, int delta, CancellationToken ct = default)
    {
        if (!CanMoveGroup(group, delta))
        {
            return Task.CompletedTask;
        }

        var groups = Groups;
        var order = groups.Select(g => g.Id).ToList();
        var index = order.IndexOf(group.Id);

        // Remove then insert at index±1 swaps with the neighbour. For example, [a,b,c] moving b by
        // -1 gives [b,a,c].
        order.RemoveAt(index);
        order.Insert(index + Math.Sign(delta), group.Id);

        var stored = groups.ToDictionary(g => g.Id, g => g.SortOrder, StringComparer.Ordinal);

        return Write(
            "templateGroups",
            ProjectArrangement.Renumber(order, id => stored[id]),
            ct);
    }

    /// <summary>Creates a template group at the end of the arrangement and
    /// saves it. Returns the group that was saved, or null when the name is
    /// empty.</summary>
    public async Task<TemplateGroup?> CreateGroupAsync(string name, CancellationToken ct = default)
    {
        // A null name becomes null here and returns null below, the same as an empty or
        // whitespace-only name.
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        var group = new TemplateGroup
        {
            Id = Guid.NewGuid().ToString(),
            Name = trimmed!,
            SortOrder = ProjectArrangement.EndOf(Groups.Select(g => g.SortOrder)),
            CreatedAt = now,
            UpdatedAt = now
        };

        await _data.MutateAsync(
            [SyncOp.ForModel("templateGroups", group.Id, SyncOpType.Create, group)],
            ct
        ).ConfigureAwait(false);

        return group;
    }

    private Task Write(
        string collection,
        IReadOnlyList<(string Id, int SortOrder)> writes,
        CancellationToken ct)
    {
        // An empty write list sends no mutation at all.
        if (writes.Count == 0)
        {
            return Task.CompletedTask;
        }

        // One timestamp for the whole batch, so every renumbered row shares the same updatedAt.
        var now = DateTimeOffset.UtcNow;

        var ops = writes
            .Select(w => ProjectService.Merge(
                collection,
                w.Id,
                new Dictionary<string, object?>
                {
                    ["sortOrder"] = w.SortOrder,
                    ["updatedAt"] = now,
                }))
            .ToList();

        return _data.MutateAsync(ops, ct);
    }
}
