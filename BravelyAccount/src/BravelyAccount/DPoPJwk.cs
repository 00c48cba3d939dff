using System.Text.Json.Serialization;

namespace BravelyAccount;

/// <summary>
/// Public-only JWK of an ES-256 key, shaped for embedding in a DPoP proof
/// header. Field names match RFC 7517 §4 + RFC 7518 §6.2.1 (EC keys).
/// </summary>
public sealed class DPoPJwk
{
    /// <summary>
    /// Property names must stay kty, crv, x, y because the thumbprint input builds on them.
    /// </summary>
    [JsonPropertyName("kty")] public required string KeyType { get; init; }
    [JsonPropertyName("crv")] public required string Curve { get; init; }
    [JsonPropertyName("x")] public required string X { get; init; }
    [JsonPropertyName("y")] public required string Y { get; init; }
}
