using System.Text.Json.Serialization;

namespace BravelyAccount;

/// <summary>
/// Metadata about an active entitlement, returned by
/// <c>GET /api/v1/entitlements</c> when <c>include_entitlement_detail=true</c>.
/// </summary>
/// <remarks>
/// The server fields always emit (with <c>null</c> where unknown), but a
/// wire-skewed peer running an older release may omit them, so each one
/// defaults when its key is absent rather than failing the whole snapshot.
/// Trust <see cref="ExpiresAtKnown"/> over <see cref="ExpiresAt"/> null-ness
/// when deciding whether the server tracks a finite length.
/// </remarks>
public sealed record ActiveEntitlementDetail
{
    /// <summary>
    /// Required: an entry lacking a lookup key cannot bind to this record.
    /// </summary>
    [JsonPropertyName("lookup_key")]
    public required string LookupKey { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// Set with a null ExpiresAt for lifetime entitlements; false with a null ExpiresAt means the
    /// length is unknown.
    /// </summary>
    public bool ExpiresAtKnown { get; init; }

    public bool? WillRenew { get; init; }

    public string? ProductId { get; init; }

    public string? Store { get; init; }
}
