/*
 * Wraps the identity service's HTTP API for the account SDK: sessions, identity, entitlements,
 * checkout, trials, offers, install tokens, claims and journey telemetry. Every call follows the
 * same path: NewRequest resolves the route against the configured identity URL and adds the client
 * headers. Calls made for a session then go through ApplyBasAuthorizationAsync for the bearer
 * header and an optional DPoP proof. After SendAsync, InspectDeprecation reports any version
 * policy. Each method then either maps particular status codes to soft results or throws through
 * EnsureOkAsync, and reads the body with the source-generated AuthClientJsonContext metadata.
 * Apart from the constructor-set fields, no state is shared between calls, so the methods can run
 * concurrently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount.Internal;

/// <summary>
/// One instance holds an HttpClient, the SDK configuration, an optional deprecation callback, a
/// logger and at most one source of DPoP signers. Some methods throw typed exceptions on failure.
/// Others, such as the offer claim, download email and journey calls, turn failures into result
/// values so that callers never see an exception from them.
/// </summary>
internal sealed class AuthClient
{
    /// <summary>
    /// Used both when adding the proof header and when removing an earlier one, so each request
    /// carries at most one DPoP header.
    /// </summary>
    private const string DPoPHeaderName = "DPoP";
    /// <summary>
    /// Shared by the request and by the "endpoint" and "route" log fields, so a rejected or dropped
    /// journey event is logged under the same path it was sent to.
    /// </summary>
    private const string JourneyEndpoint = "/api/analytics/events";

    private readonly HttpClient http;
    private readonly BravelyConfig config;
    /// <summary>
    /// Invoked from InspectDeprecation for every response that carries a parseable policy,
    /// including error and 426 responses, before any status handling.
    /// </summary>
    private readonly Action<LibVersionPolicy>? onDeprecation;
    /// <summary>
    /// Set only by the public constructor. The internal constructor always leaves it null so that
    /// signerProvider is the only signer source.
    /// </summary>
    private readonly DPoPSigner? dpopSigner;
    /// <summary>
    /// Never null after construction, because a missing logger is replaced with the null logger
    /// instance. This lets every log call run without a null check.
    /// </summary>
    private readonly IBravelyAccountLogger logger;

    /// <summary>
    /// Called once per authorized request with CancellationToken.None, so the signer is fetched
    /// fresh each time. It may return null, and then that request is sent with the bearer header
    /// only.
    /// </summary>
    private readonly Func<CancellationToken, Task<DPoPSigner?>>? signerProvider;

    public AuthClient(HttpClient http, BravelyConfig config, Action<LibVersionPolicy>? onDeprecation = null,
        DPoPSigner? dpopSigner = null, IBravelyAccountLogger? logger = null)
    {
        // Only http and config are mandatory. The callback, signer and logger are optional, and
        // the logger falls back to a no-op implementation.
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(config);
        this.http = http;
        this.config = config;
        this.onDeprecation = onDeprecation;
        this.dpopSigner = dpopSigner;
        this.logger = logger ?? NullBravelyAccountLogger.Instance;
    }

    /// <summary>
    /// The (DPoPSigner?) cast makes the chained call pick the public constructor rather than this
    /// one. That constructor runs its own checks and sets dpopSigner to null, and then this body
    /// stores the provider.
    /// </summary>
    internal AuthClient(HttpClient http, BravelyConfig config, Action<LibVersionPolicy>? onDeprecation,
        Func<CancellationToken, Task<DPoPSigner?>>? signerProvider, IBravelyAccountLogger? logger)
        : this(http, config, onDeprecation, (DPoPSigner?)null, logger)
    {
        // Unlike the public constructor's signer, the provider is required here. Passing null
        // would leave the object the same as one built with the public constructor and no signer.
        ArgumentNullException.ThrowIfNull(signerProvider);
        this.signerProvider = signerProvider;
    }

    /// <summary>
    /// Trades an authorization code and its PKCE verifier for a session. No bearer or DPoP header
    /// is added because the caller has no session yet. redirectUri and installId are sent through
    /// as given, including null.
    /// </summary>
    public async Task<BasResponse> ExchangeAuthCodeAsync(string code, string codeVerifier,
        CancellationToken ct, string? redirectUri = null, string? installId = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);
        ArgumentException.ThrowIfNullOrEmpty(codeVerifier);

        var body = new ExchangeRequest(config.AppSlug, code, codeVerifier, config.ClientVersion,
            redirectUri, installId);
        // A route starting with "/" replaces any path on the identity base URL. See NewRequest.
        using var req = NewRequest(HttpMethod.Post, "/api/app-sessions/exchange");
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.ExchangeRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        // Runs before the status check, so a deprecation policy attached to a 426 or other error
        // still reaches onDeprecation before EnsureOkAsync throws.
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        // The whole body is read as BasResponse. A JSON literal null becomes a BravelyApiException
        // in DeserializeAsync rather than a null return.
        return await DeserializeAsync(resp, AuthClientJsonContext.Default.BasResponse, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same unauthenticated POST, error and deserialization path as the code exchange. The
    /// refresh token goes in the JSON body, not in a header.
    /// </summary>
    public async Task<BasResponse> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(refreshToken);

        var body = new RefreshRequest(config.AppSlug, refreshToken, config.ClientVersion);
        using var req = NewRequest(HttpMethod.Post, "/api/app-sessions/refresh");
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.RefreshRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        return await DeserializeAsync(resp, AuthClientJsonContext.Default.BasResponse, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The session string is the bearer credential, and a DPoP proof is added when a signer is
    /// available. Non-2xx responses throw through EnsureOkAsync.
    /// </summary>
    public async Task<BravelyAccount> WhoamiAsync(string bas, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);

        using var req = NewRequest(HttpMethod.Get, "/api/whoami");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        return await DeserializeAsync(resp, AuthClientJsonContext.Default.BravelyAccount, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// requestClass, bypassOnce and activationPoll shape how the request is throttled and
    /// classified. bypassServerCache adds a header asking the server to skip its cache. The
    /// returned snapshot is built from the body and then stamped with two values taken from the
    /// response headers.
    /// </summary>
    public async Task<EntitlementSnapshot> GetEntitlementsAsync(string bas, CancellationToken ct,
        IdentityRequestClass requestClass = IdentityRequestClass.Steady,
        bool bypassServerCache = false,
        bool bypassOnce = false,
        bool activationPoll = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);

        // App slug and platform come from the configuration and are escaped, so a slug containing
        // "&" or spaces cannot break the query string.
        var qs = $"/api/entitlements?app={Uri.EscapeDataString(config.AppSlug)}" +
                 $"&platform={Uri.EscapeDataString(config.Platform)}";
        using var req = NewRequest(HttpMethod.Get, qs);
        // These two values travel on the request's Options under IdentityThrottleHandler keys, not
        // on the wire. Only code in the HttpClient pipeline that reads those keys sees them.
        req.Options.Set(IdentityThrottleHandler.BypassOnce, bypassOnce);
        req.Options.Set(IdentityThrottleHandler.ActivationLadder, activationPoll);
        // The request-class header is left out for Steady, so Steady is the class assumed when no
        // header is present.
        if (requestClass != IdentityRequestClass.Steady)
            req.Headers.TryAddWithoutValidation("X-Bravely-Request-Class",
                requestClass.ToHeaderValue());
        if (bypassServerCache)
            req.Headers.TryAddWithoutValidation("X-Bravely-Activation-Poll", "1");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        // The body is read into one string because the content stream can be consumed only once,
        // and the string is then used for deserialization.
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        _ = global::BravelyAccount.Onboarding.AccessStateInputs.FromEntitlementsResponse(json, config.AppSlug,
            DateTimeOffset.UtcNow, false, null, false);
        // A body that is the JSON literal null throws JsonException here, not BravelyApiException
        // as in DeserializeAsync.
        var snapshot = JsonSerializer.Deserialize(json, AuthClientJsonContext.Default.EntitlementSnapshot)
                       ?? throw new JsonException("Expected an entitlement answer.");
        // The with-expression copies the parsed snapshot and overrides two fields from the
        // response. ActivationPollLimited comes from IdentityThrottleHandler's budget check, and
        // RetryAfter from the response's retry delay measured against the current UTC time.
        return snapshot with
        {
            ActivationPollLimited = IdentityThrottleHandler.IsBypassBudgetResponse(resp),
            RetryAfter = HttpExtensions.RetryDelay(resp, DateTimeOffset.UtcNow),
        };
    }

    /// <summary>
    /// Starts a checkout session for the given plan. App slug and platform come from the
    /// configuration, and plan and price come from the plan object.
    /// </summary>
    public async Task<CheckoutSessionResponse> CreateCheckoutSessionAsync(string bas, PaddlePlan plan, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        ArgumentNullException.ThrowIfNull(plan);

        // ReturnUrl stays null when the plan has none, so the server receives no return address
        // from this client.
        var body = new CheckoutRequest(
            AppSlug: config.AppSlug,
            Plan: plan.Plan,
            PriceId: plan.PriceId,
            Platform: config.Platform,
            ReturnUrl: plan.ReturnUrl?.ToString());

        using var req = NewRequest(HttpMethod.Post, "/api/checkout/sessions");
        // Authorization is added before the content is set. The order does not affect the proof,
        // which is generated from the URI, method and session only.
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.CheckoutRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        return await DeserializeAsync(resp, AuthClientJsonContext.Default.CheckoutSessionResponse, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the raw JSON text for the caller to parse. Every status other than 200, including
    /// other 2xx codes such as 204, comes back as (status, null) instead of an exception.
    /// </summary>
    public async Task<(int Status, string? Body)> GetOfferSetupAsync(string bas, string app, string platform,
        string? lib, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        ArgumentException.ThrowIfNullOrEmpty(app);
        ArgumentException.ThrowIfNullOrEmpty(platform);

        // lib is added only when it is non-empty. For example, app "a b", platform "win" and lib
        // null give "?app=a%20b&platform=win".
        var route = $"/api/offer-setup?app={Uri.EscapeDataString(app)}&platform={Uri.EscapeDataString(platform)}" +
                    (string.IsNullOrEmpty(lib) ? string.Empty : $"&lib={Uri.EscapeDataString(lib)}");
        using var req = NewRequest(HttpMethod.Get, route);
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);

        // This method never calls EnsureOkAsync, so 426 has to be checked here to keep the same
        // client-killed behaviour as the other calls.
        if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
            throw new BravelyClientKilledException(
                "Server signaled that this client version is no longer supported (HTTP 426).",
                HttpExtensions.TryParseDeprecation(resp));
        if (resp.StatusCode != HttpStatusCode.OK)
            return ((int)resp.StatusCode, null);

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The literal 200 is the only status that can reach this line.
        return (200, json);
    }

    /// <summary>
    /// The only request data is the app slug from the configuration. The response says where the
    /// subscription portal session can be opened.
    /// </summary>
    public async Task<SubscriptionPortalResponse> CreateSubscriptionPortalSessionAsync(string bas, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);

        using var req = NewRequest(HttpMethod.Post, "/api/paddle-portal");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        var body = new SubscriptionPortalRequest(config.AppSlug);
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.SubscriptionPortalRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        return await DeserializeAsync(resp, AuthClientJsonContext.Default.SubscriptionPortalResponse, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a token for app data. A 2xx response whose Token is null still throws
    /// BravelyApiException, so callers never get a null string.
    /// </summary>
    public async Task<string> GetAppDataTokenAsync(string bas, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);

        using var req = NewRequest(HttpMethod.Post, "/api/app-data-token");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        var body = new AppDataTokenRequest(config.AppSlug);
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.AppDataTokenRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var parsed = await DeserializeAsync(resp, AuthClientJsonContext.Default.AppDataTokenResponse, ct).ConfigureAwait(false);
        return parsed.Token
               ?? throw new BravelyApiException((int)resp.StatusCode, null,
                   "Server response to /api/app-data-token contained neither `app_data_token` nor `custom_token`.");
    }

    /// <summary>
    /// The older trial start without a kind. A 409 is treated as "already granted" and returned as
    /// a result, while 426 and other failures throw.
    /// </summary>
    public async Task<TrialGrantResult> StartTrialAsync(string bas, string idempotencyKey, string platform,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        ArgumentException.ThrowIfNullOrEmpty(idempotencyKey);
        ArgumentException.ThrowIfNullOrEmpty(platform);
        var body = new StartTrialRequest(config.AppSlug, idempotencyKey, platform);
        using var req = NewRequest(HttpMethod.Post, "/api/trials");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.StartTrialRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
            throw new BravelyClientKilledException(
                "Server signaled that this client version is no longer supported (HTTP 426).",
                HttpExtensions.TryParseDeprecation(resp));
        // Conflict has to be handled before EnsureOkAsync, which would otherwise turn it into an
        // exception.
        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            // Already granted: not an error. Surface the existing state if the server tells us.
            TrialGrantWire? dup = null;
            // If the conflict body cannot be read, dup stays null and the result is
            // AlreadyGranted(null, null). Only JSON and content-type failures are caught, so other
            // errors still propagate.
            try
            {
                dup = await resp.Content
                    .ReadFromJsonAsync(AuthClientJsonContext.Default.TrialGrantWire, ct)
                    .ConfigureAwait(false);
            }
            catch (JsonException jsonEx)
            {
                // Body unparsable -> treat as already-granted without trial details.
                BravelyLog.Handled(logger, BravelyLogLevel.Debug,
                    "trial.conflict_body_unparsable", route: "/api/trials",
                    ex: jsonEx, reason: "json_parse");
            }
            catch (NotSupportedException notSupportedEx)
            {
                // Raised by the JSON reader when the response's content type is not supported.
                BravelyLog.Handled(logger, BravelyLogLevel.Debug,
                    "trial.conflict_body_unparsable", route: "/api/trials",
                    ex: notSupportedEx, reason: "content_type");
            }
            // The status and expiry are passed through when the conflict body parsed, and are null
            // when it did not.
            return TrialGrantResult.AlreadyGranted(dup?.Status, dup?.ExpiresAt);
        }
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var parsed = await DeserializeAsync(resp, AuthClientJsonContext.Default.TrialGrantWire, ct).ConfigureAwait(false);
        // A successful response without Entitlement is turned into an exception rather than a
        // grant with no entitlement.
        return TrialGrantResult.NewlyGranted(
            parsed.Entitlement ?? throw new BravelyApiException((int)resp.StatusCode, null,
                "Server response to /api/trials was missing the `entitlement` field."),
            parsed.ExpiresAt);
    }

    /// <summary>
    /// Kind-aware trial start. It sends the install id and, when present, the offer claim's setup,
    /// experiment and arm, and reads the richer trial envelope in the success and conflict cases.
    /// </summary>
    public async Task<TrialGrantResult> StartTrialAsync(string bas, BravelyTrialKind kind,
        string idempotencyKey, string platform, string installId, CancellationToken ct,
        global::BravelyAccount.Offer.OfferTrialClaim? claim = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        ArgumentException.ThrowIfNullOrEmpty(idempotencyKey);
        ArgumentException.ThrowIfNullOrEmpty(platform);
        // TrialStatus.WireValue turns the kind enum into the string the server expects. The claim
        // fields become null when no claim is given.
        var body = new StartTrialV2Request(config.AppSlug, TrialStatus.WireValue(kind),
            idempotencyKey, platform, installId,
            claim?.Setup, claim?.Experiment, claim?.Arm);
        using var req = NewRequest(HttpMethod.Post, "/api/trials");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.StartTrialV2Request);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
            throw new BravelyClientKilledException(
                "Server signaled that this client version is no longer supported (HTTP 426).",
                HttpExtensions.TryParseDeprecation(resp));
        // For example, a 409 whose error is "already_entitled" gives OwnerAlreadyEntitled with the
        // active entitlements. A 409 with another error code gives AlreadyGranted with that code,
        // and a 409 with no readable body gives AlreadyGranted(null, null).
        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            // Already granted: not an error. Surface the existing/current state if the server
            // tells us; otherwise the caller refetches.
            var dup = await TryReadTrialEnvelopeAsync(resp, "trial.conflict_body_unparsable",
                "/api/trials", ct).ConfigureAwait(false);
            // A same-account conflict (already_entitled) carries the paid product — an owner
            // success, not a trial refusal.
            return string.Equals(dup?.Error, "already_entitled", StringComparison.Ordinal)
                ? TrialGrantResult.OwnerAlreadyEntitled(dup?.ActiveEntitlements)
                : TrialGrantResult.AlreadyGranted(dup?.Error ?? dup?.Status, dup?.Trial);
        }
        // Unlike the older overload, a missing Entitlement is passed through here rather than
        // rejected.
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var parsed = await DeserializeAsync(resp, AuthClientJsonContext.Default.TrialEnvelopeWire, ct).ConfigureAwait(false);
        return TrialGrantResult.NewlyGranted(parsed.Entitlement, parsed.Trial, parsed.ActiveEntitlements);
    }

    /// <summary>
    /// Asks the server to extend the current trial. A 404 or 409 is returned as a refusal value,
    /// 426 throws, and other failures go through EnsureOkAsync.
    /// </summary>
    public async Task<TrialExtensionResult> ExtendTrialAsync(string bas, string idempotencyKey,
        CancellationToken ct, global::BravelyAccount.Offer.OfferTrialClaim? claim = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        ArgumentException.ThrowIfNullOrEmpty(idempotencyKey);
        // The platform comes only from the claim, so without a claim the request is sent with a
        // null platform.
        var body = new ExtendTrialRequest(config.AppSlug, idempotencyKey, claim?.Platform,
            claim?.Setup, claim?.Experiment, claim?.Arm);
        using var req = NewRequest(HttpMethod.Post, "/api/trials/extend");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.ExtendTrialRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
            throw new BravelyClientKilledException(
                "Server signaled that this client version is no longer supported (HTTP 426).",
                HttpExtensions.TryParseDeprecation(resp));
        // Both statuses are expected refusals and must be handled before EnsureOkAsync, which
        // would otherwise throw.
        if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Conflict)
        {
            var refused = await TryReadTrialEnvelopeAsync(resp, "trial.extend_body_unparsable",
                "/api/trials/extend", ct).ConfigureAwait(false);
            // The server's error code is used when present. Otherwise 404 becomes "no_trial" and
            // 409 becomes "extension_already_used". Any trial and entitlement data in the body is
            // passed along.
            return TrialExtensionResult.Refused(
                refused?.Error ?? (resp.StatusCode == HttpStatusCode.NotFound
                    ? "no_trial" : "extension_already_used"),
                refused?.Trial, refused?.ActiveEntitlements);
        }
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var parsed = await DeserializeAsync(resp, AuthClientJsonContext.Default.TrialEnvelopeWire, ct).ConfigureAwait(false);
        return TrialExtensionResult.Granted(parsed.Trial, parsed.ActiveEntitlements);
    }

    /// <summary>
    /// Returns the granted pass, or null when the server gives none for a 409 or 429. A 2xx whose
    /// body has no Pass also returns null.
    /// </summary>
    public async Task<OnboardingPassState?> RequestOnboardingPassAsync(string bas, string platform,
        string? installId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        ArgumentException.ThrowIfNullOrEmpty(platform);

        var body = new OnboardingPassRequest(config.AppSlug, platform, installId);
        using var req = NewRequest(HttpMethod.Post, "/api/onboarding/pass");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.OnboardingPassRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);

        // Checked before the soft-skip statuses, so an unsupported client throws instead of
        // silently getting null.
        if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
            throw new BravelyClientKilledException(
                "Server signaled that this client version is no longer supported (HTTP 426).",
                HttpExtensions.TryParseDeprecation(resp));

        // 409 = already attempted (server doesn't grant), 429 = budget/rate -> graceful skip.
        // Either way no pass envelope is returned.
        if (resp.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.TooManyRequests)
            return null;

        // Every status left at this point other than 2xx throws BravelyApiException.
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var parsed = await DeserializeAsync(resp, AuthClientJsonContext.Default.OnboardingPassWire, ct).ConfigureAwait(false);
        // Pass may be null even on success. Callers have to treat null the same way as a skipped
        // request.
        return parsed.Pass;
    }

    /// <summary>
    /// Never throws: bad input, HTTP refusals, cancellation and transport errors all become
    /// OfferClaimResult values. Whitespace-only arguments count as missing and are rejected before
    /// any request is sent.
    /// </summary>
    public async Task<global::BravelyAccount.Offer.OfferClaimResult> ClaimOfferAsync(string bas,
        string offerKey, string platform, string? installId, CancellationToken ct)
    {
        // Anonymous / missing session is the caller's no_session reason, never a network call.
        if (string.IsNullOrWhiteSpace(bas))
            return global::BravelyAccount.Offer.OfferClaimResult.Unauthenticated();
        // The offer key is checked after the session, so a call missing both reports
        // Unauthenticated.
        if (string.IsNullOrWhiteSpace(offerKey))
            return global::BravelyAccount.Offer.OfferClaimResult.InvalidOffer("invalid_offer");
        // A missing platform is reported as Unavailable with "invalid_platform", not as an invalid
        // offer.
        if (string.IsNullOrWhiteSpace(platform))
            return global::BravelyAccount.Offer.OfferClaimResult.Unavailable("invalid_platform");

        try
        {
            // No app slug is sent, so the offer key alone names the offer.
            var body = new SelfClaimRequest(offerKey, platform, installId);
            using var req = NewRequest(HttpMethod.Post, "/api/offers/self-claim");
            await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
            req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.SelfClaimRequest);
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            InspectDeprecation(resp);

            // Unlike most methods here, an unsupported client gets a result value instead of
            // BravelyClientKilledException.
            if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
                return global::BravelyAccount.Offer.OfferClaimResult.Unavailable("client_killed", 426);

            // The body is read for every status because both success and failure outcomes use its
            // fields. An unreadable body gives null.
            var wire = await TryReadSelfClaimAsync(resp, "/api/offers/self-claim", ct)
                .ConfigureAwait(false);
            var status = (int)resp.StatusCode;

            // Any 2xx status counts as success here, not only 200.
            if (resp.IsSuccessStatusCode)
            {
                // A success is accepted only when Ok is true, Status is "granted" or
                // "already_owned", and Entitlement is not blank. Any other 2xx body is reported as
                // "malformed_response" with the HTTP status.
                if (wire is null || wire.Ok != true
                    || wire.Status is not ("granted" or "already_owned")
                    || string.IsNullOrWhiteSpace(wire.Entitlement))
                {
                    BravelyLog.Handled(logger, BravelyLogLevel.Error,
                        "offer.self_claim_decode_failed", route: "/api/offers/self-claim",
                        ex: new InvalidOperationException(
                            "Response was missing the `entitlement` field."),
                        reason: "malformed_response");
                    return global::BravelyAccount.Offer.OfferClaimResult.Unavailable(
                        "malformed_response", status);
                }
                // The null-forgiving use of Entitlement holds because the check above rejected
                // null and blank values.
                return string.Equals(wire.Status, "already_owned", StringComparison.Ordinal)
                    ? global::BravelyAccount.Offer.OfferClaimResult.AlreadyOwned(
                        wire.Entitlement!, wire.ActiveEntitlements)
                    : global::BravelyAccount.Offer.OfferClaimResult.Granted(
                        wire.Entitlement!, wire.ActiveEntitlements);
            }

            // Failure outcomes carry the server's machine code (server_error).
            var code = wire?.Error;
            // For example, a 401 with no code gives Unauthenticated("unauthorized", 401), and a
            // 403 with "offer_not_self_claimable" or no code gives NotSelfClaimable. A 403 with
            // any other code gives Unavailable(code, 403), a 400 gives InvalidOffer, and every
            // other status goes through the local Unavailable below.
            return resp.StatusCode switch
            {
                HttpStatusCode.Unauthorized =>
                    global::BravelyAccount.Offer.OfferClaimResult.Unauthenticated(code ?? "unauthorized", status),
                HttpStatusCode.Forbidden when code is null or "offer_not_self_claimable" =>
                    global::BravelyAccount.Offer.OfferClaimResult.NotSelfClaimable(code),
                HttpStatusCode.Forbidden =>
                    global::BravelyAccount.Offer.OfferClaimResult.Unavailable(code, status),
                HttpStatusCode.BadRequest =>
                    global::BravelyAccount.Offer.OfferClaimResult.InvalidOffer(code),
                _ => Unavailable(resp, code, status),
            };

            // A local function, so the fallback can log with this method's logger and route. It
            // does not throw: the exception object is only attached to the log entry.
            global::BravelyAccount.Offer.OfferClaimResult Unavailable(HttpResponseMessage r, string? serverCode, int httpStatus)
            {
                BravelyLog.Handled(logger, BravelyLogLevel.Info,
                    "offer.self_claim_failed", route: "/api/offers/self-claim",
                    ex: new BravelyApiException(httpStatus, serverCode, "Self-claim was refused."),
                    reason: "unavailable");
                // Without a server code, the status number becomes the reason. For example, a 503
                // with an empty body gives Unavailable("503", 503).
                return global::BravelyAccount.Offer.OfferClaimResult.Unavailable(
                    serverCode ?? httpStatus.ToString(CultureInfo.InvariantCulture), httpStatus);
            }
        }
        catch (OperationCanceledException cancel)
        {
            // HttpClient reports its own timeout as an OperationCanceledException, so the caller's
            // token decides the label.
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "offer.self_claim_failed", route: "/api/offers/self-claim",
                ex: cancel, reason: "cancelled_or_timeout");
            // "cancelled" when the caller's token fired, "timeout" otherwise.
            return global::BravelyAccount.Offer.OfferClaimResult.Unavailable(
                ct.IsCancellationRequested ? "cancelled" : "timeout");
        }
        catch (Exception ex)
        {
            // Catches everything else raised inside the try, including failures from the DPoP
            // signer or signer provider, and reports all of them as "network".
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "offer.self_claim_failed", route: "/api/offers/self-claim",
                ex: ex, reason: "network");
            return global::BravelyAccount.Offer.OfferClaimResult.Unavailable("network");
        }
    }

    /// <summary>
    /// Reads the self-claim body for any status and returns null when it cannot be parsed or its
    /// content type is not supported. Each case is logged at debug level with its reason.
    /// </summary>
    private async Task<SelfClaimWire?> TryReadSelfClaimAsync(HttpResponseMessage resp, string route,
        CancellationToken ct)
    {
        try
        {
            return await resp.Content
                .ReadFromJsonAsync(AuthClientJsonContext.Default.SelfClaimWire, ct)
                .ConfigureAwait(false);
        }
        catch (JsonException jsonEx)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Debug, "offer.self_claim_body_unparsable",
                route: route, ex: jsonEx, reason: "json_parse");
            return null;
        }
        catch (NotSupportedException notSupportedEx)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Debug, "offer.self_claim_body_unparsable",
                route: route, ex: notSupportedEx, reason: "content_type");
            return null;
        }
    }

    /// <summary>POST /api/downloads/email-link. Returns a sanitised outcome only: the one-time
    /// link is delivered by email; nothing here or in logs carries it.</summary>
    public async Task<DownloadEmailResult> RequestDownloadEmailAsync(string bas, string platform,
        string context, string target, CancellationToken ct)
    {
        // The session is checked outside the try, so a missing session throws ArgumentException
        // instead of being reported as Unavailable.
        ArgumentException.ThrowIfNullOrEmpty(bas);
        try
        {
            // platform, context and target are sent as given, with no checks.
            var body = new DownloadEmailRequest(config.AppSlug, platform, context, target);
            using var req = NewRequest(HttpMethod.Post, "/api/downloads/email-link");
            await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
            req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.DownloadEmailRequest);
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            // The deprecation policy is still reported even though no status other than 2xx throws
            // here.
            InspectDeprecation(resp);
            // Every non-2xx collapses onto the single generic outcome.
            return resp.IsSuccessStatusCode
                ? DownloadEmailResult.Sent
                : DownloadEmailResult.Unavailable;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and so reaches the caller. Every other
            // exception, including one from the signer, becomes Unavailable.
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "downloads.email_link_failed",
                route: "/api/downloads/email-link", ex: ex, reason: "unavailable");
            return DownloadEmailResult.Unavailable;
        }
    }

    /// <summary>
    /// Encodes the event body with the configured app slug and sends it through
    /// PostEncodedJourneyEventAsync. The result is true only for a 2xx response.
    /// </summary>
    public Task<bool> PostJourneyEventAsync(string bas, string step, string platform,
        string installId, string appVersion, string libVersion, string clientTs,
        IReadOnlyDictionary<string, object?>? properties, CancellationToken ct)
        => PostEncodedJourneyEventAsync(bas, step,
            EncodeJourneyBody(config.AppSlug, step, platform, installId, appVersion, libVersion,
                clientTs, properties), ct);

    /// <summary>Send a pre-encoded journey body.</summary>
    internal async Task<bool> PostEncodedJourneyEventAsync(string bas, string step, byte[] body, CancellationToken ct)
    {
        // Returns false instead of throwing on every failure, including cancellation. Callers can
        // send events without a try block.
        try
        {
            using var req = NewRequest(HttpMethod.Post, JourneyEndpoint);
            // Best-effort telemetry keeps its own request class.
            req.Headers.TryAddWithoutValidation("X-Bravely-Request-Class",
                IdentityRequestClass.Telemetry.ToHeaderValue());
            // The session is optional for telemetry. Without one, the event is sent with no
            // Authorization or DPoP header.
            if (!string.IsNullOrEmpty(bas))
                await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
            // The body is sent exactly as encoded. The content type is set by hand because
            // ByteArrayContent carries none.
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            InspectDeprecation(resp);
            // A rejection is logged with its endpoint, status and step, so a failed event can be
            // traced without logging the body.
            if (!resp.IsSuccessStatusCode)
            {
                // Journey is silent to the user but a rejected event must be diagnosable.
                BravelyLog.Event(logger, BravelyLogLevel.Info, "journey.rejected",
                    new Dictionary<string, string?>(StringComparer.Ordinal)
                    {
                        ["endpoint"] = JourneyEndpoint,
                        ["status"] = ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture),
                        ["step"] = step,
                    });
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Transport, signer and other errors are logged as dropped. The filter leaves
            // cancellation to the next catch.
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "journey.dropped",
                route: JourneyEndpoint, ex: ex, reason: "unavailable");
            return false;
        }
        catch (OperationCanceledException)
        {
            // A cancelled send is silently dropped (journey never throws).
            return false;
        }
    }

    /// <summary>The journey wire body, encoded once. Reserved-named and non-scalar properties
    /// are dropped (journey never throws): app_slug, event, platform, then optional scalar
    /// context.</summary>
    internal static byte[] EncodeJourneyBody(string? appSlug, string step, string platform,
        string? installId, string? appVersion, string? libVersion, string? clientTs,
        IReadOnlyDictionary<string, object?>? properties)
    {
        // The buffer starts at 512 bytes and grows as needed, so large property sets are not cut
        // off.
        var bytes = new System.Buffers.ArrayBufferWriter<byte>(512);
        // The writer must be disposed, which flushes it, before WrittenSpan is read below. Reading
        // it inside the using block could miss bytes still held by the writer.
        using (var writer = new Utf8JsonWriter(bytes))
        {
            writer.WriteStartObject();
            // A null slug or platform is written as an empty string, so these keys are always
            // present.
            writer.WriteString("app_slug", appSlug ?? string.Empty);
            writer.WriteString("event", step);
            writer.WriteString("platform", platform ?? string.Empty);
            // Each optional field is left out when null or empty, rather than written as null or
            // "".
            if (!string.IsNullOrEmpty(installId)) writer.WriteString("install_id", installId);
            if (!string.IsNullOrEmpty(appVersion)) writer.WriteString("app_version", appVersion);
            if (!string.IsNullOrEmpty(libVersion)) writer.WriteString("lib_version", libVersion);
            if (!string.IsNullOrEmpty(clientTs)) writer.WriteString("client_ts", clientTs);
            // The properties object is always written, even when empty. For example, null
            // properties give "properties":{}.
            writer.WritePropertyName("properties");
            writer.WriteStartObject();
            if (properties != null)
                foreach (var (key, value) in properties)
                {
                    // Empty keys and keys in BravelyJourney.ReservedProps are skipped, so a
                    // property cannot overwrite a top-level field.
                    if (string.IsNullOrEmpty(key) || global::BravelyAccount.Onboarding.BravelyJourney.ReservedProps.Contains(key))
                        continue;
                    // For example, {"level": 3, "mode": an enum value Hard, "items": an array}
                    // writes "level":3 and "mode":"Hard", and leaves out "items".
                    WriteJourneyProp(writer, key, value);
                }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // Copies the written bytes into a new array that the caller owns.
        return bytes.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Writes one property only when the value is a supported scalar. In every other case the key
    /// is left out entirely.
    /// </summary>
    private static void WriteJourneyProp(Utf8JsonWriter writer, string key, object? value)
    {
        switch (value)
        {
            // A null value writes nothing, not a JSON null.
            case null:
                return;
            case string s:
                writer.WriteString(key, s);
                break;
            case bool b:
                writer.WriteBoolean(key, b);
                break;
            // Pattern cases match the exact boxed type. A boxed short, byte or uint matches
            // neither int nor long and is dropped.
            case int i:
                writer.WriteNumber(key, i);
                break;
            case long l:
                writer.WriteNumber(key, l);
                break;
            // NaN and infinities are skipped because Utf8JsonWriter throws on numbers that are not
            // finite, and a throw would break the rule that journey calls never fail.
            case double d when double.IsFinite(d):
                writer.WriteNumber(key, d);
                break;
            case float f when float.IsFinite(f):
                writer.WriteNumber(key, f);
                break;
            case decimal dec:
                writer.WriteNumber(key, dec);
                break;
            // Enums are written by name. A combined flags value becomes the comma-joined names,
            // and an undefined value becomes its number as a string.
            case Enum e:
                writer.WriteString(key, e.ToString());
                break;
            // Anything else (non-scalar): omit rather than pass a live reference.
        }
    }

    /// <summary>
    /// Shared by the trial start and trial extend conflict paths. The caller chooses the log event
    /// name, and any parse failure gives null.
    /// </summary>
    private async Task<TrialEnvelopeWire?> TryReadTrialEnvelopeAsync(HttpResponseMessage resp,
        string logEvent, string route, CancellationToken ct)
    {
        try
        {
            return await resp.Content
                .ReadFromJsonAsync(AuthClientJsonContext.Default.TrialEnvelopeWire, ct)
                .ConfigureAwait(false);
        }
        catch (JsonException jsonEx)
        {
            // Unparsable/absent envelope is benign for every caller (they render their
            // fallback / refetch); evidence, not silence.
            BravelyLog.Handled(logger, BravelyLogLevel.Debug, logEvent,
                route: route, ex: jsonEx, reason: "json_parse");
            return null;
        }
        catch (NotSupportedException notSupportedEx)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Debug, logEvent,
                route: route, ex: notSupportedEx, reason: "content_type");
            return null;
        }
    }

    /// <summary>
    /// Consumes a claim token for this session. 400, 403, 404 and 409 become NotBound with the
    /// server's error code, 426 throws, and other failures throw through EnsureOkAsync.
    /// </summary>
    public async Task<ClaimConsumeResult> ConsumeClaimAsync(string bas, string claimToken, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        ArgumentException.ThrowIfNullOrEmpty(claimToken);
        var body = new ClaimConsumeRequest(claimToken);
        using var req = NewRequest(HttpMethod.Post, "/api/payfirst/claims/consume");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.ClaimConsumeRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
            throw new BravelyClientKilledException(
                "Server signaled that this client version is no longer supported (HTTP 426).",
                HttpExtensions.TryParseDeprecation(resp));

        // 400 / 403 / 404 / 409 => soft-fail: returned as NotBound. The error code names why
        // the token wasn't ours.
        if (resp.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden
            or HttpStatusCode.NotFound or HttpStatusCode.Conflict)
        {
            // err stays null when the body cannot be read, and then NotBound gets no server code.
            ErrorBody? err = null;
            try
            {
                err = await resp.Content.ReadFromJsonAsync(AuthClientJsonContext.Default.ErrorBody, ct).ConfigureAwait(false);
            }
            catch (JsonException jsonEx)
            {
                // Soft-fail body unparsable -> NotBound without a server_error code.
                BravelyLog.Handled(logger, BravelyLogLevel.Debug,
                    "payfirst.claim_softfail_body_unparsable",
                    route: "/api/payfirst/claims/consume", ex: jsonEx,
                    reason: "json_parse");
            }
            catch (NotSupportedException notSupportedEx)
            {
                BravelyLog.Handled(logger, BravelyLogLevel.Debug,
                    "payfirst.claim_softfail_body_unparsable",
                    route: "/api/payfirst/claims/consume", ex: notSupportedEx,
                    reason: "content_type");
            }
            // The soft failure is logged with status and server code only, so the claim token
            // itself never reaches the log.
            BravelyLog.Event(logger, BravelyLogLevel.Info, "payfirst.claim_not_bound",
                new Dictionary<string, string?>(StringComparer.Ordinal)
                {
                    ["endpoint"] = "/api/payfirst/claims/consume",
                    ["status"] = ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture),
                    ["server_error"] = err?.Error,
                });
            return ClaimConsumeResult.NotBound(err?.Error);
        }

        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var parsed = await DeserializeAsync(resp, AuthClientJsonContext.Default.ClaimConsumeWire, ct).ConfigureAwait(false);
        // A 2xx response gives the bound status and account id from the body.
        return ClaimConsumeResult.BoundResult(parsed.Status, parsed.BravelyAccountId);
    }

    /// <summary>POST /api/{slug}/claim: grants this account its free entitlement.</summary>
    public async Task<ClaimWire> ClaimFreeEntitlementAsync(string bas, string appSlug, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        ArgumentException.ThrowIfNullOrEmpty(appSlug);
        // The slug is escaped into the path, so a slug containing "/" stays a single path segment.
        using var req = NewRequest(HttpMethod.Post, $"/api/{Uri.EscapeDataString(appSlug)}/claim");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var claim = await DeserializeAsync(resp, AuthClientJsonContext.Default.ClaimWire, ct).ConfigureAwait(false);
        // A 2xx response without Ok set to true is still treated as a failure. It is logged at
        // error level and then thrown, so callers only get a confirmed grant.
        if (claim.Ok != true)
        {
            BravelyLog.Event(logger, BravelyLogLevel.Error, "claim.decode_failed",
                new Dictionary<string, string?>(StringComparer.Ordinal)
                {
                    ["endpoint"] = "/api/<slug>/claim",
                    ["field"] = "ok",
                });
            throw new BravelyApiException((int)resp.StatusCode, null,
                "Server response to the free claim did not confirm the grant.");
        }
        return claim;
    }

    /// <summary>GET /api/claims/policy: the marketing-consent policy (unauthenticated).</summary>
    public async Task<ClaimsPolicy> GetClaimsPolicyAsync(CancellationToken ct)
    {
        // This request has no Authorization or DPoP header, so it can run before sign-in.
        using var req = NewRequest(HttpMethod.Get, "/api/claims/policy");
        // No-store and no-cache ask caches not to serve a stored policy.
        req.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true, NoCache = true };
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var wire = await DeserializeAsync(resp, AuthClientJsonContext.Default.ClaimsPolicyWire, ct).ConfigureAwait(false);
        // Missing booleans become false. Blank consent text or version falls back to the built-in
        // defaults, so the returned policy never has empty strings in those fields.
        return new ClaimsPolicy
        {
            Ok = wire.Ok == true,
            Country = wire.Country,
            Prechecked = wire.Prechecked == true,
            ConsentText = string.IsNullOrWhiteSpace(wire.ConsentText)
                ? "Send me product updates and offers from Example Games." : wire.ConsentText!,
            ConsentVersion = string.IsNullOrWhiteSpace(wire.ConsentVersion)
                ? "v1-2026-06" : wire.ConsentVersion!,
        };
    }

    /// <summary>GET /api/account/entitlements: list what this account owns.</summary>
    public async Task<AccountEntitlements> GetAccountEntitlementsAsync(string bas, CancellationToken ct,
        IdentityRequestClass requestClass = IdentityRequestClass.Steady)
    {
        // Sends the request-class header only when the class is not Steady, the same rule as
        // GetEntitlementsAsync.
        ArgumentException.ThrowIfNullOrEmpty(bas);
        using var req = NewRequest(HttpMethod.Get, "/api/account/entitlements");
        if (requestClass != IdentityRequestClass.Steady)
            req.Headers.TryAddWithoutValidation("X-Bravely-Request-Class",
                requestClass.ToHeaderValue());
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        return await DeserializeAsync(resp, AuthClientJsonContext.Default.AccountEntitlements, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Authorized by the ID token passed in, not by an account session. No DPoP proof is added, and
    /// the code challenge is sent with the S256 method.
    /// </summary>
    public async Task<string> CreateAuthCodeAsync(string firebaseIdToken, string codeChallenge, CancellationToken ct)
    {
        // Under PKCE the server later checks the matching verifier, which ExchangeAuthCodeAsync
        // sends when the code is traded.
        var body = new CreateCodeRequest(config.AppSlug, config.Platform, codeChallenge, "S256");
        using var req = NewRequest(HttpMethod.Post, "/api/app-auth/codes");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", firebaseIdToken);
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.CreateCodeRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var parsed = await DeserializeAsync(resp, AuthClientJsonContext.Default.CreateCodeResponse, ct).ConfigureAwait(false);
        return parsed.Code;
    }

    /// <summary>Trade a single-use install token for a short-lived authorization code, bound to
    /// this app's PKCE pair. A rejected token (HTTP 400 invalid_install_token) surfaces as
    /// <see cref="BravelyInstallTokenRejectedException"/>. No bearer session is used.</summary>
    public async Task<string> RedeemInstallTokenAsync(
        string token, string codeChallenge, string platform, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(token);
        ArgumentException.ThrowIfNullOrEmpty(codeChallenge);
        ArgumentException.ThrowIfNullOrEmpty(platform);
        // The platform comes from the argument, not from the configuration, unlike
        // CreateAuthCodeAsync.
        var body = new RedeemInstallTokenRequest(token, config.AppSlug, platform, codeChallenge, "S256");
        using var req = NewRequest(HttpMethod.Post, "/api/install-tokens/redeem");
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.RedeemInstallTokenRequest);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        // Only a 400 whose server error is exactly "invalid_install_token" becomes
        // BravelyInstallTokenRejectedException. Any other failure, such as a 400 with another code
        // or a 500, propagates as BravelyApiException.
        try
        {
            await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        }
        catch (BravelyApiException ex)
            when (ex.StatusCode == (int)HttpStatusCode.BadRequest
                  && ex.ServerError == "invalid_install_token")
        {
            throw new BravelyInstallTokenRejectedException(ex);
        }
        var parsed = await DeserializeAsync(resp, AuthClientJsonContext.Default.CreateCodeResponse, ct).ConfigureAwait(false);
        // An empty or missing code in a 2xx response throws, so a successful return is always a
        // non-empty code.
        return string.IsNullOrEmpty(parsed.Code)
            ? throw new BravelyApiException((int)resp.StatusCode, null,
                "The sign-in code was missing from the response.")
            : parsed.Code;
    }

    /// <summary>Mint a single-use install token, authorized by the host app's own bearer
    /// session.</summary>
    public async Task<BravelyCreatedInstallToken> CreateInstallTokenAsync(
        string bas, int? expiresInMinutes, int? maxUses, string? label, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        // Null values are sent as given, so the server's defaults apply for expiry, use count and
        // label.
        var body = new CreateInstallTokenRequest(expiresInMinutes, maxUses, label);
        using var req = NewRequest(HttpMethod.Post, "/api/install-tokens");
        // The content is set before authorization. This is harmless because the proof depends only
        // on the URI, method and session.
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.CreateInstallTokenRequest);
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        return await DeserializeAsync(resp, AuthClientJsonContext.Default.BravelyCreatedInstallToken, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BravelyInstallTokenSummary>> ListInstallTokensAsync(
        string bas, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        using var req = NewRequest(HttpMethod.Get, "/api/install-tokens");
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var parsed = await DeserializeAsync(resp, AuthClientJsonContext.Default.InstallTokenListWire, ct).ConfigureAwait(false);
        // A response without a token list gives an empty list, never null.
        return parsed.Tokens ?? Array.Empty<BravelyInstallTokenSummary>();
    }

    public async Task<int> RevokeInstallTokensAsync(string bas, string? id, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bas);
        // With an id, the request names that token and the flag is null. With no id, the id is
        // null and the flag is true. For example, RevokeInstallTokensAsync(bas, null, ct) sends a
        // request with the flag set to true.
        var body = new RevokeInstallTokenRequest(id, id is null ? true : null);
        using var req = NewRequest(HttpMethod.Post, "/api/install-tokens/revoke");
        req.Content = JsonContent.Create(body, AuthClientJsonContext.Default.RevokeInstallTokenRequest);
        await ApplyBasAuthorizationAsync(req, bas).ConfigureAwait(false);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        InspectDeprecation(resp);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        var parsed = await DeserializeAsync(resp, AuthClientJsonContext.Default.RevokeInstallTokenResponse, ct).ConfigureAwait(false);
        // A missing count is reported as 0 revoked.
        return parsed.Revoked ?? 0;
    }

    /// <summary>
    /// Adds the session as a bearer header. When a signer can be obtained, it also adds a DPoP
    /// proof built from the request URI, HTTP method and the same session string.
    /// </summary>
    private async Task ApplyBasAuthorizationAsync(HttpRequestMessage req, string bas)
    {
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bas);
        // The fixed signer is used when set. Otherwise the provider is called without the caller's
        // token. With neither, the value is null and only the bearer header is sent.
        var signer = dpopSigner ?? (signerProvider is null ? null : await signerProvider(CancellationToken.None).ConfigureAwait(false));
        if (signer is null)
            return;

        // Every request built through NewRequest has an absolute URI, so this throw covers only
        // requests made some other way.
        var uri = req.RequestUri ?? throw new InvalidOperationException("Cannot generate a DPoP proof for a request without a URI.");
        var proof = await signer.GenerateProofAsync(uri, req.Method.Method, bas).ConfigureAwait(false);
        // Removing first means a second call on the same request replaces the proof instead of
        // adding a second DPoP value.
        req.Headers.Remove(DPoPHeaderName);
        req.Headers.TryAddWithoutValidation(DPoPHeaderName, proof);
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string path)
    {
        // Uri resolution treats a path starting with "/" as root-relative. For example, a base
        // whose path is /sub/ with "/api/whoami" gives /api/whoami, not /sub/api/whoami. Query
        // strings in the path are kept.
        var uri = new Uri(config.IdentityUrl, path);
        var req = new HttpRequestMessage(method, uri);
        // The SDK client headers are added to every request, whether or not it is authorized.
        HttpExtensions.ApplyBravelyClientHeaders(req.Headers, config);
        return req;
    }

    /// <summary>Surface a parseable lib-version deprecation policy to the SDK without replacing
    /// the endpoint-specific parsing that follows. No-op when the response carries no policy.</summary>
    private void InspectDeprecation(HttpResponseMessage resp)
    {
        // Only parses the response. Status handling is left to the calling method.
        var deprecation = HttpExtensions.TryParseDeprecation(resp);
        // With no callback registered, a parsed policy is dropped here. EnsureOkAsync and the
        // explicit 426 checks still attach it to BravelyClientKilledException.
        if (deprecation is not null)
            onDeprecation?.Invoke(deprecation);
    }

    /// <summary>
    /// Returns for any 2xx status. 426 throws BravelyClientKilledException, and every other status
    /// throws BravelyApiException with the server's error code and a retry delay.
    /// </summary>
    private async Task EnsureOkAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Checked before the success test so that 426 always reports the client as unsupported,
        // not as a generic API error.
        if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
        {
            // Server says this client is no longer supported; the policy (if any) travels with
            // the exception.
            throw new BravelyClientKilledException(
                "Server signaled that this client version is no longer supported (HTTP 426).",
                HttpExtensions.TryParseDeprecation(resp));
        }

        if (resp.IsSuccessStatusCode) return;

        // err stays null when the body is not JSON or the content type is not supported. Other
        // exceptions, such as cancellation, propagate.
        ErrorBody? err = null;
        try
        {
            err = await resp.Content.ReadFromJsonAsync(AuthClientJsonContext.Default.ErrorBody, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Body wasn't JSON; fall through to status-only.
        }
        catch (NotSupportedException)
        {
            // Content type unparseable; fall through.
        }
        // The message prefers the error code, then the server message, then the status. For
        // example, a 503 with a plain-text body gives "HTTP 503".
        var message = err?.Error ?? err?.Message ?? $"HTTP {(int)resp.StatusCode}";
        // RetryAfter is computed from the response headers against the current UTC time, so
        // callers can wait before retrying.
        throw new BravelyApiException((int)resp.StatusCode, err?.Error, message)
        {
            RetryAfter = HttpExtensions.RetryDelay(resp, DateTimeOffset.UtcNow),
        };
    }

    /// <summary>
    /// Static because it uses no instance state. It turns a JSON null body into an exception, so
    /// callers can treat the result as non-null.
    /// </summary>
    private static async Task<T> DeserializeAsync<T>(HttpResponseMessage resp, JsonTypeInfo<T> typeInfo, CancellationToken ct)
    {
        var value = await resp.Content.ReadFromJsonAsync(typeInfo, ct).ConfigureAwait(false);
        // The exception keeps the actual status, which is usually 2xx here because callers run
        // EnsureOkAsync first.
        return value ?? throw new BravelyApiException((int)resp.StatusCode, null, "Empty response body.");
    }
}
