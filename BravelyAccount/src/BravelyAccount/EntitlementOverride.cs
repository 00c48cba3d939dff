/*
 * Holds an override's active flag, optional reason and optional end time, bound to snake_case JSON
 * keys.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount;

public sealed record EntitlementOverride
{
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }
}
