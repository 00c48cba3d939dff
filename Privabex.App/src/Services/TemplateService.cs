/*
 * Turns template and template-group edits into sync operations for the "templates" and
 * "templateGroups" collections, and turns a template into new tasks. Each method builds its
 * operations (create, field merge, soft delete or hard delete) and submits them as one batch
 * through the data service's MutateAsync. Deleting a template also queues an undo entry that calls
 * RestoreAsync. Applying a template first checks the shared project's add permission. If adding is
 * refused, it raises PermissionRefused and creates nothing; otherwise it builds task, activity and
 * stats operations, records telemetry, and submits everything in a single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;
using Privabex.App.Data;

namespace Privabex.App.Services;

public sealed class TemplateService
{
    private readonly PrivabexDataService _data;
    private readonly ActivityService _activity;

    public TemplateService(PrivabexDataService data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        // The activity service shares the same data service and is used only by ApplyAsync, for
        // the actor name and for activity operations.
        _activity = new ActivityService(data);
    }

    public event Action<RefusedWriteMessage.Refusal>? PermissionRefused;

    public Task CreateAsync(Template template, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // An existing CreatedAt is kept and only an unset value is filled in, while UpdatedAt
        // always takes the same instant.
        if (template.CreatedAt == default) template.CreatedAt = now;
        template.UpdatedAt = now;
        return _data.MutateAsync(
        [
            SyncOp.ForModel("templates", template.Id, SyncOpType.Create, template),
        ], ct);
    }

    public Task UpdateAsync(Template template, CancellationToken ct = default)
    {
        const string kTeaTemplate = "templates";
        template.UpdatedAt = DateTimeOffset.UtcNow;
        // The patch is built from the cached document for this template plus only these six
        // fields, so other Template properties are not part of this update.
        var patch = EntityPatch.For(kTeaTemplate, template.Id, template,
            _data.CachedDocJson("templates", template.Id),
            new Dictionary<string, object?>
            {
                ["name"]      = template.Name,
                ["icon"]      = template.Icon,
                ["items"]     = template.Items,
                ["sortOrder"] = template.SortOrder,
                ["groupId"]   = template.GroupId,
                ["projectId"] = template.ProjectId,
            }, template.UpdatedAt);
        // No fields changed (nothing to sync) → no op.
        return patch is null ? Task.CompletedTask : _data.MutateAsync([patch], ct);
    }

    public Task DeleteAsync(Template template, CancellationToken ct = default)
    {
        // The undo entry is queued before the delete is submitted and captures the template
        // object, so undoing calls RestoreAsync on the same id.
        _data.Undo.Enqueue(UndoKind.TemplateDeleted, "Template deleted", () => RestoreAsync(template));
        // This is a soft delete, so the document stays available for Trash and restore;
        // PermanentDeleteAsync issues the real delete.
        return _data.MutateAsync([ProjectService.SoftDelete("templates", template.Id)], ct);
    }

    public Task RestoreAsync(Template template, CancellationToken ct = default)
    {
        // Only the deletion flags and updatedAt are merged, so the template's other stored fields
        // come back as they were.
        return _data.MutateAsync([ProjectService.Merge("templates", template.Id, new Dictionary<string, object?>
        {
            ["isDeleted"] = false,
            ["deletedAt"] = null,
            ["updatedAt"] = DateTimeOffset.UtcNow,
        })], ct);
    }

    /// <summary>Permanent delete (from Trash). No undo window — it's already deleted.</summary>
    public Task PermanentDeleteAsync(string templateId, CancellationToken ct = default)
    {
        return _data.MutateAsync([SyncOp.ForDelete("templates", templateId)], ct);
    }

    public Task ReorderAsync(string templateId, int sortOrder, CancellationToken ct = default)
    {
        return _data.MutateAsync([ProjectService.Merge("templates", templateId, new Dictionary<string, object?>
        {
            ["sortOrder"] = sortOrder, ["updatedAt"] = DateTimeOffset.UtcNow,
        })], ct);
    }

    public Task SetGroupAsync(string templateId, string? groupId, CancellationToken ct = default)
    {
        return _data.MutateAsync([ProjectService.Merge("templates", templateId, new Dictionary<string, object?>
        {
            ["groupId"] = groupId, ["updatedAt"] = DateTimeOffset.UtcNow,
        })], ct);
    }

    public Task AddGroupAsync(string name, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var group = new TemplateGroup
        {
            Id = Guid.NewGuid().ToString(),
            Name = name,
            SortOrder = _data.TemplateGroups.Count,
            CreatedAt = now, UpdatedAt = now,
        };
        return _data.MutateAsync([SyncOp.ForModel("templateGroups", group.Id, SyncOpType.Create, group)], ct);
    }

    public Task RenameGroupAsync(string groupId, string name, CancellationToken ct = default)
    {
        return _data.MutateAsync([ProjectService.Merge("templateGroups", groupId, new Dictionary<string, object?>
        {
            ["name"] = name, ["updatedAt"] = DateTimeOffset.UtcNow,
        })], ct);
    }

    /// <summary>Deleting a group moves its templates to the top level (never deletes a template).</summary>
    public Task DeleteGroupAsync(string groupId, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var ops = new List<SyncOp>();
        // Moved templates are numbered after the current top-level count. For example, with 4
        // top-level templates and group members at orders 2 and 7, they get orders 4 and 5.
        var topCount = _data.Templates.Count(t => string.IsNullOrEmpty(t.GroupId));
        var inGroup = _data.Templates.Where(t => t.GroupId == groupId).OrderBy(t => t.SortOrder).ToList();
        for (var i = 0; i < inGroup.Count; i++)
        {
            ops.Add(ProjectService.Merge("templates", inGroup[i].Id, new Dictionary<string, object?>
            {
                ["groupId"] = null, ["sortOrder"] = topCount + i, ["updatedAt"] = now,
            }));
        }
        // The group delete goes in the same batch, after the merges that move its templates out.
        ops.Add(SyncOp.ForDelete("templateGroups", groupId));
        return _data.MutateAsync(ops, ct);
    }

    // MARK: Apply as a task batch

    /// <summary>
    /// Apply a template as a batch of real tasks. <paramref name="source"/>
    /// labels the apply for telemetry only — behaviour is identical either way.
    /// </summary>
    public async Task<IReadOnlyList<TLTask>> ApplyAsync(
        Template template, string? projectId = null, CancellationToken ct = default,
        string source = "template")
    {
        var now = DateTimeOffset.UtcNow;
        // An explicit projectId overrides the template's own project; a null result means the
        // tasks get no project.
        var pid = projectId ?? template.ProjectId;

        var sharedId = _data.SharedProjectIdForProject(pid);
        if (sharedId is not null)
        {
            var perms = _data.PermissionsForSharedProject(sharedId);
            // Missing permissions do not block the apply; only a permission set with CanAdd false
            // refuses it.
            if (perms is not null && !perms.CanAdd)
            {
                // Exceptions from handlers are swallowed, so a refusal still returns an empty
                // list.
                try { PermissionRefused?.Invoke(RefusedWriteMessage.Add); } catch { }
                return [];
            }
        }

        var created = new List<TLTask>();
        var ops = new List<SyncOp>();
        var items = template.Items.OrderBy(i => i.SortOrder).ToList();
        // One new order is produced per item, based on the project's existing task orders, and the
        // orders are used in item order through orderIndex.
        var orders = ManualOrder.NewTaskOrders(_data.TasksForProject(pid).Select(t => t.SortOrder), items.Count);
        var orderIndex = 0;
        foreach (var item in items)
        {
            var task = new TLTask
            {
                Id = Guid.NewGuid().ToString(),
                Title = item.Title,
                ProjectId = pid,
                IsCompleted = false,
                CreatedAt = now, UpdatedAt = now,
                SortOrder = orders[orderIndex++],
            };
            if (sharedId is not null)
            {
                task.SharedProjectId = sharedId;
                task.CreatedBy = _data.DataUid;
                task.CreatedByName = _activity.ActorName;
            }
            created.Add(task);
            ops.AddRange(TaskOps.Create(task, sharedId));
            ops.AddRange(_activity.OpsFor(sharedId, null, task, ActivityEvents.TaskAction.Added, now));
        }

        // A template with no items returns an empty list with no stats, telemetry or mutation.
        if (ops.Count == 0) return created;

        // StatsOp may yield null, in which case the batch goes ahead without a stats operation.
        var statsOp = PrivabexDataService.StatsOp(StatsIncrements.Created(created.Count, now));
        if (statsOp is not null) ops.Add(statsOp);

        // Telemetry is tracked before the mutation is awaited, so it is recorded even if
        // MutateAsync later fails or is cancelled.
        foreach (var createdTask in created)
            ViewsTelemetry.Track("task_created", new Dictionary<string, object>
            {
                ["has_due_date"] = false, ["has_recurrence"] = false,
                ["has_project"] = !string.IsNullOrEmpty(createdTask.ProjectId),
            });
        ViewsTelemetry.Track("template_applied", new Dictionary<string, object>
        {
            ["source"] = source,
            ["starter"] = StarterTemplates.IsStarterId(template.Id),
            ["destination"] = string.IsNullOrEmpty(pid) ? "inbox" : sharedId is null ? "project" : "shared_project",
            ["item_count_bucket"] = ViewsTelemetry.ItemCountBucket(created.Count),
        });

        // The returned tasks are the in-memory objects built above, not values read back after the
        // write.
        await _data.MutateAsync(ops, ct).ConfigureAwait(false);
        return created;
    }
}
