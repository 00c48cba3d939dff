/*
 * Serializable request and response shapes for creating, redeeming, revoking and listing install
 * tokens, each set once through its constructor or init accessors. Only the token list pins a JSON
 * name; the other properties take their wire names from whatever serializer options are in use.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

// Wire shapes for install-token endpoints. Kept distinct from any
// public POCO so the public surface stays decoupled from wire details.

internal sealed class RedeemInstallTokenRequest
{
    /// <summary>
    /// Parameter names match the property names so System.Text.Json can bind them when it builds an
    /// instance through this constructor.
    /// </summary>
    public RedeemInstallTokenRequest(string AppSlug, string Platform)
    {
        this.AppSlug = AppSlug;
        this.Platform = Platform;
    }

    public string AppSlug { get; init; }
    public string Platform { get; init; }
}

internal sealed class CreateInstallTokenRequest
{
    public CreateInstallTokenRequest(string AppSlug, string Platform)
    {
        this.AppSlug = AppSlug;
        this.Platform = Platform;
    }

    public string AppSlug { get; init; }
    public string Platform { get; init; }
}

internal sealed class RevokeInstallTokenRequest
{
    public RevokeInstallTokenRequest(string Token)
    {
        this.Token = Token;
    }

    public string Token { get; init; }
}

internal sealed class RevokeInstallTokenResponse
{
    /// <summary>
    /// The parameter binds to Revoked by name, so renaming either side breaks that match.
    /// </summary>
    public RevokeInstallTokenResponse(bool Revoked)
    {
        this.Revoked = Revoked;
    }

    public bool Revoked { get; init; }
}

internal sealed class InstallTokenListWire
{
    public InstallTokenListWire(IReadOnlyList<BravelyInstallTokenSummary> Tokens)
    {
        this.Tokens = Tokens;
    }

    /// <summary>
    /// This pins the key to "tokens" whatever naming policy the serializer options set.
    /// </summary>
    [JsonPropertyName("tokens")]
    public IReadOnlyList<BravelyInstallTokenSummary> Tokens { get; init; }
}
