using System.Text.Json.Serialization;

namespace Privabex.App.Services;

/// <summary>
/// GET /api/account/entitlement-shares response: the entitlement-sharing
/// state for this app, as seen by this caller.
/// </summary>
/// <remarks>
/// A share this account started is in <see cref="OwnerShare"/>. A share this
/// account received is in <see cref="PartnerShare"/>.
/// </remarks>
public sealed class EntitlementSharesState
{
    /// <summary>
    /// Whether the service reported success.
    /// </summary>
    /// <remarks>
    /// Failures normally surface as an exception from
    /// <see cref="EntitlementShareService.FetchAsync"/> rather than through this flag.
    /// </remarks>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <remarks>
    /// Lets a client confirm that the response is really for its own app.
    /// </remarks>
    [JsonPropertyName("app_slug")]
    public string? AppSlug { get; set; }

    /// <summary>
    /// Entitlement key the caller is sharing or receiving, or null.
    /// </summary>
    [JsonPropertyName("entitlement")]
    public string? Entitlement { get; set; }

    /// <summary>
    /// Whether this account may share the entitlement.
    /// </summary>
    [JsonPropertyName("can_share")]
    public bool CanShare { get; set; }

    /// <summary>
    /// Why sharing is unavailable (e.g. "not_entitled", "already_shared"), or null.
    /// </summary>
    [JsonPropertyName("blocked_reason")]
    public string? BlockedReason { get; set; }

    /// <summary>
    /// The share this account started; null when it hasn't shared anything.
    /// </summary>
    [JsonPropertyName("owner_share")]
    public EntitlementShare? OwnerShare { get; set; }

    /// <summary>
    /// The share this account received as a partner; null when there is none.
    /// </summary>
    [JsonPropertyName("partner_share")]
    public EntitlementShare? PartnerShare { get; set; }
}
