using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using BravelyAccount;

namespace BravelyAccount.Internal;

/// <summary>
/// Checkout request body; plan defaults to monthly when the caller sets nothing.
/// </summary>
internal sealed class CheckoutRequest
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("app_slug")]
    public string AppSlug { get; set; } = string.Empty;

    [JsonPropertyName("plan")]
    public string Plan { get; set; } = "monthly";

    // Path of the calling app's own dedicated one-time download page (e.g.
    // "/bravelydraw-download"). Null here means "no per-app page" - the server then
    // hands off to the account service's shared /download fallback. The per-app
    // Stripe thank-you page (request → claim) only wires for an app that actually
    // provides its own download page, never for the shared-fallback path.
    [JsonPropertyName("dedicated_download_slug")]
    public string? DedicatedDownloadSlug { get; set; }
}

/// <summary>
/// Request body for opening the subscription management page.
/// </summary>
internal sealed class SubscriptionPortalRequest
{
    [JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("app_slug")]
    public string AppSlug { get; set; } = string.Empty;

    /// <summary>
    /// Null sends JSON null and leaves the return target to the service.
    /// </summary>
    [JsonPropertyName("return_url")]
    public string? ReturnUrl { get; set; }
}

/// <summary>
/// Public result of <see cref="CheckoutApi.StartCheckoutAsync(string, CancellationToken)"/>.
/// Carries the Stripe-hosted Checkout URL plus the expiry. Callers should redirect the
/// user's browser to <see cref="CheckoutUrl"/>; <see cref="ExpiresAt"/> is informational.
/// </summary>
/// <param name="ExpiresAt">Checkout-session expiry. NOT the entitlement-end date on the Entitlement record.</param>
public sealed record CheckoutSessionResponse(
    bool Ok,
    string CheckoutUrl,
    DateTimeOffset ExpiresAt,
    string? BravelyAccountId,
    string? AppSlug,
    string? Plan,
    string? PriceId);

/// <summary>
/// Public result of <see cref="StripeApi.CreateSubscriptionPortalSession(string, string, string?, CancellationToken)"/>.
/// Same shape as <see cref="CheckoutSessionResponse"/> but the desktop UX framing is
/// "manage your existing subscription" rather than "start a new checkout".
/// </summary>
public sealed class SubscriptionPortalResponse
{
    /// <summary>
    /// Immutable portal result; PortalUrl is where the user's browser should be sent.
    /// </summary>
    public SubscriptionPortalResponse(bool ok, string portalUrl, DateTimeOffset expiresAt, string accountId, string appSlug)
    {
        Ok = ok;
        PortalUrl = portalUrl;
        ExpiresAt = expiresAt;
        AccountId = accountId;
        AppSlug = appSlug;
    }

    public bool Ok { get; }

    public string PortalUrl { get; }

    public DateTimeOffset ExpiresAt { get; }

    public string AccountId { get; }

    public string AppSlug { get; }
}
