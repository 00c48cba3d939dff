using System.Text.Json.Serialization;

namespace BravelyAccount;

/// <summary>
/// Claims of a DPoP proof. Required: <c>jti</c>, <c>htm</c>, <c>htu</c>,
/// <c>iat</c> per RFC 9449 §4.2. <c>ath</c> is set on requests that carry an
/// access token.
/// </summary>
public sealed class DPoPPayload
{
    [JsonPropertyName("jti")] public required string Jti { get; init; }
    [JsonPropertyName("htm")] public required string HttpMethod { get; init; }
    [JsonPropertyName("htu")] public required string HttpUri { get; init; }
    [JsonPropertyName("iat")] public required long IssuedAt { get; init; }
    /// <summary>
    /// Omitted entirely when null, so proofs without an access token carry no ath member.
    /// </summary>
    [JsonPropertyName("ath"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccessTokenHash { get; init; }
}
