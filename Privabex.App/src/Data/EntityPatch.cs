using System.Text.Json;
using System.Text.Json.Nodes;
using Privabex.Sync.Sync;

namespace Privabex.App.Data;

/// <summary>
/// Builds the field-level change a save enqueues: only the fields that
/// changed, not a whole-document snapshot.
///
/// A whole-document write stamps every field on the server. Two devices
/// editing *different* fields of the same document could then lose one of
/// the edits during sync.
/// </summary>
public static class EntityPatch
{
    /// <summary>
    /// The diff between a version of the entity and its cached pre-mutation
    /// state, as a single op. Returns null when nothing changed, because
    /// writing an unchanged entity enqueues nothing.
    /// </summary>
    /// <param name="collection">Transport collection name, e.g. "tasks".</param>
    /// <param name="docId">Document id.</param>
    /// <param name="model">The entity being saved. It is serialized whole when there is no cached state.</param>
    /// <param name="cachedJson">
    /// The cached pre-mutation JSON, or null when the write is an insert. The
    /// op is then the whole model, since every field is new.
    /// </param>
    /// <param name="editable">
    /// Wire-name → value for every editable field, with <c>updatedAt</c> left
    /// out. It is always re-stamped whenever there is a diff to send.
    /// </param>
    /// <param name="updatedAt">
    /// The stamp for the patch.
    /// </param>
    public static SyncOp? For<T>(
        string collection,
        string docId,
        T model,
        string? cachedJson,
        IReadOnlyDictionary<string, object?> editable,
        DateTimeOffset updatedAt)
    {
        if (cachedJson is null)
        {
            // Created by this write: every field is new, the diff IS the model.
            return SyncOp.ForModel(collection, docId, SyncOpType.Upsert, model);
        }

        var changed = Changed(cachedJson, editable);
        if (changed.Count == 0)
        {
            return null;
        }

        changed["updatedAt"] = updatedAt;
        return new SyncOp(
            collection,
            docId,
            SyncOpType.Patch,
            JsonSerializer.SerializeToElement(changed, SyncJson.Options));
    }

    /// <summary>
    /// The <paramref name="editable"/> fields whose value differs from
    /// <paramref name="cachedJson"/>, keyed by wire name. Values are
    /// serialized with the sync serializer options, so they compare in the
    /// same format as the cache.
    /// </summary>
    public static Dictionary<string, object?> Changed(string cachedJson, IReadOnlyDictionary<string, object?> editable)
    {
        JsonObject cached;
        try
        {
            cached = JsonNode.Parse(cachedJson) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            // A corrupt cache reads as empty, so every editable field is sent
            // and the edit is never dropped.
            cached = [];
        }

        var changed = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (key, value) in editable)
        {
            var current = value is null ? null : JsonSerializer.SerializeToNode(value, SyncJson.Options);
            cached.TryGetPropertyValue(key, out var was);

            // Structural comparison, so a value that serializes the same is
            // not flagged as changed.
            if (!JsonNode.DeepEquals(was, current))
            {
                changed[key] = value;
            }
        }

        return changed;
    }
}
