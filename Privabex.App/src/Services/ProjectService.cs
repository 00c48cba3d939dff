using System.Text.Json;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;
using Privabex.App.Data;

namespace Privabex.App.Services;

/// <summary>
/// Projects and their groups end to end: create, edit (merging only what the
/// screen changed, over the copy it opened from), delete and restore, and group
/// create/rename/delete. Deleting a group leaves its projects in place — they
/// fall back into the ungrouped list rather than disappearing with it.
/// </summary>
public sealed class ProjectService
{
    private readonly PrivabexDataService _data;

    public ProjectService(PrivabexDataService data) => _data = data ?? throw new ArgumentNullException(nameof(data));

    // ---- projects ----------------------------------------------------

    /// <summary>Appends a new project with a fresh identity.</summary>
    public Task CreateAsync(Project project, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // A caller-set CreatedAt is kept; only a default one is filled in.
        if (project.CreatedAt == default) project.CreatedAt = now;
        project.UpdatedAt = now;
        return _data.MutateAsync(new[] { SyncOp.ForModel("projects", project.Id, SyncOpType.Put, project) }, ct);
    }

    /// <summary>
    /// Saves an edit as one per-field merge over the copy the screen opened from,
    /// when the project is still cached; otherwise without a base.
    /// </summary>
    public Task UpdateAsync(Project project, string opened, CancellationToken ct = default)
    {
        project.UpdatedAt = DateTimeOffset.UtcNow;
        // The merge covers only the edit-screen fields, compared against the opened copy; a null
        // op means nothing to write.
        var op = EntityPatch.For("projects", project.Id, project, SaveBase(project.Id, opened),
            EditableFields(project), project.UpdatedAt);
        // When the patch finds no changes it returns null and no write happens.
        return op is null ? Task.CompletedTask : _data.MutateAsync(new[] { op }, ct);
    }

    /// <summary>
    /// Saves only the per-member fields — sort order, group, and the two hide-from
    /// toggles — as one merge over the opened copy.
    /// </summary>
    public Task UpdateMemberFieldsAsync(Project project, string? opened, CancellationToken ct = default)
    {
        project.UpdatedAt = DateTimeOffset.UtcNow;
        var op = EntityPatch.For("projects", project.Id, project, SaveBase(project.Id, opened),
            new Dictionary<string, object?>
            {
                ["sortOrder"] = project.SortOrder,
                ["groupId"] = project.GroupId,
                ["hideFromToday"] = project.HideFromToday,
                ["hideFromInbox"] = project.HideFromInbox,
            }, project.UpdatedAt);
        return op is null ? Task.CompletedTask : _data.MutateAsync(new[] { op }, ct);
    }

    /// <summary>
    /// The copy a save is based on: the copy the form opened from while the project is
    /// still cached, otherwise <c>null</c>.
    /// </summary>
    private string? SaveBase(string projectId, string? opened)
        => _data.CachedDocJson("projects", projectId) is not null ? opened : null;

    /// <summary>The edit-screen fields, as opened — the basis for <see cref="UpdateAsync"/>'s merge.</summary>
    public static string OpenedCopy(Project project)
        => JsonSerializer.Serialize(EditableFields(project), SyncJson.Options);

    /// <summary>
    /// Sets the sort order on an opened project copy, leaving its other fields as they are.
    /// </summary>
    public static string WithSortOrder(string opened, int sortOrder)
    {
        // Text that does not parse to a JSON object starts from an empty object, so the result
        // then holds only sortOrder.
        var node = System.Text.Json.Nodes.JsonNode.Parse(opened) as System.Text.Json.Nodes.JsonObject
                   ?? new System.Text.Json.Nodes.JsonObject();
        node["sortOrder"] = sortOrder;
        return node.ToJsonString(SyncJson.Options);
    }

    /// <summary>Soft-deletes a project, with an undo that restores it.</summary>
    public Task DeleteAsync(Project project, CancellationToken ct = default)
    {
        // The undo is queued before the delete is written, and it restores by clearing isDeleted
        // and deletedAt.
        _data.Undo.Enqueue(UndoKind.ProjectDeleted, "Project deleted", () => RestoreAsync(project));
        return _data.MutateAsync(new[] { SoftDelete("projects", project.Id) }, ct);
    }

    /// <summary>Undoes a soft delete.</summary>
    public Task RestoreAsync(Project project, CancellationToken ct = default)
        => _data.MutateAsync(new[]
        {
            Merge("projects", project.Id, new Dictionary<string, object?>
                { ["isDeleted"] = false, ["deletedAt"] = null, ["updatedAt"] = DateTimeOffset.UtcNow }),
        }, ct);

    /// <summary>
    /// Fully removes a project document from the store. Never undone.
    /// </summary>
    public Task PermanentDeleteAsync(string projectId, CancellationToken ct = default)
        => _data.MutateAsync(new[] { SyncOp.ForDelete("projects", projectId) }, ct);

    /// <summary>Stores a new position in the project order.</summary>
    public Task ReorderAsync(string projectId, int sortOrder, CancellationToken ct = default)
        => _data.MutateAsync(new[]
        {
            Merge("projects", projectId, new Dictionary<string, object?>
                { ["sortOrder"] = sortOrder, ["updatedAt"] = DateTimeOffset.UtcNow }),
        }, ct);

    /// <summary>
    /// Lists a project under a group, or — with <c>null</c> — under no group, without
    /// touching wherever the project is in the listing.
    /// </summary>
    public Task SetGroupAsync(string projectId, string? groupId, CancellationToken ct = default)
        => _data.MutateAsync(new[]
        {
            Merge("projects", projectId, new Dictionary<string, object?>
                { ["groupId"] = groupId, ["updatedAt"] = DateTimeOffset.UtcNow }),
        }, ct);

    /// <summary>Stores a project's kanban columns.</summary>
    public Task SetKanbanColumnsAsync(string projectId, IReadOnlyList<string> columns, CancellationToken ct = default)
        => _data.MutateAsync(new[]
        {
            Merge("projects", projectId, new Dictionary<string, object?>
                { ["kanbanColumns"] = new List<string>(columns), ["updatedAt"] = DateTimeOffset.UtcNow }),
        }, ct);

    // ---- project groups ----------------------------------------------

    /// <summary>Appends a new empty group.</summary>
    public Task CreateGroupAsync(ProjectGroup group, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        if (group.CreatedAt == default) group.CreatedAt = now;
        group.UpdatedAt = now;
        return _data.MutateAsync(new[] { SyncOp.ForModel("projectGroups", group.Id, SyncOpType.Put, group) }, ct);
    }

    /// <summary>Renames a group, as a one-field merge.</summary>
    public Task RenameGroupAsync(ProjectGroup group, string name, CancellationToken ct = default)
    {
        group.Name = name;
        group.UpdatedAt = DateTimeOffset.UtcNow;
        // The base here is the cached document, not a copy the screen opened from.
        var op = EntityPatch.For("projectGroups", group.Id, group, _data.CachedDocJson("projectGroups", group.Id),
            new Dictionary<string, object?> { ["name"] = group.Name }, group.UpdatedAt);
        return op is null ? Task.CompletedTask : _data.MutateAsync(new[] { op }, ct);
    }

    /// <summary>
    /// Deletes a group's record and puts its projects back to ungrouped
    /// (<c>groupId</c> <c>null</c>) in the same batch.
    /// </summary>
    public Task DeleteGroupAsync(string groupId, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>();
        // Every cached project is checked, deleted ones included, so none is left pointing at the
        // removed group.
        foreach (var p in _data.Projects)
        {
            if (p.GroupId != groupId) continue;
            ops.Add(Merge("projects", p.Id, new Dictionary<string, object?>
                { ["groupId"] = null, ["updatedAt"] = now }));
        }
        // The group record is deleted last, in the same batch as the project merges that ungroup
        // its projects.
        ops.Add(SyncOp.ForDelete("projectGroups", groupId));
        return _data.MutateAsync(ops, ct);
    }

    // ---- helpers -----------------------------------------------------

    internal static SyncOp SoftDelete(string collection, string docId)
    {
        var now = DateTimeOffset.UtcNow;
        var fields = new Dictionary<string, object?> { ["isDeleted"] = true, ["deletedAt"] = now, ["updatedAt"] = now };
        return Merge(collection, docId, fields);
    }

    internal static SyncOp Merge(string collection, string docId, Dictionary<string, object?> fields)
    {
        // Serialized with the sync options, so field names and value formats match every other
        // sync write.
        var element = JsonSerializer.SerializeToElement(fields, SyncJson.Options);
        return new SyncOp(collection, docId, SyncOpType.Merge, element);
    }

    private static Dictionary<string, object?> EditableFields(Project project) => new()
    {
        ["name"] = project.Name,
        ["icon"] = project.Icon,
        ["color"] = project.Color,
        ["sortOrder"] = project.SortOrder,
        ["defaultView"] = project.DefaultView,
        ["kanbanColumns"] = project.KanbanColumns,
        ["hideFromToday"] = project.HideFromToday,
        ["hideFromInbox"] = project.HideFromInbox,
        ["groupId"] = project.GroupId,
    };
}
