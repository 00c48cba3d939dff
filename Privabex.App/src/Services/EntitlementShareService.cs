using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privabex.App.Logging;
using Privabex.App.Utilities;

namespace Privabex.App.Services;

/// <summary>
/// Client for the account service's entitlement-sharing API. It shares what
/// the subscriber pays for, not the account and not the data.
/// </summary>
/// <remarks>
/// The caller is identified by their access token. The server resolves that
/// token to an account itself, so this client never sends an account
/// identifier. There is no "accept" call here. Every request goes through a
/// shared <see cref="HttpClient"/> unless one is injected.
/// </remarks>
public sealed class EntitlementShareService
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    private readonly Func<Task<string?>> basAccessor;

    private readonly HttpClient http;

    /// <param name="basAccessor">
    /// Returns the current access token, or null when not signed in. It is
    /// re-read on every request.
    /// </param>
    /// <param name="httpClient">Optional transport. When it is null, the per-type
    /// static <c>SharedHttp</c> is used.</param>
    public EntitlementShareService(Func<Task<string?>> basAccessor, HttpClient? httpClient = null)
    {
        this.basAccessor = basAccessor ?? throw new ArgumentNullException(nameof(basAccessor));
        http = httpClient ?? SharedHttp;
    }

    /// <summary>GET the share state for this app: owner share, partner share, and whether sharing is possible.</summary>
    public Task<EntitlementSharesState> FetchAsync(CancellationToken ct = default)
        => SendAsync<EntitlementSharesState>(HttpMethod.Get, null, null, ct);

    /// <summary>POST: invite a partner by email.</summary>
    public Task<EntitlementShareInviteResult> InvitePartnerAsync(string email, CancellationToken ct = default)
        => SendAsync<EntitlementShareInviteResult>(HttpMethod.Post, null, JsonSerializer.Serialize(new InviteRequest { Email = email }, JsonOptions), ct);

    /// <summary>
    /// DELETE this account's share. When <paramref name="asPartner"/> is set,
    /// the account stops being the partner on someone else's share.
    /// </summary>
    public Task EndShareAsync(bool asPartner, CancellationToken ct = default)
        => SendAsync<EntitlementShareAck>(HttpMethod.Delete, asPartner ? "?role=partner" : null, null, ct);

    /// <summary>
    /// Sends one authorized request to the entitlement-shares endpoint. It
    /// attaches the bearer token and the app slug/version headers, then reads
    /// the body. It either deserializes the body or throws a typed
    /// <see cref="EntitlementShareException"/> that carries the service's
    /// machine code.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string? query, string? body, CancellationToken ct)
    {
        var token = await basAccessor().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new EntitlementShareException("not_signed_in", 401);
        }

        using var request = new HttpRequestMessage(method,
            Constants.Identity.At($"https://identity.accounts.example/api/account/entitlement-shares{query ?? string.Empty}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation("X-Bravely-App-Slug", "privabex");
        request.Headers.TryAddWithoutValidation("X-Bravely-App-Version", Constants.Version);
        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var payload = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new EntitlementShareException(ExtractErrorCode(payload), (int)response.StatusCode);
        }

        return JsonSerializer.Deserialize<T>(payload, JsonOptions)
            ?? throw new EntitlementShareException("request_failed", (int)response.StatusCode);
    }

    private static string ExtractErrorCode(string payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String)
            {
                var s = error.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    return s;
                }
            }
        }
        catch (JsonException ex)
        {
            AppLog.Warn("shares", "Share refusal body was not JSON; falling back to the generic message.", ex);
        }

        return "request_failed";
    }

    /// <summary>
    /// Turns a machine <c>error</c> code into something the user can read.
    /// Unknown codes get a generic line.
    /// </summary>
    public static string ShareErrorMessage(string code) => code switch
    {
        "not_entitled" => "You need an active Todoing.ly plan before you can share it.",
        "already_shared" => "You're already sharing with someone. End that first to invite someone else.",
        "cannot_share_derived_seat" => "You're using a seat someone shared with you, and a shared seat can't be passed on.",
        "cannot_share_with_yourself" => "That's your own email address.",
        "invalid_email" => "That doesn't look like an email address.",
        "shares_disabled" => "Sharing is unavailable right now. Try again shortly.",
        "invalid_token" => "This invitation has already been used, or it was cancelled.",
        "invite_expired" => "This invitation has expired. Ask them to send a new one.",
        "owner_cannot_accept_own_invite" => "That's your own invitation.",
        "already_occupies_a_seat" => "You're already using a seat someone shared with you.",
        "owner_not_entitled" => "Their plan is no longer active, so this invitation no longer works.",
        "no_share" => "There's nothing to end.",
        _ => "Something went wrong. Try again.",
    };

    /// <summary>
    /// Why sharing is not available to this account, as a line of UI copy.
    /// </summary>
    /// <remarks>
    /// Unknown codes get a generic line instead of the raw code, so a new
    /// server reason still produces readable copy.
    /// </remarks>
    public static string ShareBlockedMessage(string code) => code switch
    {
        "not_entitled" => "Sharing comes with a paid Todoing.ly plan. If you've just subscribed, give it a moment and reload.",
        "already_shared" => "You're already sharing with someone. End that first to invite someone else.",
        "cannot_share_derived_seat" => "You're using a seat someone shared with you, and a shared seat can't be passed on.",
        _ => "Sharing isn't available on this account right now.",
    };

    private sealed class InviteRequest
    {
        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;
    }
}
