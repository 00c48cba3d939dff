/*
 * Turns task changes into activity-feed events and wraps each one as an upsert sync op in the
 * "sharedActivity" model, scoped to a shared project. OpsFor asks ActivityEvents which events a
 * before/after pair implies. EditedOps builds a lone edit event, and LogAsync builds one event and
 * hands it straight to the data service. TaskEdited events from OpsFor and EditedOps share a
 * per-task throttle: a lock-guarded map of the last accepted edit time. Actor id and name are read
 * each time an op is built, so they follow the current sign-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.Services;

public sealed class ActivityService
{
    private readonly PrivabexDataService _data;
    private readonly Func<string> _actorId;
    private readonly Func<string> _actorName;
    /// <summary>
    /// Last accepted TaskEdited time per task id, with ordinal keys; this class only adds or
    /// overwrites entries.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastEdited = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public ActivityService(PrivabexDataService data, Func<string>? actorId = null, Func<string>? actorName = null)
    {
        _data      = data ?? throw new ArgumentNullException(nameof(data));
        _actorId   = actorId!;
        _actorName = actorName!;
    }

    /// <summary>
    /// Prefers the data service's DataUid, then the supplied delegate, and ends at an empty string
    /// when both give null.
    /// </summary>
    public string ActorId => _data.DataUid ?? _actorId?.Invoke() ?? "";

    /// <summary>
    /// If the supplied name contains '@' it is cut to its local part, so "sam@host" becomes "sam";
    /// a null or empty result falls back to the data service's display name.
    /// </summary>
    public string ActorName =>
        ActorNameRule.WithoutAddress(_actorName?.Invoke()) is { Length: > 0 } name ? name : _data.DisplayNames.Name;

    public IReadOnlyList<SyncOp> OpsFor(
        string sharedProjectId,
        TLTask before,
        TLTask after,
        ActivityEvents.TaskAction action,
        DateTimeOffset now)
    {
        // With no shared project there is nowhere to record activity, and returning here also
        // leaves the edit throttle untouched.
        if (string.IsNullOrEmpty(sharedProjectId))
            return Array.Empty<SyncOp>();

        var planned = ActivityEvents.EventsFor(before, after, action);
        if (planned.Count == 0) return Array.Empty<SyncOp>();

        var ops = new List<SyncOp>(planned.Count);
        foreach (var p in planned)
        {
            // Because of the short-circuit, only TaskEdited events consult and consume a throttle
            // slot; other planned events always pass.
            if (p.Type == ActivityEventType.TaskEdited && !TakeEditedSlot(after.Id, now))
                continue;
            ops.Add(Op(sharedProjectId, p, now));
        }
        return ops;
    }

    public IReadOnlyList<SyncOp> EditedOps(string sharedProjectId, TLTask task, DateTimeOffset now)
    {
        // The project check runs first, so an edit outside a shared project does not use up the
        // task's throttle window.
        if (string.IsNullOrEmpty(sharedProjectId) || !TakeEditedSlot(task.Id, now))
            return Array.Empty<SyncOp>();

        // A blank title is sent as null so the event carries no target name.
        var title = string.IsNullOrWhiteSpace(task.Title) ? null : task.Title;
        return new[] { Op(sharedProjectId, new ActivityEvents.Planned(ActivityEventType.TaskEdited, task.Id, title, null), now) };
    }

    public Task LogAsync(
        string sharedProjectId,
        ActivityEventType type,
        string? targetId = null,
        string? targetName = null,
        Dictionary<string, string>? details = null,
        CancellationToken ct = default)
    {
        // Uses the current UTC time and skips the edit throttle, even for TaskEdited;
        // sharedProjectId is not checked here.
        var op = Op(sharedProjectId, new ActivityEvents.Planned(type, targetId, targetName, details), DateTimeOffset.UtcNow);
        return _data.MutateAsync(new[] { op }, ct);
    }

    private SyncOp Op(string sharedProjectId, ActivityEvents.Planned planned, DateTimeOffset now)
    {
        // A new GUID per event makes each upsert create a separate record; an empty Details
        // dictionary is stored as null.
        var evt = new ActivityEvent
        {
            Id        = Guid.NewGuid().ToString(),
            Type      = planned.Type,
            ActorId   = ActorId,
            ActorName = ActorName,
            TargetId  = planned.TargetId,
            TargetName = planned.TargetName,
            Details   = planned.Details is { Count: > 0 } ? planned.Details : null,
            CreatedAt = now,
        };
        return SyncOp.ForSharedModel("sharedActivity", evt.Id, SyncOpType.Upsert, evt, sharedProjectId);
    }

    private bool TakeEditedSlot(string taskId, DateTimeOffset now)
    {
        // Holding the lock across read, check and write keeps two concurrent callers from both
        // taking the same slot.
        lock (_gate)
        {
            // A task with no entry passes null, leaving the first-edit case to ShouldEmitEdited.
            DateTimeOffset? last = _lastEdited.TryGetValue(taskId, out var t) ? t : null;
            if (!ActivityEvents.ShouldEmitEdited(now, last)) return false;
            _lastEdited[taskId] = now;
            return true;
        }
    }
}
