using System.Text.Json.Serialization;

namespace Privabex.App.Services;

/// <summary>
/// POST /api/account/entitlement-shares response when an invite was created.
/// </summary>
public sealed class EntitlementShareInviteResult
{
    /// <summary>
    /// Whether the service accepted the invite.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>
    /// Whether the invitation email was delivered.
    /// </summary>
    /// <remarks>
    /// When this is false on an otherwise successful invite, the UI should not
    /// assume that the partner received an email.
    /// </remarks>
    [JsonPropertyName("invite_delivered")]
    public bool InviteDelivered { get; set; }

    /// <summary>
    /// The share row that was just created.
    /// </summary>
    [JsonPropertyName("owner_share")]
    public EntitlementShare? OwnerShare { get; set; }
}
