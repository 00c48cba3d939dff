using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount.Internal;

/// <summary>
/// Mint-Import SDK surface. Three operations against the AccountService's signed-in install-token
/// endpoints: create, list, revoke. The redeem operation lives on
/// <see cref="BravelyAccountClient.RedeemInstallTokenAsync"/> (anonymous - first-launch path).
///
/// Wire contract (all endpoints require the signed-in user's Bearer auth):
///
/// <code>
///   POST /api/bravelyaccount/install-token/create
///     body:     { "label": &lt;string|null&gt;, "app_slug": &lt;string|null&gt;,
///                 "ttl_seconds": &lt;int|null&gt;, "max_uses": &lt;int|null&gt; }
///     response: { "id": &lt;string&gt;, "hint": &lt;string&gt;, ...summary..., "token": &lt;plaintext, ONCE&gt; }
///
///   POST /api/bravelyaccount/install-token/list
///     body:     {}
///     response: { "tokens": [ ...summary... ] }   // never includes plaintext
///
///   POST /api/bravelyaccount/install-token/revoke
///     body:     { "id": &lt;string&gt; }
///     response: { "revoked": &lt;true|false&gt; }   // true only if row previously active
/// </code>
///
/// HTTP status semantics:
/// <list type="bullet">
/// <item><description>400 - missing AppSlug, out-of-range TTL/MaxUses, or unknown AppSlug.</description></item>
/// <item><description>401 - missing / invalid Bearer.</description></item>
/// </list>
/// </summary>
public sealed partial class InstallTokensApi
{
    /// <summary>
    /// Owning client used for auth and transport.
    /// </summary>
    private readonly BravelyAccountClient _client;

    internal InstallTokensApi(BravelyAccountClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Mint a new install token on behalf of the signed-in user.
    ///
    /// <para>
    /// <paramref name="label"/> is a free-form caller-provided name (e.g. "Office laptop --
    /// 2026-05-16"). Service caps at 200 chars. Null is accepted (server stores empty string).
    /// </para>
    ///
    /// <para>
    /// <paramref name="appSlug"/> is <b>REQUIRED</b>.
    /// A token without an <c>app_slug</c> would derive an attribution-less
    /// <c>tools/windows-unsigned</c> install (no app window after install). Empty / null /
    /// whitespace-only AppSlug throws <see cref="ArgumentException"/> <b>before</b> the network
    /// round-trip - fail fast at the call site.
    /// </para>
    ///
    /// <para>
    /// <paramref name="ttl"/> overrides the service default TTL (90 days). Service
    /// rejects out-of-range values (60 seconds .. 365 days): returns 400 + reason string.
    /// </para>
    ///
    /// <para>
    /// <paramref name="maxUses"/> overrides the service default (1). Service rejects
    /// out-of-range values (1 .. 100): returns 400 + reason string. Increment past 1 only when
    /// you truly need a single token to feed multiple installs.
    /// </para>
    /// </summary>
    public async Task<BravelyCreatedInstallToken> CreateAsync(
        string appSlug,
        string? label = null,
        TimeSpan? ttl = null,
        int? maxUses = null,
        CancellationToken cancellationToken = default)
    {
        // Rejects null, empty and whitespace-only slugs before any token refresh or network call.
        if (string.IsNullOrWhiteSpace(appSlug))
        {
            throw new ArgumentException(
                "AppSlug is required to mint an install token. A token without an app_slug would " +
                "derive an attribution-less tools/windows-unsigned install (no app window after " +
                "install), which is never the intent - if you really mean it, omit the call.",
                nameof(appSlug));
        }

        // A TimeSpan of 90 minutes becomes TtlSeconds 5400; fractional seconds are dropped by the
        // int cast.
        var request = new CreateInstallTokenRequest
        {
            Label = label,
            AppSlug = appSlug,
            TtlSeconds = ttl is { } td ? (int)td.TotalSeconds : null,
            MaxUses = maxUses,
        };

        // Serialized once so every retry attempt sends an identical body.
        var requestJson = JsonSerializer.Serialize(
            request,
            AuthClientJsonContext.Default.CreateInstallTokenRequest);

        // Warms the token; the factory reads the current token on every attempt.
        await _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken);
        using var response = await _client.SendWithForceRefreshAsync(
            () =>
            {
                var req = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post,
                    new Uri(_client.ServiceBaseUrl, "/api/bravelyaccount/install-token/create"));
                req.Content = new System.Net.Http.StringContent(requestJson);
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                var currentToken = _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken).GetAwaiter().GetResult();
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", currentToken);
                return req;
            },
            cancellationToken);

        // Read before checking status so failures can carry the service's problem details.
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw ParseProblemException(response, json);
        }

        var created = JsonSerializer.Deserialize(
            json,
            AuthClientJsonContext.Default.BravelyCreatedInstallToken);
        // A success status with an empty or null JSON body is treated as a server error.
        if (created is null)
        {
            throw new AccountServiceException(
                AccountServiceErrorCode.ServerError,
                "Execution mode could not read the install-token mint response.",
                (int)response.StatusCode);
        }

        // The only place the plaintext token is returned; list never repeats it.
        return created;
    }

    /// <summary>
    /// List the install tokens minted by the signed-in user. Returned in the same order the
    /// service emits (most-recent first). Token plaintext is NEVER included - only the metadata
    /// summary; if the caller loses the plaintext it cannot be recovered (only revoked).
    /// </summary>
    public async Task<BravelyInstallTokenSummary[]> ListAsync(
        CancellationToken cancellationToken = default)
    {
        // Warms the token; the factory reads the current token on every attempt.
        await _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken);
        using var response = await _client.SendWithForceRefreshAsync(
            () =>
            {
                var req = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post,
                    new Uri(_client.ServiceBaseUrl, "/api/bravelyaccount/install-token/list"));
                // Empty JSON object body; the endpoint takes no parameters.
                req.Content = new System.Net.Http.StringContent("{}");
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                var currentToken = _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken).GetAwaiter().GetResult();
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", currentToken);
                return req;
            },
            cancellationToken);

        // Read before checking status so failures can be parsed.
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw ParseProblemException(response, json);
        }

        var wire = JsonSerializer.Deserialize(
            json,
            AuthClientJsonContext.Default.InstallTokenListWire);
        // A null body or null tokens array yields an empty result rather than an exception.
        if (wire?.Tokens is null)
        {
            return Array.Empty<BravelyInstallTokenSummary>();
        }

        // Preserves the service's order one-to-one.
        var result = new BravelyInstallTokenSummary[wire.Tokens.Length];
        for (var i = 0; i < wire.Tokens.Length; i++)
        {
            result[i] = wire.Tokens[i].ToPublic();
        }
        return result;
    }

    /// <summary>
    /// Revoke an install token by its opaque row id. The server scopes the lookup to the caller's
    /// own tokens via the Bearer identity; revoking someone else's id returns
    /// <c>Revoked = false</c> (row is not visible to the caller, so the service treats it as
    /// not-yours). Idempotent: a second call on the same id (already-revoked) returns
    /// <c>Revoked = false</c> too but does not throw.
    /// </summary>
    public async Task<bool> RevokeAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        // The id is sent as given; it is not validated locally.
        var request = new RevokeInstallTokenRequest { Id = id };
        var requestJson = JsonSerializer.Serialize(
            request,
            AuthClientJsonContext.Default.RevokeInstallTokenRequest);

        // Warms the token; the factory reads the current token on every attempt.
        await _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken);
        using var response = await _client.SendWithForceRefreshAsync(
            () =>
            {
                var req = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post,
                    new Uri(_client.ServiceBaseUrl, "/api/bravelyaccount/install-token/revoke"));
                req.Content = new System.Net.Http.StringContent(requestJson);
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                var currentToken = _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken).GetAwaiter().GetResult();
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", currentToken);
                return req;
            },
            cancellationToken);

        // Read before checking status so failures can be parsed.
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw ParseProblemException(response, json);
        }

        var wire = JsonSerializer.Deserialize(
            json,
            AuthClientJsonContext.Default.RevokeInstallTokenResponse);
        // A missing body or field reads as not revoked, matching the already-revoked and not-yours
        // result.
        return wire?.Revoked ?? false;
    }
}

/// <summary>
/// Metadata summary of one install token. Never carries the token plaintext.
/// </summary>
public sealed record BravelyInstallTokenSummary(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("hint")] string Hint,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("max_uses")] int MaxUses,
    [property: JsonPropertyName("use_count")] int UseCount,
    [property: JsonPropertyName("revoked_at")] DateTimeOffset? RevokedAt,
    [property: JsonPropertyName("last_used_at")] DateTimeOffset? LastUsedAt,
    [property: JsonPropertyName("last_used_platform")] string LastUsedPlatform,
    [property: JsonPropertyName("status")] string Status);
