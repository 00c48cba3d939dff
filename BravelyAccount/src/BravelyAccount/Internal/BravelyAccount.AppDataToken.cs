/*
 * Requests an app-scoped token for the signed-in user: IssueAsync serializes the slug once, sends
 * an authenticated POST through the client's SendWithForceRefreshAsync helper, and returns the
 * token string or throws an AccountServiceException built from the error body.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount.Internal;

internal sealed class AppDataTokenRequest
{
    [JsonPropertyName("app_slug")]
    public string AppSlug { get; set; } = string.Empty;
}

internal sealed class AppDataTokenResponse
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;
}

/// <summary>
/// App Data Token client surface for the SDK. Exposed as an instance property on
/// <see cref="BravelyAccountClient"/> (i.e. <c>client.AppData</c>) so consuming apps can resolve
/// per-(account, app) connection tokens against a sibling backend service.
/// </summary>
public sealed class AppDataTokenApi
{
    /// <summary>
    /// Owning client; its Auth, ServiceBaseUrl and SendWithForceRefreshAsync supply the bearer
    /// token, the host and the send step.
    /// </summary>
    private readonly BravelyAccountClient _client;

    internal AppDataTokenApi(BravelyAccountClient client)
    {
        _client = client;
    }

    /// <summary>Issue a short-lived App Data Token with aud = <paramref name="slug"/>.</summary>
    public async Task<string> IssueAsync(
        string slug,
        CancellationToken cancellationToken = default)
    {
        var request = new AppDataTokenRequest { AppSlug = slug };
        // Serialized once outside the factory so every attempt reuses the same body string.
        var requestJson = System.Text.Json.JsonSerializer.Serialize(
            request,
            AuthClientJsonContext.Default.AppDataTokenRequest);

        // Warms the token; the factory reads the current token on every attempt.
        await _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken);
        // The factory builds a fresh HttpRequestMessage on each call because a message instance
        // cannot be sent twice by HttpClient.
        using var response = await _client.SendWithForceRefreshAsync(
            () =>
            {
                var req = new HttpRequestMessage(
                    HttpMethod.Post,
                    new Uri(_client.ServiceBaseUrl, "/api/bravelyaccount/app-data-token"));
                req.Content = new StringContent(requestJson);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // Blocks on the async call because the factory delegate is synchronous.
                var currentToken = _client.Auth.EnsureFreshAccessTokenAsync(cancellationToken).GetAwaiter().GetResult();
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", currentToken);
                return req;
            },
            cancellationToken);

        // The body is read before the status check so the error path can parse it.
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw ParseProblemException(response, json);
        }

        var result = System.Text.Json.JsonSerializer.Deserialize(
            json,
            AuthClientJsonContext.Default.AppDataTokenResponse);

        // A literal null body or a response without a token field yields an empty string instead
        // of throwing.
        return result?.Token ?? string.Empty;
    }

    private static AccountServiceException ParseProblemException(
        HttpResponseMessage response,
        string json)
    {
        // FromProblemResponse may return null or throw JsonException on an unparseable body; both
        // fall back to a generic ServerError carrying the HTTP status, e.g. a 502 with an HTML
        // body becomes ServerError with 502.
        try
        {
            var parsed = AccountServiceException.FromProblemResponse(response, json);
            if (parsed is not null) return parsed;
        }
        catch (JsonException)
        {
            // Fall through.
        }

        return new AccountServiceException(
            AccountServiceErrorCode.ServerError,
            "Server error.",
            (int)response.StatusCode);
    }
}
