using System.Text.Json;
using System.Text.Json.Nodes;
using Privabex.App.Logging;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;
using Privabex.App.Data;

namespace Privabex.App.Services;

/// <summary>
/// Note writes. A Notes row lives in the table its tree does: the owner's Notes
/// table for an owned tree, or its own row inside the shared doc it belongs to — the same
/// split <see cref="TaskService"/> makes for tasks. Moving a note across that boundary is
/// create-then-delete, like a task. Hard deletes are snapshotted onto the undo stack.
///
/// Every write flows through the data layer exactly once.
/// </summary>
public sealed class NoteService
{
    private readonly PrivabexDataService _data;
    private const string SharedNotes = "sharedNotes";

    public NoteService(PrivabexDataService data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));

        // A move that refused its second half is still finished below: the note already
        // exists, so the retained row must go. Same handling as task moves.
        _data.MoveNotCompleted += OnMoveNotCompleted;
    }

    private void OnMoveNotCompleted(IncompleteMove move)
    {
        // Only note moves stopped by a permission check are reported here; other incomplete moves
        // are ignored.
        if (!move.IsNote || !move.ForPermission) return;
        // A refused destination means the add itself failed; a refused source delete is reported
        // only when the source project has a name to show.
        var refusal = !move.DestinationRefused
            ? move.SourceProjectName is { Length: > 0 } source
                ? (RefusedWriteMessage.Refusal?)new(RefusedWriteMessage.CouldNotRemoveNote(source), "move_out")
                : null
            : RefusedWriteMessage.NoteAdd;
        if (refusal is { } refused) _ = Refuse(refused);
    }

    /// <summary>
    /// A write was declined by the client's own permission check.
    /// </summary>
    public event Action<RefusedWriteMessage.Refusal>? PermissionRefused;

    public Task CreateAsync(TLNote note, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // An existing creation time is kept, so a re-create keeps its original stamp.
        if (note.CreatedAt == default) note.CreatedAt = now;
        note.UpdatedAt = now;

        string? tree = _data.SharedProjectIdForProject(note.ProjectId);
        if (tree is not null)
        {
            if (!SharedPermissionGate.CanAdd(_data.PermissionsForSharedProject(tree)))
                return Refuse(RefusedWriteMessage.NoteAdd);

            // An author already set is kept; otherwise the current account becomes the author of
            // the shared note.
            note.CreatedBy ??= _data.DataUid;
            return _data.MutateAsync([SyncOp.ForSharedModel(SharedNotes, note.Id, SyncOpType.Add, note, tree)], ct);
        }

        return _data.MutateAsync([SyncOp.ForModel("notes", note.Id, SyncOpType.Add, note)], ct);
    }

    /// <summary>
    /// Refuse a note write before it is sent, and say what was refused.
    /// </summary>
    private Task Refuse(RefusedWriteMessage.Refusal refusal)
    {
        AppLog.Warn("notes", "Write refused before sending: " + refusal.Message);
        // A throwing subscriber must not turn a refusal into a failed write, so its exceptions are
        // swallowed.
        try { PermissionRefused?.Invoke(refusal); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves a note's edited columns. A change of tree becomes a move.
    /// </summary>
    public Task UpdateAsync(TLNote note, CancellationToken ct = default)
    {
        note.UpdatedAt = DateTimeOffset.UtcNow;
        string? from = _data.SharedProjectIdForNote(note.Id);
        string? to = _data.SharedProjectIdForProject(note.ProjectId);
        // Ordinal comparison treats null as the owned table, so owned to shared, shared to owned
        // and shared to shared all count as moves.
        if (!string.Equals(from, to, StringComparison.Ordinal))
            return MoveAsync(note, from, to, ct);

        string? tree = from;
        if (tree is not null)
        {
            if (!SharedPermissionGate.CanEdit(_data.PermissionsForSharedProject(tree)))
                return Refuse(RefusedWriteMessage.NoteEdit);

            var fields = new Dictionary<string, object?>
            {
                ["title"] = note.Title,
                ["body"] = note.Body,
                ["projectId"] = note.ProjectId,
                ["sortOrder"] = note.SortOrder,
                ["updatedAt"] = note.UpdatedAt,
            };
            // Shared notes are written as a Replace of just these fields; projectId is sent so a
            // move between projects of the same tree is kept, while a change of tree has already
            // gone to MoveAsync.
            var op = new SyncOp(SharedNotes, note.Id, SyncOpType.Replace,
                JsonSerializer.SerializeToElement(fields, SyncJson.Options), tree);
            return _data.MutateAsync([op], ct);
        }

        // This client's declared edit columns only.
        var owned = EntityPatch.For("notes", note.Id, note, _data.CachedDocJson("notes", note.Id),
            new Dictionary<string, object?>
            {
                ["title"] = note.Title,
                ["body"] = note.Body,
                ["projectId"] = note.ProjectId,
                ["sortOrder"] = note.SortOrder,
            },
            note.UpdatedAt);
        // A null patch means nothing differs from the cached document, so no write is sent.
        if (owned is not null)
            return _data.MutateAsync([owned], ct);

        // No patch to send.
        return Task.CompletedTask;
    }

    /// <summary>
    /// A cross-boundary save becomes add-in-target-then-delete-source. The stored document
    /// is the basis, so keys this client does not know survive the move.
    /// </summary>
    private Task MoveAsync(TLNote note, string? from, string? to, CancellationToken ct)
    {
        // Both sides are checked before anything is built, so a refused move writes neither half.
        if (to is not null && !SharedPermissionGate.CanAdd(_data.PermissionsForSharedProject(to)))
            return Refuse(RefusedWriteMessage.NoteAdd);
        if (from is not null && !SharedPermissionGate.CanEdit(_data.PermissionsForSharedProject(from)))
            return Refuse(RefusedWriteMessage.NoteEdit);

        var merged = _data.StoredNoteDocument(note.Id, from) ?? new JsonObject();
        merged["id"] = note.Id;
        merged["title"] = note.Title;
        merged["body"] = note.Body;
        // An owned note with no project drops the key rather than storing an empty value.
        if (string.IsNullOrEmpty(note.ProjectId)) merged.Remove("projectId");
        else merged["projectId"] = note.ProjectId;
        merged["sortOrder"] = note.SortOrder;
        merged["updatedAt"] = JsonSerializer.SerializeToNode(note.UpdatedAt, SyncJson.Options);
        // An existing createdAt from the stored document always wins over the note's value.
        if (merged["createdAt"] is null && note.CreatedAt != default)
            merged["createdAt"] = JsonSerializer.SerializeToNode(note.CreatedAt, SyncJson.Options);
        if (to is null)
        {
            // Owned notes carry no author, so the stored value is cleared when the note leaves a
            // shared tree.
            merged.Remove("createdBy");
            note.CreatedBy = null;
        }
        else if (merged["createdBy"] is not JsonValue existing || !existing.TryGetValue<string>(out var uid) || string.IsNullOrEmpty(uid))
        {
            // No usable createdBy stored: stamp this account's id.
            note.CreatedBy ??= _data.DataUid;
            if (!string.IsNullOrEmpty(note.CreatedBy)) merged["createdBy"] = note.CreatedBy;
        }

        var add = new SyncOp(to is null ? "notes" : SharedNotes, note.Id, SyncOpType.Add,
            JsonSerializer.SerializeToElement(merged, SyncJson.Options), to);
        var delete = from is null
            ? SyncOp.ForDelete("notes", note.Id)
            : SyncOp.ForSharedDelete(SharedNotes, note.Id, from);
        // The delete is chained behind the add, so the source row goes only after the target row
        // exists, and one MutateAsync call carries both.
        delete.AfterMove = true;
        add.Then = delete;
        return _data.MutateAsync([add], ct);
    }

    /// <summary>
    /// Hard delete, snapshotted to the undo stack. A note inside a shared tree is
    /// removed through its tree so the coalesced post matches how that tree's notes
    /// are written.
    /// </summary>
    public Task DeleteAsync(string noteId, CancellationToken ct = default)
    {
        string? tree = _data.SharedProjectIdForNote(noteId);
        if (tree is not null && !SharedPermissionGate.CanEdit(_data.PermissionsForSharedProject(tree)))
            return Refuse(RefusedWriteMessage.NoteEdit);

        TLNote? existing = null;
        // A shared tree missing from the cached list yields no rows, so the delete still goes out,
        // just without an undo entry.
        IReadOnlyList<TLNote> rows = tree is null
            ? _data.Notes
            : _data.SharedProjects.FirstOrDefault(sp => string.Equals(sp.Id, tree, StringComparison.Ordinal))?.Notes
                ?? (IReadOnlyList<TLNote>)Array.Empty<TLNote>();
        foreach (var candidate in rows)
            if (string.Equals(candidate.Id, noteId, StringComparison.Ordinal)) { existing = candidate; break; }

        if (existing is not null)
        {
            // The snapshot copies fields, not the reference, so later edits to the cached row
            // cannot change what undo restores.
            var snapshot = new TLNote
            {
                Id = existing.Id,
                Title = existing.Title,
                Body = existing.Body,
                ProjectId = existing.ProjectId,
                SortOrder = existing.SortOrder,
                CreatedAt = existing.CreatedAt,
                CreatedBy = existing.CreatedBy,
            };
            _data.Undo.Enqueue(UndoKind.NoteDeleted, "Note deleted", () => RecreateAsync(snapshot, tree));
        }

        return tree is null
            ? _data.MutateAsync([SyncOp.ForDelete("notes", noteId)], ct)
            : _data.MutateAsync([SyncOp.ForSharedDelete(SharedNotes, noteId, tree)], ct);
    }

    /// <summary>
    /// Undo of a delete. The snapshot kept <c>createdBy</c>, so a recreate into a shared
    /// tree returns with its original author.
    /// </summary>
    private Task RecreateAsync(TLNote note, string? tree)
    {
        // A recreated note is stamped as updated now, while its CreatedAt and CreatedBy come from
        // the snapshot.
        note.UpdatedAt = DateTimeOffset.UtcNow;
        return tree is null
            ? _data.MutateAsync([SyncOp.ForModel("notes", note.Id, SyncOpType.Add, note)], default)
            : _data.MutateAsync([SyncOp.ForSharedModel(SharedNotes, note.Id, SyncOpType.Add, note, tree)], default);
    }
}
