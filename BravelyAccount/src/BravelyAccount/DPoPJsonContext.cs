using System.Text.Json.Serialization;

namespace BravelyAccount;

/// <summary>
/// Source-generated metadata for the DPoP proof header and claims; names come from their
/// [JsonPropertyName] attributes.
/// </summary>
[JsonSerializable(typeof(DPoPHeader))]
[JsonSerializable(typeof(DPoPPayload))]
internal sealed partial class DPoPJsonContext : JsonSerializerContext
{
}
