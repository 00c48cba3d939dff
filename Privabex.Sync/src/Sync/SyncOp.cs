using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privabex.Sync.Sync;

/// <summary>
/// What an op does to its document. Wire: "set" | "merge" | "delete" | "increments". The other
/// names are the same four under the names callers use: a create, add, put, save or upsert writes
/// the whole document (Set); a patch or replace writes only the fields it carries (Merge).
/// </summary>
[JsonConverter(typeof(SyncOpTypeConverter))]
public enum SyncOpType
{
    Set,
    Merge,
    Delete,
    Increments,
    Create = Set,
    Add = Set,
    Put = Set,
    Save = Set,
    Upsert = Set,
    Patch = Merge,
    Replace = Merge,
    Remove = Delete,
}

/// <summary>
/// One change to one document, addressed by collection, document id and, for a document inside a
/// shared project, that project's tree id. Data is the whole document (Set), the fields to write
/// (Merge) or the counter deltas (Increments).
/// </summary>
public sealed class SyncOp
{
    public SyncOp(string collection, string docId, SyncOpType op, JsonElement? data = null, string? sharedProjectId = null)
    {
        Collection = collection;
        DocId = docId;
        Op = op;
        Data = data;
        SharedProjectId = sharedProjectId;
    }

    public string Collection { get; }
    public string DocId { get; }
    public SyncOpType Op { get; }
    public JsonElement? Data { get; }
    public string? SharedProjectId { get; }

    /// <summary>Marks the source-delete phase of a move.</summary>
    public bool AfterMove { get; set; }

    /// <summary>The op that runs only once this one has succeeded (a move's delete after its write).</summary>
    public SyncOp? Then { get; set; }

    /// <summary>An op whose data is <paramref name="model"/> as the sync format writes it.</summary>
    public static SyncOp ForModel<T>(string collection, string docId, SyncOpType op, T model)
        => new(collection, docId, op, JsonSerializer.SerializeToElement(model, SyncJson.Options));

    public static SyncOp ForSharedModel<T>(string collection, string docId, SyncOpType op, T model, string sharedProjectId)
        => new(collection, docId, op, JsonSerializer.SerializeToElement(model, SyncJson.Options), sharedProjectId);

    public static SyncOp ForDelete(string collection, string docId)
        => new(collection, docId, SyncOpType.Delete);

    public static SyncOp ForSharedDelete(string collection, string docId, string sharedProjectId)
        => new(collection, docId, SyncOpType.Delete, null, sharedProjectId);
}

/// <summary>
/// Writes the four wire spellings; the aliases share their values, so a general enum converter
/// could write any of their names.
/// </summary>
public sealed class SyncOpTypeConverter : JsonConverter<SyncOpType>
{
    public override SyncOpType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.String ? reader.GetString() switch
        {
            "set" => SyncOpType.Set,
            "merge" => SyncOpType.Merge,
            "delete" => SyncOpType.Delete,
            "increments" => SyncOpType.Increments,
            _ => throw new JsonException("Unknown sync op type."),
        } : throw new JsonException("Unknown sync op type.");

    public override void Write(Utf8JsonWriter writer, SyncOpType value, JsonSerializerOptions options)
        => writer.WriteStringValue(value switch
        {
            SyncOpType.Set => "set",
            SyncOpType.Merge => "merge",
            SyncOpType.Delete => "delete",
            SyncOpType.Increments => "increments",
            _ => throw new JsonException("Unknown sync op type."),
        });
}
