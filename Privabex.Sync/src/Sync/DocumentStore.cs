using System.Text.Json;
using System.Text.Json.Nodes;

namespace Privabex.Sync.Sync;

/// <summary>
/// The op engine: JSON documents addressed by collection, document id and, for a document inside a
/// shared project, that project's tree id; changed only by <see cref="SyncOp"/>s. The device's copy
/// and the sync server apply ops through this same class, so both read an op the same way.
/// </summary>
/// <remarks>
/// Set replaces the whole document with the op's data. Merge overwrites only the top-level keys it
/// carries (a JSON null is stored as null) and creates the document when there is none. Delete
/// removes it. Increments adds each numeric delta to its field (a missing field counts as 0),
/// saturating at the int range. A chained <see cref="SyncOp.Then"/> runs only after its parent was
/// applied, so a move's source delete never goes without its destination write.
/// </remarks>
public sealed class DocumentStore
{
    /// <summary>Own documents are kept under the empty tree id.</summary>
    private const string Own = "";

    // tree id → collection → document id → document
    private readonly Dictionary<string, Dictionary<string, Dictionary<string, JsonObject>>> _trees = new(StringComparer.Ordinal);

    /// <summary>The ids of the shared trees that hold documents.</summary>
    public IEnumerable<string> Trees => _trees.Where(t => t.Key != Own && t.Value.Values.Any(c => c.Count > 0)).Select(t => t.Key);

    /// <summary>A copy of the stored document, or null when there is none.</summary>
    public JsonObject? Get(string collection, string docId, string? sharedProjectId = null)
        => Collection(collection, sharedProjectId, create: false) is { } docs && docs.TryGetValue(docId, out var doc)
            ? (JsonObject)doc.DeepClone()
            : null;

    /// <summary>Copies of every document of a collection, own or of one shared tree.</summary>
    public IReadOnlyList<JsonObject> Documents(string collection, string? sharedProjectId = null)
        => Collection(collection, sharedProjectId, create: false) is { } docs
            ? docs.Values.Select(d => (JsonObject)d.DeepClone()).ToList()
            : [];

    /// <summary>
    /// Applies <paramref name="op"/> and then its chained steps, each one only after the one before
    /// it was applied. <paramref name="allow"/> is asked before each step (the server's rights
    /// check); the step it refuses is returned and neither it nor anything after it is applied.
    /// Null = every step was applied.
    /// </summary>
    /// <exception cref="ArgumentException">A step whose data doesn't fit its op type; the steps
    /// before it stay applied.</exception>
    public SyncOp? Apply(SyncOp op, Func<SyncOp, bool>? allow = null)
    {
        for (var step = op; step is not null; step = step.Then)
        {
            if (allow is not null && !allow(step)) return step;
            ApplyStep(step);
        }
        return null;
    }

    private void ApplyStep(SyncOp op)
    {
        var docs = Collection(op.Collection, op.SharedProjectId, create: op.Op != SyncOpType.Delete);
        switch (op.Op)
        {
            case SyncOpType.Set:
                docs![op.DocId] = DataObject(op);
                break;
            case SyncOpType.Merge:
                var target = docs!.TryGetValue(op.DocId, out var existing) ? existing : docs[op.DocId] = new JsonObject();
                foreach (var (key, value) in DataObject(op).ToList())
                    target[key] = value?.DeepClone();
                break;
            case SyncOpType.Delete:
                docs?.Remove(op.DocId);
                break;
            case SyncOpType.Increments:
                var counters = docs!.TryGetValue(op.DocId, out var found) ? found : docs[op.DocId] = new JsonObject();
                foreach (var (field, delta) in DataObject(op))
                {
                    // A delta that isn't a number is skipped, as StatsIncrements reads them.
                    if (Whole(delta) is not { } by) continue;
                    counters[field] = (int)Math.Clamp((Whole(counters[field]) ?? 0) + by, int.MinValue, int.MaxValue);
                }
                break;
            default:
                throw new ArgumentException($"Unknown op type {op.Op}.", nameof(op));
        }
    }

    /// <summary>A whole JSON number's value, whatever the node is backed by; null for anything else.</summary>
    private static long? Whole(JsonNode? node)
        => node is JsonValue v && v.GetValueKind() == JsonValueKind.Number && long.TryParse(v.ToJsonString(), out var n) ? n : null;

    private static JsonObject DataObject(SyncOp op)
        => op.Data is { ValueKind: JsonValueKind.Object } data
            ? JsonObject.Create(data.Clone())!
            : throw new ArgumentException($"A {op.Op} op needs an object as its data ({op.Collection}/{op.DocId}).", nameof(op));

    private Dictionary<string, JsonObject>? Collection(string collection, string? sharedProjectId, bool create)
    {
        var treeId = sharedProjectId ?? Own;
        if (!_trees.TryGetValue(treeId, out var tree))
        {
            if (!create) return null;
            _trees[treeId] = tree = new(StringComparer.Ordinal);
        }
        if (!tree.TryGetValue(collection, out var docs) && create)
            tree[collection] = docs = new(StringComparer.Ordinal);
        return docs;
    }

    /// <summary>
    /// The whole store as one JSON object, for saving: <c>{"own": {collection: {docId: doc}},
    /// "trees": {treeId: {collection: {docId: doc}}}}</c>.
    /// </summary>
    public JsonObject ToJson()
    {
        JsonObject Tree(Dictionary<string, Dictionary<string, JsonObject>> tree) => new(
            tree.Select(c => KeyValuePair.Create<string, JsonNode?>(c.Key,
                new JsonObject(c.Value.Select(d => KeyValuePair.Create<string, JsonNode?>(d.Key, d.Value.DeepClone()))))));
        return new JsonObject
        {
            ["own"] = _trees.TryGetValue(Own, out var own) ? Tree(own) : new JsonObject(),
            ["trees"] = new JsonObject(_trees.Where(t => t.Key != Own)
                .Select(t => KeyValuePair.Create<string, JsonNode?>(t.Key, Tree(t.Value)))),
        };
    }

    /// <summary>A store holding what <see cref="ToJson"/> wrote; null or an empty object gives an empty store.</summary>
    public static DocumentStore FromJson(JsonObject? json)
    {
        var store = new DocumentStore();
        void Load(JsonNode? tree, string? treeId)
        {
            if (tree is not JsonObject collections) return;
            foreach (var (collection, docs) in collections)
                if (docs is JsonObject byId)
                    foreach (var (docId, doc) in byId)
                        if (doc is JsonObject d)
                            store.Collection(collection, treeId, create: true)![docId] = (JsonObject)d.DeepClone();
        }
        Load(json?["own"], null);
        if (json?["trees"] is JsonObject trees)
            foreach (var (treeId, tree) in trees) Load(tree, treeId);
        return store;
    }

    /// <summary>An independent copy (the device applies its unsent ops over a copy of the server's state).</summary>
    public DocumentStore Clone() => FromJson(ToJson());
}
