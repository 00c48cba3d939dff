using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.Services;

/// <summary>
/// Where projects and their groups sit in the listing. The ordering logic lives in
/// <see cref="ProjectArrangement"/>. This is the one place that turns "move Work down"
/// or "list this under that group" into sync writes.
/// </summary>
public sealed class ProjectArrangementService
{
    private readonly PrivabexDataService _data;
    public ProjectArrangementService(PrivabexDataService data)
        => _data = data ?? throw new ArgumentNullException(nameof(data));

    /// <summary>
    /// Deleted projects and inboxes never take part in ordering, moves or drops.
    /// </summary>
    private IReadOnlyList<Project> Listable => ProjectListVisibility.Listable(_data.Projects);

    /// <summary>Groups in their listed order.</summary>
    public IReadOnlyList<ProjectGroup> Groups => ProjectArrangement.OrderedGroups(_data.ProjectGroups);

    /// <summary>Ids of the groups that exist.</summary>
    private HashSet<string> GroupIds => Groups.Select(g => g.Id).ToHashSet(StringComparer.Ordinal);

    /// <summary>Which group a project is listed under, or <c>null</c>.</summary>
    public string? GroupOf(Project project) => ProjectArrangement.ListedGroupId(project, GroupIds);

    /// <summary>
    /// The ids of the listable projects in the same group as <paramref name="project"/>,
    /// in their listed order.
    /// </summary>
    public IReadOnlyList<string> GroupOrder(Project project)
    {
        var ids = GroupIds;
        // Projects under a group that no longer exists resolve like ungrouped ones, because
        // ListedGroupId is given the set of existing ids.
        var group = ProjectArrangement.ListedGroupId(project, ids);
        return ProjectArrangement.InGroupOrder(
            Listable.Where(p => ProjectArrangement.ListedGroupId(p, ids) == group))
            .Select(p => p.Id).ToList();
    }

    /// <summary>Whether <paramref name="project"/> can move that way within its own group.</summary>
    public bool CanMove(Project project, ProjectMove move) => ProjectArrangement.CanMove(GroupOrder(project), project.Id, move);

    /// <summary>
    /// Moves a project within the group it is listed under and writes the group's
    /// renumbered order.
    /// </summary>
    public Task MoveAsync(Project project, ProjectMove move, CancellationToken ct = default)
    {
        var order = GroupOrder(project);
        if (!ProjectArrangement.CanMove(order, project.Id, move)) return Task.CompletedTask;

        // What each project's order was at, so the ones that did not move are left at
        // what the store holds rather than at the number they happen to carry.
        var stored = Listable.ToDictionary(p => p.Id, p => p.SortOrder, StringComparer.Ordinal);
        // Renumber receives each id's stored order, so an id missing from the listing
        // (int.MinValue) is never mistaken for one already at its new number.
        var writes = ProjectArrangement.Renumber(
            ProjectArrangement.Moved(order, project.Id, move),
            id => stored.TryGetValue(id, out var n) ? n : int.MinValue);
        return Write("projects", writes, ct);
    }

    /// <summary>
    /// Whether <paramref name="movedId"/> can be dropped on <paramref name="targetId"/>.
    /// Only within one group — a project cannot be dragged into a group from outside it.
    /// </summary>
    public bool CanDrop(string movedId, string targetId)
    {
        // Dropping a project on itself is never a move.
        if (string.Equals(movedId, targetId, StringComparison.Ordinal)) return false;
        var listable = Listable;
        var moved = listable.FirstOrDefault(p => string.Equals(p.Id, movedId, StringComparison.Ordinal));
        var target = listable.FirstOrDefault(p => string.Equals(p.Id, targetId, StringComparison.Ordinal));
        if (moved is null || target is null) return false;
        var ids = GroupIds;
        return ProjectArrangement.ListedGroupId(moved, ids) == ProjectArrangement.ListedGroupId(target, ids);
    }

    /// <summary>
    /// Drops a project on another — above it, or below it when <paramref name="after"/> —
    /// inside their group. A drop that lands where the project already is writes nothing.
    /// </summary>
    public Task DropAsync(string movedId, string targetId, bool after, CancellationToken ct = default)
    {
        if (!CanDrop(movedId, targetId)) return Task.CompletedTask;
        var moved = Listable.First(p => string.Equals(p.Id, movedId, StringComparison.Ordinal));
        var order = GroupOrder(moved);
        // A target index of -1 cannot occur here, since CanDrop already found the target in the
        // same group; with after set, the landing index is one past the target, so dropping on the
        // last project gives order.Count.
        var landing = IndexOfId(order, targetId) + (after ? 1 : 0);
        var rest = ProjectArrangement.Dropped(order, movedId, landing);
        // An unchanged order means the drop landed where the project already was, so nothing is
        // written.
        if (rest.SequenceEqual(order, StringComparer.Ordinal)) return Task.CompletedTask;

        // What each project's order was at, so the ones that did not move are left at
        // what the store holds rather than at the number they happen to carry.
        var stored = Listable.ToDictionary(p => p.Id, p => p.SortOrder, StringComparer.Ordinal);
        var writes = ProjectArrangement.Renumber(rest,
            id => stored.TryGetValue(id, out var n) ? n : int.MinValue);
        return Write("projects", writes, ct);
    }

    /// <summary>
    /// Returns -1 when the id is absent.
    /// </summary>
    private static int IndexOfId(IReadOnlyList<string> ids, string id)
    {
        for (var i = 0; i < ids.Count; i++)
            if (string.Equals(ids[i], id, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>
    /// Lists a project under a group, or under none (<c>null</c>, empty or
    /// <c>__default__</c>), placing it after the projects it joins. An unknown group
    /// is ignored.
    /// </summary>
    public Task MoveToGroupAsync(Project project, string? groupId, CancellationToken ct = default)
    {
        var ids = GroupIds;
        // "__default__" is the ungrouped bucket, so it collapses to null together with null and
        // empty.
        var target = string.IsNullOrEmpty(groupId) || groupId == "__default__" ? null : groupId;
        // An id that names no existing group writes nothing, rather than listing the project under
        // a group that cannot be shown.
        if (target is not null && !ids.Contains(target)) return Task.CompletedTask;
        // Already listed there, so nothing is written and the project keeps its place.
        if (ProjectArrangement.ListedGroupId(project, ids) == target) return Task.CompletedTask;

        // Placed after the other projects already listed under the target.
        var sortOrder = ProjectArrangement.EndOf(Listable
            .Where(p => p.Id != project.Id && ProjectArrangement.ListedGroupId(p, ids) == target)
            .Select(p => p.SortOrder));
        // Group and order change in one merge, so the project never shows under the new group at
        // its old position.
        var op = ProjectService.Merge("projects", project.Id, new Dictionary<string, object?>
        {
            ["groupId"] = target,
            ["sortOrder"] = sortOrder,
            ["updatedAt"] = DateTimeOffset.UtcNow,
        });
        return _data.MutateAsync(new[] { op }, ct);
    }

    /// <summary>Whether a group can move that way.</summary>
    public bool CanMoveGroup(ProjectGroup group, int delta) => ProjectArrangement.CanMoveGroup(Groups, group.Id, delta);

    /// <summary>Moves a group up or down past its neighbour, writing the whole group order.</summary>
    public Task MoveGroupAsync(ProjectGroup group, int delta, CancellationToken ct = default)
    {
        var groups = Groups;
        if (!ProjectArrangement.CanMoveGroup(groups, group.Id, delta)) return Task.CompletedTask;
        var stored = groups.ToDictionary(g => g.Id, g => g.SortOrder, StringComparer.Ordinal);
        // Group moves renumber every group against its stored order, the same way project moves do
        // inside a group.
        var writes = ProjectArrangement.Renumber(ProjectArrangement.MovedGroup(groups, group.Id, delta),
            id => stored.TryGetValue(id, out var n) ? n : int.MinValue);
        return Write("projectGroups", writes, ct);
    }

    /// <summary>Creates an empty group at the end of the group order. <c>null</c> when the name is blank.</summary>
    public async Task<ProjectGroup?> CreateGroupAsync(string? name, CancellationToken ct = default)
    {
        // A name that is only whitespace is treated as blank and creates nothing.
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        var group = new ProjectGroup
        {
            Id = Guid.NewGuid().ToString(),
            Name = trimmed,
            SortOrder = ProjectArrangement.EndOf(Groups.Select(g => g.SortOrder)),
        };
        await new ProjectService(_data).CreateGroupAsync(group, ct).ConfigureAwait(false);
        return group;
    }

    private Task Write(string collection, IReadOnlyList<(string Id, int SortOrder)> writes, CancellationToken ct)
    {
        // An empty renumbering writes nothing instead of sending an empty batch.
        if (writes.Count == 0) return Task.CompletedTask;
        // One timestamp for the whole batch, so every row in a renumbering carries the same
        // updatedAt.
        var now = DateTimeOffset.UtcNow;
        var ops = writes.Select(w => ProjectService.Merge(collection, w.Id, new Dictionary<string, object?>
        {
            ["sortOrder"] = w.SortOrder,
            ["updatedAt"] = now,
        })).ToList();
        return _data.MutateAsync(ops, ct);
    }
}
