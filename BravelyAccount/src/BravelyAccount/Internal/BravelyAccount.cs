using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

/// <summary>
/// Wire-shape of the JSON body POSTed to the service's
/// <c>POST /api/bravelyaccount/install-token/redeem</c>. Hand-mirrors
/// <c>RedeemInstallTokenRequestDto</c> in
/// <c>AccountService/AccountService.Shared/Api/InstallTokenDto.cs</c>. Documents the full
/// platform-embed wire payload.
/// </summary>
internal sealed class RedeemInstallTokenRequest
{
    /// <summary>
    /// Plaintext install token being redeemed.
    /// </summary>
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// Platform name of the redeeming install.
    /// </summary>
    [JsonPropertyName("platform")]
    public string Platform { get; set; } = string.Empty;
}

/// <summary>
/// Wire-shape of the JSON body POSTed to <c>POST /api/bravelyaccount/install-token/create</c>.
/// Hand-mirrors <c>CreateInstallTokenRequestDto</c> on the service side.
/// </summary>
internal sealed class CreateInstallTokenRequest
{
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    /// <summary>
    /// Nullable on the wire, but CreateAsync rejects null or blank before building this.
    /// </summary>
    [JsonPropertyName("app_slug")]
    public string? AppSlug { get; set; }

    /// <summary>
    /// Whole seconds; fractional TimeSpan parts are truncated by the caller's cast.
    /// </summary>
    [JsonPropertyName("ttl_seconds")]
    public int? TtlSeconds { get; set; }

    /// <summary>
    /// Null leaves the service default in place.
    /// </summary>
    [JsonPropertyName("max_uses")]
    public int? MaxUses { get; set; }
}

/// <summary>
/// Wire-shape of the JSON body POSTed to <c>POST /api/bravelyaccount/install-token/revoke</c>.
/// Hand-mirrors <c>RevokeInstallTokenRequestDto</c> on the service side.
/// </summary>
internal sealed class RevokeInstallTokenRequest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
}

/// <summary>
/// Wire-shape of the JSON response to <c>POST /api/bravelyaccount/install-token/revoke</c>.
/// </summary>
internal sealed class RevokeInstallTokenResponse
{
    [JsonPropertyName("revoked")]
    public bool Revoked { get; set; }
}

/// <summary>
/// Wire-shape of the JSON response to <c>POST /api/bravelyaccount/install-token/list</c>.
/// Hand-mirrors <c>InstallTokenListResponseDto</c> on the service side.
/// </summary>
internal sealed class InstallTokenListWire
{
    /// <summary>
    /// Defaults to an empty array, but an explicit JSON null still sets it to null, which ListAsync
    /// handles.
    /// </summary>
    [JsonPropertyName("tokens")]
    public InstallTokenSummaryWire[] Tokens { get; set; } = System.Array.Empty<InstallTokenSummaryWire>();
}

/// <summary>
/// Wire-shape of the per-row MINT IMPORT summary. Hand-mirrors
/// <c>InstallTokenSummaryDto</c> on the service side. The <c>token</c> plaintext is NOT here -
/// list responses never include it; the create response carries it once.
/// </summary>
internal sealed class InstallTokenSummaryWire
{
    /// <summary>
    /// Opaque row id; this is the value RevokeAsync expects.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("hint")]
    public string Hint { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("app_slug")]
    public string AppSlug { get; set; } = string.Empty;

    /// <summary>
    /// Non-nullable dates deserialize to default(DateTimeOffset) if the field is absent.
    /// </summary>
    [JsonPropertyName("created_at")]
    public System.DateTimeOffset CreatedAt { get; set; }

    [JsonPropertyName("expires_at")]
    public System.DateTimeOffset ExpiresAt { get; set; }

    [JsonPropertyName("max_uses")]
    public int MaxUses { get; set; }

    [JsonPropertyName("use_count")]
    public int UseCount { get; set; }

    /// <summary>
    /// Null while the token has not been revoked.
    /// </summary>
    [JsonPropertyName("revoked_at")]
    public System.DateTimeOffset? RevokedAt { get; set; }

    [JsonPropertyName("last_used_at")]
    public System.DateTimeOffset? LastUsedAt { get; set; }

    [JsonPropertyName("last_used_platform")]
    public string LastUsedPlatform { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Copies every field positionally; argument order must match the record's parameter order.
    /// </summary>
    public BravelyInstallTokenSummary ToPublic()
    {
        return new BravelyInstallTokenSummary(
            Id,
            Hint,
            Label,
            AppSlug,
            CreatedAt,
            ExpiresAt,
            MaxUses,
            UseCount,
            RevokedAt,
            LastUsedAt,
            LastUsedPlatform,
            Status);
    }
}
