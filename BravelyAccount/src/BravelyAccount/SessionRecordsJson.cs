using System.Text.Json.Serialization;

namespace BravelyAccount;

/// <summary>
/// session_meta.v1: when the stored session token expires, as the server last said.
/// </summary>
internal sealed record SessionMeta
{
    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("absolute_expires_at")]
    public DateTimeOffset? AbsoluteExpiresAt { get; init; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }
}

/// <summary>
/// refresh_rotation.v1: which instance is redeeming which refresh token (by fingerprint), so two
/// processes never redeem one token twice.
/// </summary>
internal sealed record RotationClaim
{
    [JsonPropertyName("token")]
    public required string Token { get; init; }

    [JsonPropertyName("owner")]
    public required string Owner { get; init; }

    [JsonPropertyName("pid")]
    public int Pid { get; init; }

    [JsonPropertyName("started")]
    public long Started { get; init; }

    [JsonPropertyName("at")]
    public DateTimeOffset At { get; init; }
}

[JsonSerializable(typeof(SessionMeta))]
[JsonSerializable(typeof(BravelyAccount))]
[JsonSerializable(typeof(RotationClaim))]
internal sealed partial class AccountJsonContext : JsonSerializerContext
{
}
