using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount.Internal;

/// <summary>
/// Per-call wrapper around <c>GET /api/bravelyaccount/entitlements</c>. Surfaced as a plain
/// <c>GetAsync</c> overload on <see cref="BravelyAccountClient"/> via the <see cref="EntitlementsApi"/>
/// partial; the default <c>GetAsync(...)</c> reads from the in-memory cache when populated and
/// only falls back to a live HTTPS request when the cache is empty.
/// Returns <c>null</c> on local sentinel responses (401 / 403 / 429 / 503) so consumer-app callers
/// can distinguish "no answer" from a real server response, and DOES NOT touch the cached value in
/// that case (preserve last good cached JWT on transient failures).
/// </summary>
public sealed partial class EntitlementsApi
{
    /// <summary>
    /// Owning client used for cache, auth and transport.
    /// </summary>
    private readonly BravelyAccountClient _client;

    internal EntitlementsApi(BravelyAccountClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Cache-first read; a cached value is returned with no network call.
    /// </summary>
    public async Task<Entitlement?> GetAsync(CancellationToken cancellationToken = default)
    {
        return await GetAsync(forceFresh: false, refreshTokenIfNeeded: false, cancellationToken);
    }

    /// <summary>
    /// Passing forceFresh true skips the cache and always goes to the network.
    /// </summary>
    public async Task<Entitlement?> GetAsync(bool forceFresh, CancellationToken cancellationToken = default)
    {
        return await GetAsync(forceFresh: forceFresh, refreshTokenIfNeeded: false, cancellationToken);
    }

    /// <summary>Overload that lets the caller pre-refresh the access token before the request (used
    /// by the fresh-only path on <see cref="RefreshResult.Entitlement"/> to avoid a 401 round-trip).</summary>
    public async Task<Entitlement?> GetAsync(
        bool forceFresh,
        bool refreshTokenIfNeeded,
        CancellationToken cancellationToken = default)
    {
        // Default (fresh=false): return the cached entitlement snapshot when already populated
        // so every call does NOT hit the network. If the cache is empty, fall through to a
        // live fetch.
        if (!forceFresh)
        {
            // Any non-null cached value wins regardless of age.
            var cached = _client.TryGetCachedEntitlement();
            if (cached is not null) return cached;
        }

        if (refreshTokenIfNeeded)
        {
            // This ensure call is followed by the factory's own below, whose result is the token
            // actually sent.
            await _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken);
        }

        // Warms the token; the factory reads the current token on every attempt.
        await _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken);

        // The factory builds a new message per attempt since a sent message cannot be reused.
        using var response = await _client.SendWithForceRefreshAsync(
            () =>
            {
                var req = new HttpRequestMessage(
                    HttpMethod.Get,
                    new Uri(_client.ServiceBaseUrl, "/api/bravelyaccount/entitlements"));
                var currentToken = _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken).GetAwaiter().GetResult();
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", currentToken);
                return req;
            },
            cancellationToken);

        // Read before the status check so a problem body can be parsed on failure.
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // Auth-fail (401/403), rate-limit (429) and unavailable (503) translate to a null
            // return. The cache is deliberately NOT touched on these transient signals; last
            // good cached JWT wins.
            var statusCode = (int)response.StatusCode;
            // Only these four statuses return null; any other failure status throws.
            if (statusCode == 401 || statusCode == 403 || statusCode == 429 || statusCode == 503)
            {
                return null;
            }

            throw ParseProblemException(response, json);
        }

        // The live result is returned without being written to the cache here.
        var entitlement = JsonSerializer.Deserialize(
            json,
            AuthClientJsonContext.Default.Entitlement);

        return entitlement;
    }

    /// <summary>Variant that lets the caller get a freshly minted JWT from the server too — the
    /// returned entitlement is computed against the current DB state AND the JWT in the
    /// response is bound to the current row_version.
    ///
    /// Returns a <see cref="RefreshResult"/> carrying the entitlement and the entitlement JWT.</summary>
    public async Task<RefreshResult> GetWithFreshJwtAsync(CancellationToken cancellationToken = default)
    {
        // Make sure the access token is valid so the after-mint refresh call doesn't 401.
        await _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken);

        // Trigger a refresh — the service mints a fresh JWT bound to the current row_version.
        var refreshed = await _client.Auth.RefreshAsync(cancellationToken);

        // Hand the refreshed entitlement back to the caller along with the JWT.
        return new RefreshResult(refreshed.Entitlement, refreshed.EntitlementJwt);
    }
}
