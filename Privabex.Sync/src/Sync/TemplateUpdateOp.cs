/*
 * Packs a template's name, icon and items into a merge op's JSON body under a fixed collection
 * route, and unpacks them again. For keys the op by the shared template id, Is recognises such
 * ops, and Read recovers the fields; both directions use the private Body shape and
 * SyncJson.Options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Privabex.Sync.Models;

namespace Privabex.Sync.Sync;

/// <summary>
/// Builder/parser for the template-update merge op.
/// Collection <c>route:templates/update</c> carries the shared template id
/// and the full template state.
/// </summary>
public static class TemplateUpdateOp
{
    /// <summary>
    /// Is matches against this value with ordinal, case-sensitive comparison.
    /// </summary>
    public const string Collection = "route:templates/update";

    /// <summary>Op carrying the full state (name/icon/items).</summary>
    public static SyncOp For(string sharedTemplateId, string name, string icon,
                             IReadOnlyList<TemplateItem> items) => new(
        Collection, sharedTemplateId, SyncOpType.Merge,
        JsonSerializer.SerializeToElement(new Body
        {
            Name = name,
            Icon = icon,
            Items = items is null ? null : [.. items],
        }, SyncJson.Options));

    /// <summary>
    /// A null op yields false instead of throwing.
    /// </summary>
    public static bool Is(SyncOp op) =>
        op is not null && string.Equals(op.Collection, Collection, StringComparison.Ordinal);

    public static (string? name, string? icon, List<TemplateItem>? items) Read(SyncOp op)
    {
        ArgumentNullException.ThrowIfNull(op);
        // Data that is not a JSON object, such as an array, gives a null body, so all three tuple
        // parts come back null.
        var b = op.Data is { ValueKind: JsonValueKind.Object } e
            ? JsonSerializer.Deserialize<Body>(e, SyncJson.Options)
            : null;
        return (b?.Name, b?.Icon, b?.Items);
    }

    /// <summary>
    /// Its property names fix the wire keys "name", "icon" and "items" that For writes and Read
    /// expects.
    /// </summary>
    private sealed class Body
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("icon")] public string? Icon { get; set; }
        [JsonPropertyName("items")] public List<TemplateItem>? Items { get; set; }
    }
}
