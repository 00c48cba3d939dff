using System.Text.Json.Serialization;

namespace Privabex.App.Services;

/// <summary>
/// One row of the share table as the client sees it.
/// </summary>
public sealed class EntitlementShare
{
    /// <summary>
    /// Stable share identifier.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// The app the share belongs to.
    /// </summary>
    [JsonPropertyName("app_slug")]
    public string AppSlug { get; set; } = string.Empty;

    /// <summary>
    /// Entitlement the share grants; empty when unset.
    /// </summary>
    [JsonPropertyName("entitlement")]
    public string Entitlement { get; set; } = string.Empty;

    /// <summary>
    /// Lifecycle state of the share.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Which side of the share this row represents; empty when unset.
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    /// <summary>
    /// Email address of the invitee, or null.
    /// </summary>
    [JsonPropertyName("invited_email")]
    public string? InvitedEmail { get; set; }

    /// <summary>
    /// Unix-seconds expiry of the pending invitation, or null.
    /// </summary>
    [JsonPropertyName("invite_expires_at")]
    public long? InviteExpiresAt { get; set; }

    /// <summary>
    /// Unix-seconds timestamp of when the invitee accepted, or null.
    /// </summary>
    [JsonPropertyName("accepted_at")]
    public long? AcceptedAt { get; set; }

    /// <summary>
    /// Unix-seconds timestamp of when the share row was created server-side.
    /// </summary>
    [JsonPropertyName("created_at")]
    public long CreatedAt { get; set; }
}
