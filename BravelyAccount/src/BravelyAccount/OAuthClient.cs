using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Web;
using Microsoft.Identity.Client;
using BravelyAccount.Internal;

namespace BravelyAccount;

/// <summary>
/// Drives the PKCE authorization-code flow. Consumer apps pass a credential-less MSAL.NET flow and
/// select loopback + system browser where the flow emits no platform credential. Platform broker
/// selection is disabled so sign-in always opens <c>/oauth/authorize</c> with
/// <c>account_chooser=0</c>.
/// </summary>
public sealed class OAuthClient
{
    /// <summary>
    /// How long WaitForCallbackAsync waits for the browser redirect before failing with
    /// loopback_expired.
    /// </summary>
    internal static readonly TimeSpan DefaultLoopbackLifetime = TimeSpan.FromMinutes(30);
    /// <summary>
    /// How long, after that expiry, the listener keeps answering late redirects with the expired
    /// page.
    /// </summary>
    internal static readonly TimeSpan DefaultExpiredGracePeriod = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The configured sign-in provider, sent as the <c>provider</c> hint on
    /// <c>/oauth/authorize</c> so the sign-in form DEFAULTS to the chosen provider. A present
    /// hint is always switchable and never gates the callback.
    /// </summary>
    public enum ProviderHint
    {
        /// <summary>Sign in with Apple.</summary>
        Apple,

        /// <summary>Sign in with Google.</summary>
        Google,

        /// <summary>Email and password.</summary>
        Email,
    }

    private readonly BravelyConfig config;
    private readonly Func<Uri, CancellationToken, Task> openBrowser;
    private readonly TimeSpan loopbackLifetime;
    private readonly TimeSpan expiredGracePeriod;
    private readonly IBravelyAccountLogger logger;

    /// <summary>
    /// Creates an OAuth client.
    /// </summary>
    /// <param name="config">Frozen consumer config.</param>
    /// <param name="openBrowser">
    /// Custom browser-launch delegate. Defaults to the platform's system browser
    /// (<see cref="Process.Start(ProcessStartInfo)"/> with <c>UseShellExecute=true</c> on Windows).
    /// WebView2 consumers pass a closure that opens the URL inside a WebView2 control instead.
    /// </param>
    /// <param name="loopbackLifetime">Maximum time to stay listening (default 30 min). Past this the wait fails with a <c>loopback_expired</c> error.</param>
    /// <param name="expiredGracePeriod">How long an expired-link response keeps serving.</param>
    /// <param name="logger">
    /// Opt-in diagnostics sink. Defaults to <see cref="NullBravelyAccountLogger"/>:
    /// events are only surfaced when the consumer supplies a logger.
    /// </param>
    public OAuthClient(
        BravelyConfig config,
        Func<Uri, CancellationToken, Task>? openBrowser = null,
        TimeSpan? loopbackLifetime = null,
        TimeSpan? expiredGracePeriod = null,
        IBravelyAccountLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        this.config = config;
        // Each null argument falls back to its default, so these fields are never null after
        // construction.
        this.openBrowser = openBrowser ?? DefaultOpenBrowser;
        this.loopbackLifetime = loopbackLifetime ?? DefaultLoopbackLifetime;
        this.expiredGracePeriod = expiredGracePeriod ?? DefaultExpiredGracePeriod;
        this.logger = logger ?? NullBravelyAccountLogger.Instance;
    }

    /// <summary>
    /// Drives sign-in and returns the PKCE inputs the session needs to complete the code exchange.
    /// </summary>
    /// <param name="provider">
    /// Optional sign-in-provider hint forwarded as the authorize <c>provider</c> query parameter.
    /// Null omits it — byte-identical to the pre-option URL shape.
    /// </param>
    public Task<AuthorizationCodeResult> AuthorizeAsync(CancellationToken ct = default, ProviderHint? provider = null)
    {
        // Only MsalNoBroker and Loopback produce a result. WebView2 and unknown values throw
        // synchronously instead of returning a faulted task.
        return this.config.PreferredScheme switch
        {
            AuthScheme.MsalNoBroker => this.AuthorizeWithMsalAsync(ct, provider),
            AuthScheme.Loopback => this.AuthorizeWithLoopbackAsync(ct, provider),
            AuthScheme.WebView2 => throw new NotSupportedException(
                "WebView2 transport is wired in consumer apps that take a WebView2 dependency; this lib only orchestrates MSAL + loopback."),
            _ => throw new InvalidOperationException($"Unknown AuthScheme {this.config.PreferredScheme}"),
        };
    }

    private async Task<AuthorizationCodeResult> AuthorizeWithMsalAsync(CancellationToken ct, ProviderHint? provider = null)
    {
        // A fresh verifier, challenge and state are made per attempt; nothing is reused across
        // calls.
        var codeVerifier = PKCE.GenerateCodeVerifier(64);
        var codeChallenge = PKCE.ComputeCodeChallenge(codeVerifier);
        var state = PKCE.GenerateState(32);

        var authorityUri = new Uri(this.config.AuthorityUrl, "/oauth/");

        // Sign-in stays broker- and OS-credential-free, so consumer sign-in always starts at the
        // /oauth/authorize surface.
        var pcaBuilder = PublicClientApplicationBuilder
            .Create(this.config.ClientId)
            .WithExperimentalFeatures(true)
            .WithAuthority(authorityUri, validateAuthority: false)
            .WithRedirectUri(this.config.RedirectUri.ToString())
            .WithClientName("BravelyAccount")
            .WithClientVersion(this.config.LibVersion);

        // May return the builder unchanged; sign-in continues either way.
        pcaBuilder = TryDisableBroker(pcaBuilder, this.logger);
        _ = pcaBuilder.Build();

        // Use the same session-scoped loopback capture shape for MSAL as the direct PKCE path.
        // LoopbackListener.Start binds the listener-owned http://127.0.0.1:{port}/{random}/ redirect.
        return await this.CaptureAuthorizationCodeAsync(
            codeVerifier,
            codeChallenge,
            state,
            this.config.RedirectUri,
            ct,
            provider).ConfigureAwait(false);
    }

    private Task<AuthorizationCodeResult> AuthorizeWithLoopbackAsync(CancellationToken ct, ProviderHint? provider = null)
    {
        var codeVerifier = PKCE.GenerateCodeVerifier(64);
        var codeChallenge = PKCE.ComputeCodeChallenge(codeVerifier);
        var state = PKCE.GenerateState(32);

        return this.CaptureAuthorizationCodeAsync(
            codeVerifier,
            codeChallenge,
            state,
            this.config.RedirectUri,
            ct,
            provider);
    }

    private async Task<AuthorizationCodeResult> CaptureAuthorizationCodeAsync(
        string codeVerifier,
        string codeChallenge,
        string state,
        Uri redirectBase,
        CancellationToken ct,
        ProviderHint? provider = null)
    {
        using var listener = LoopbackListener.Start(redirectBase, this.expiredGracePeriod);
        // Uses the listener's bound URI (random path, possibly ephemeral port), not the configured
        // one. The token exchange must send this same URI.
        var authUrl = BuildAuthorizeUrl(codeChallenge, state, listener.RedirectUri, this.config, provider);
        // The browser opens only after the listener has started, so the redirect cannot arrive
        // before the port is bound.
        await this.openBrowser(authUrl, ct).ConfigureAwait(false);

        var capture = await listener.WaitForCallbackAsync(this.loopbackLifetime, ct).ConfigureAwait(false);

        // An error reply is reported with its own code before state is compared, even when it
        // carries no state.
        if (capture.Error != null)
        {
            // When the server sends no description, the error code doubles as the message.
            throw new BravelyApiException(400, capture.Error, capture.ErrorDescription ?? capture.Error);
        }

        // Ordinal, exact match; a missing state in the reply never matches.
        if (!string.Equals(capture.State, state, StringComparison.Ordinal))
        {
            throw new BravelyApiException(400, "state_mismatch", "OAuth state parameter did not round-trip.");
        }

        // Checked only after state matches, so a reply with a wrong state fails as state_mismatch
        // even when it carries a code.
        if (string.IsNullOrEmpty(capture.Code))
        {
            throw new BravelyApiException(400, "missing_code", "No authorization code returned.");
        }

        // Returns the listener's redirect URI so the code exchange repeats it exactly.
        return new AuthorizationCodeResult(capture.Code, codeVerifier, state, listener.RedirectUri);
    }

    private static PublicClientApplicationBuilder TryDisableBroker(
        PublicClientApplicationBuilder builder,
        IBravelyAccountLogger logger)
    {
        // WithBroker(bool) is looked up by reflection; when it is missing or the call fails the
        // builder is returned unchanged and the failure is reported to the consumer's logger.
        try
        {
            // The lookup needs an exact (bool) overload. When none exists, the builder is returned
            // as is and nothing is logged; only a throwing lookup or invoke reaches the logger.
            var withBroker = builder.GetType().GetMethod("WithBroker", [typeof(bool)]);
            if (withBroker is not null)
            {
                // Reflection wraps a throwing WithBroker in TargetInvocationException, which is
                // the type name the log event records.
                return (PublicClientApplicationBuilder)withBroker.Invoke(builder, [false])!;
            }
        }
        catch (Exception ex)
        {
            // Logged at Debug, and the failure is not rethrown.
            logger.Handled(BravelyLogLevel.Debug, "oauth.disable_broker_failed", "msal/WithBroker", ex, "reflection");
        }

        return builder;
    }

    internal static Uri BuildAuthorizeUrl(string codeChallenge, string state, Uri redirectUri, BravelyConfig config, ProviderHint? provider = null)
    {
        // The collection returned here URL-encodes every value when converted to a string.
        var query = HttpUtility.ParseQueryString(string.Empty);
        query["response_type"] = "code";
        query["client_id"] = config.ClientId;
        query["redirect_uri"] = redirectUri.ToString();
        query["code_challenge"] = codeChallenge;
        query["code_challenge_method"] = "S256";
        query["state"] = state;
        query["scope"] = "bravely.account bravely.entitlements";
        // Account-aware sign-in: the explicit account chooser is turned off.
        query["account_chooser"] = "0";
        // Optional sign-in-provider hint, added to every authorize URL the client builds.
        if (provider is { } hint)
        {
            // An enum value outside the three named ones maps to null rather than an invented
            // name.
            query["provider"] = hint switch
            {
                ProviderHint.Apple => "apple",
                ProviderHint.Google => "google",
                ProviderHint.Email => "email",
                _ => null,
            };
        }

        var builder = new UriBuilder(new Uri(config.AuthorityUrl, "/oauth/authorize"))
        {
            Query = query.ToString(),
        };

        return builder.Uri;
    }

    internal static Task DefaultOpenBrowser(Uri url, CancellationToken ct)
    {
        // Platform-neutral browser launch: the shell opens the URL on Windows, and each other
        // host uses its native open command.
        if (OperatingSystem.IsWindows())
        {
            // UseShellExecute hands the URL to the registered default handler rather than trying
            // to run it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = url.ToString(),
                UseShellExecute = true,
            });
        }
        else if (OperatingSystem.IsMacOS())
        {
            Process.Start("open", url.ToString());
        }
        else
        {
            Process.Start("xdg-open", url.ToString());
        }

        // Completes as soon as the launch command starts; the token is not observed and the
        // browser is not awaited.
        return Task.CompletedTask;
    }
}
