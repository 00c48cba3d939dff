using System.Text.Json.Serialization;

namespace BravelyAccount;

/// <summary>
/// Protected header of a DPoP proof (RFC 9449 §4.2). We only ever sign with
/// <c>ES256</c> and never include a <c>kid</c>, so the type is minimal.
/// </summary>
public sealed class DPoPHeader
{
    /// <summary>
    /// typ must be dpop+jwt and alg ES256 for the server to accept the proof.
    /// </summary>
    [JsonPropertyName("typ")] public required string Type { get; init; }
    [JsonPropertyName("alg")] public required string Algorithm { get; init; }
    [JsonPropertyName("jwk")] public required DPoPJwk Jwk { get; init; }
}
