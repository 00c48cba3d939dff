using System.Text.Json.Serialization;

namespace Privabex.App.Services;

/// <summary>
/// DELETE /api/account/entitlement-shares success body.
/// </summary>
public sealed class EntitlementShareAck
{
    /// <summary>
    /// Whether the service reported that the share was removed.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
}
