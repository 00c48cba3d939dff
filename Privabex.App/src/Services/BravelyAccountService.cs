using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravelyAccount;
using static BravelyAccount.OAuthClient;
using BravelyAccount.Onboarding;
using BravelyAccount.Offer;
using BravelyAccount.Internal;
using Privabex.App.Logging;
using Privabex.App.Utilities;

namespace Privabex.App.Services;

public sealed class BravelyAccountService : IAsyncDisposable
{
    private const string AppSlug = "privabex";

    /// <summary>Preference key under which the Bravely Auth Session token is persisted.</summary>
    public const string BasKey = "bas.v1";

    /// <summary>Pinned version of the BravelyAccount library this client is built against
    /// (must match the installed BravelyAccount package). Passed to the production config
    /// for per-version triage — the lib reports ITS own version unless this is set.</summary>
    internal const string BravelyAccountLibVersion = "0.11.0";

    private readonly BravelyAccountManager manager;
    private readonly IBravelyStorage storage;
    private readonly IPlatform platform;

    /// <summary>Outcome of the last session restore (silent recovery, subscription-sync failure
    /// notice). Null until the first restore runs.</summary>
    public RestoreResult? LastRestore { get; private set; }

    /// <summary>Fires when the signed-in principal changes — including a session re-established
    /// while the app is running. The consumer re-pins the entitlement store and re-evaluates the
    /// gate, so storage recovers as soon as the account does.</summary>
    public event Action? AccountChanged;

    private void OnManagerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change to Account raises AccountChanged. Any other manager property change is
        // ignored, so observers never re-pin for unrelated state.
        if (e.PropertyName != nameof(BravelyAccountManager.Account)) return;
        // A faulting observer is logged and swallowed. This keeps it from breaking the library's
        // property-change notification for any other subscriber.
        try { AccountChanged?.Invoke(); }
        catch (Exception ex) { AppLog.Warn(nameof(BravelyAccountService), "An account-change observer faulted.", ex); }
    }

    private BravelyAccountService(BravelyAccountManager manager, IBravelyStorage storage, IPlatform platform)
    {
        this.manager = manager;
        this.storage = storage;
        this.platform = platform;

        // Privabex always wants the account sign-in entry available, so opt in to the offer setup here.
        manager.OfferSetup.Enabled = true;

        // The library owns session persistence; account changes are forwarded to AccountChanged.
        manager.PropertyChanged += OnManagerPropertyChanged;
    }

    /// <summary>The offer screens to draw RIGHT NOW. Once a catalog-derived setup is pinned or
    /// adopted it is the single source; until then, the built-in plan screens.</summary>
    public ResolvedOfferScreens OfferScreensNow()
    {
        try
        {
            OfferSetupStore setup = manager.OfferSetup;
            // A catalog setup is used once it is pinned or a latest setup exists. Until then the
            // built-in screens are returned directly, without consulting the setup store.
            return setup.IsPinned || setup.Latest != null
                ? setup.ScreensNow(Onboarding.PrivabexOffers.Builtin)
                : Onboarding.PrivabexOffers.BuiltinScreens();
        }
        catch (Exception ex)
        {
            // Every failure while reading the offer setup falls back to the built-in plan screens,
            // so an offer screen can always be drawn.
            AppLog.Warn("commerce", "Offer setup read failed; drawing the built-in plan screens.", ex);
            return Onboarding.PrivabexOffers.BuiltinScreens();
        }
    }

    /// <summary>Awaitable twin of <see cref="OfferScreensNow"/>.</summary>
    public async Task<ResolvedOfferScreens> OfferScreensAsync()
    {
        try { return await manager.OfferSetup.ScreensAsync(Onboarding.PrivabexOffers.Builtin).ConfigureAwait(false); }
        catch (Exception ex)
        {
            AppLog.Warn("commerce", "Offer setup resolve failed; drawing the built-in plan screens.", ex);
            return Onboarding.PrivabexOffers.BuiltinScreens();
        }
    }

    internal bool OpenInBrowser(string url) => platform.OpenUrl(url);

    internal static BravelyAccountService ForTests(
        BravelyAccountManager manager,
        IBravelyStorage storage,
        IPlatform platform) => new(manager, storage, platform);

    /// <summary>Build the service. Awaits the shared library's one-shot async create, then runs
    /// the silent restore. The <paramref name="installId"/> is applied to the manager when given.</summary>
    public static async Task<BravelyAccountService> CreateAsync(
        IPlatform platform,
        string? installId = null,
        CancellationToken ct = default)
    {
        IBravelyStorage storage = platform.CreateSecretStorage();
        // The pinned library version is passed here so that reports carry this client's expected
        // version, not the version the library reports for itself.
        BravelyConfig cfg = BravelyConfig.Production(AppSlug, Constants.Version, BravelyAccountLibVersion) with
        {
            PreferredScheme = platform.PreferredAuthScheme,
        };
        // This is the library's one-shot async create. The manager only exists after it completes,
        // so the install id, the event wiring and the restore all have to follow this line.
        BravelyAccountManager manager = await BravelyAccountManager.CreateAsync(cfg, storage, null, ct, LibraryLog).ConfigureAwait(false);

        try
        {
            // A null, empty or whitespace install id leaves the value the library chose unchanged.
            if (!string.IsNullOrWhiteSpace(installId))
                manager.InstallId = installId!;
            var s = new BravelyAccountService(manager, storage, platform);
            // If the restore hits a transient failure, LastRestore is null rather than a result
            // that looks signed out. Cancellation still propagates, and the catch below then
            // disposes the manager.
            s.LastRestore = await s.RestoreWithResultAsync(ct).ConfigureAwait(false);
            // Seed the telemetry auth snapshot after the restore attempt settles, so the first
            // published envelope carries the resolved signed-in + access state.
            s.PublishTelemetryContext();
            // Keep it fresh whenever the entitlement set changes.
            s.EntitlementsChanged += (_, _) => s.PublishTelemetryContext();
            return s;
        }
        catch
        {
            // The manager already exists when anything after it throws. It must be disposed here,
            // because no service instance gets returned to own it and dispose it later.
            await manager.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Pushes the CURRENT authenticated snapshot into the process-singleton
    /// <c>ErrorFirehoseClient.Shared</c> so the telemetry envelope describes the signed-in user.
    /// Safe to call when the shared client has not been initialized — the call simply no-ops.</summary>
    public void PublishTelemetryContext()
    {
        try
        {
            // When the shared telemetry client is null, this call is skipped. Any failure from it
            // is swallowed so that sign-in and sign-out flows never fail because of telemetry.
            BravelyAccount.Diagnostics.ErrorFirehoseClient.Shared?.UpdateAuthContext(
                IsSignedIn, HasAppAccess);
        }
        catch { /* never surface telemetry-publish failures into auth flow */ }
    }

    /// <summary>True only during an authenticated period (sign-in or restore succeeded).</summary>
    public bool IsSignedIn => manager.IsSignedInOrOffline;

    public string? SignedInEmail => manager.Account?.Email;
    public string? BravelyAccountId => manager.Account?.BravelyAccountId;

    /// <summary>True when the manager is holding state across a transient storage-read miss —
    /// the stored session still stands.</summary>
    public bool IsSessionStorageHolding => manager.CurrentState == BravelyAccountManager.State.StorageUnavailable;

    /// <summary>Reason the last session-storage read failed, as reported by the library.
    /// Diagnostic only; never drives the sign-out path.</summary>
    public StorageReadStatus SessionStorageStatus => manager.SessionStorageStatus;

    /// <summary>The cached Bas token, or null when signed out. A storage-unavailable read
    /// THROWS rather than returning null — null still means "signed out".</summary>
    public async Task<string?> GetBasAsync(CancellationToken ct = default)
    {
        // Throws BravelyStorageUnavailableException on a transient read miss:
        // null means "signed out" and must never be returned as a guess.
        try
        {
            // Null means signed out. A transient storage miss is rethrown below instead of being
            // turned into null, because callers would otherwise sign the user out.
            return await SessionTokenReader.ReadAsync(storage, ct).ConfigureAwait(false);
        }
        catch (BravelyStorageUnavailableException ex)
        {
            AppLog.Warn(nameof(BravelyAccountService), "GetBasAsync: the stored session did not answer; this is not a sign-out.", ex);
            throw;
        }
    }

    /// <summary>Issue an AppData-scope token for Bravely service access via the library.</summary>
    public Task<string?> GetAppDataTokenAsync(CancellationToken ct = default)
        => manager.GetAppDataTokenAsync(ct);

    /// <summary>Map app-side <see cref="AuthProvider"/> to the library's <see cref="ProviderHint"/>.</summary>
    public static ProviderHint? MapProvider(AuthProvider provider) => provider switch
    {
        AuthProvider.Apple => ProviderHint.Apple,
        AuthProvider.Google => ProviderHint.Google,
        AuthProvider.Email => ProviderHint.Email,
        _ => null,
    };

    public async Task<AuthResult> SignInAsync(AuthProvider provider, CancellationToken ct = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        string providerHint = provider.ToString().ToLowerInvariant();
        try
        {
            // An unrecognised provider maps to a null hint, so the library picks the provider flow
            // itself.
            var account = await manager.SignInAsync(ct, MapProvider(provider)).ConfigureAwait(false);
            // Update the telemetry auth snapshot now that we're signed in.
            PublishTelemetryContext();
            return AuthResult.Success(account.BravelyAccountId, account.Email);
        }
        catch (BravelyApiException ex)
        {
            // A timed-out loopback wait is reported by the library as a 408.
            string reason = ex.StatusCode == 408 ? "loopback_timeout" : "api_exception";
            FailureLog.Auth(
                new Dictionary<string, object?>
                {
                    ["reason"] = reason,
                    ["status_code"] = ex.StatusCode,
                    ["server_error"] = ex.ServerError ?? "",
                    ["error_description"] = ex.Message ?? "",
                    ["exception_type"] = ex.GetType().FullName ?? "",
                    ["source"] = "sign_in",
                    ["provider_hint"] = providerHint,
                    ["duration_ms"] = stopwatch.ElapsedMilliseconds,
                });
            // Only a fixed message chosen by status code reaches the user. Server error text and
            // exception messages go to the failure log only.
            return AuthResult.Fail(ToCustomerSafeMessage(ex.StatusCode));
        }
        catch (OperationCanceledException)
        {
            FailureLog.Auth(
                new Dictionary<string, object?>
                {
                    ["reason"] = "cancelled",
                    ["source"] = "sign_in",
                    ["provider_hint"] = providerHint,
                    ["duration_ms"] = stopwatch.ElapsedMilliseconds,
                });
            return AuthResult.Cancelled();
        }
        catch (Exception ex)
        {
            FailureLog.Auth(
                new Dictionary<string, object?>
                {
                    ["reason"] = "exception",
                    ["error_description"] = ex.Message ?? "",
                    ["exception_type"] = ex.GetType().FullName ?? "",
                    ["source"] = "sign_in",
                    ["provider_hint"] = providerHint,
                    ["duration_ms"] = stopwatch.ElapsedMilliseconds,
                });
            return AuthResult.Fail("Sign-in didn't complete. Please try again.");
        }
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // A failed sign-out call is logged and not rethrown. The telemetry context below is
        // republished either way, so it reflects the state after sign-out.
        try { await manager.SignOutAsync(ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            AppLog.Warn(nameof(BravelyAccountService), "SignOutAsync: sign-out call faulted; local session cleared regardless.", ex);
        }
        // Clear the telemetry context so the signed-in flag flips false.
        PublishTelemetryContext();
    }

    /// <summary>Consume a paid claim via the library's <see cref="BravelyAccountManager.ConsumeClaimAsync"/>.
    /// Returns whether the claim was bound to the account.</summary>
    public async Task<bool> ConsumeClaimAsync(string claimToken, CancellationToken ct = default)
    {
        try
        {
            var result = await manager.ConsumeClaimAsync(claimToken, ct).ConfigureAwait(false);
            // A claim that is not bound is logged with the library's reason, and false is
            // returned. Exceptions are logged separately and also return false, so callers see a
            // single boolean.
            if (!result.Bound)
                FailureLog.Activation(new Dictionary<string, object?>
                {
                    ["result"] = "claim_not_bound",
                    ["reason"] = result.NotBoundReason ?? "",
                });
            return result.Bound;
        }
        catch (Exception ex)
        {
            FailureLog.Activation(new Dictionary<string, object?>
            {
                ["result"] = "claim_consume_exception",
                ["exception_type"] = ex.GetType().FullName ?? "",
                ["error_description"] = ex.Message ?? "",
            });
            return false;
        }
    }

    /// <summary>Force a live entitlement read and return the access result. Falls back to the
    /// last-read state when the network call fails; false when signed out.</summary>
    public async Task<bool> RefreshIsProAsync(CancellationToken ct = default)
    {
        // When signed out, this returns false without a network call.
        if (!IsSignedIn) return false;
        try
        {
            await manager.GetEntitlementsAsync(forceRefresh: true, ct, BravelyEntitlementReadKind.Foreground)
                .ConfigureAwait(false);
            return HasAppAccess;
        }
        catch (Exception ex)
        {
            AppLog.Warn(nameof(BravelyAccountService), "RefreshIsProAsync: entitlement network call failed; using cached signal.", ex);
            // When the network read fails, this returns whatever access state the manager last
            // held. That may be stale, but it is not forced to false.
            return HasAppAccess;
        }
    }

    /// <summary>The uniform access signal: true ONLY for an in-force Pro or an active Trial.</summary>
    public bool HasAppAccess => manager.AccessState.Kind is
        AccessStateKind.Entitled or AccessStateKind.TrialActive;

    /// <summary>Whether the last entitlement read resolved real data (vs a non-adverse miss).</summary>
    public bool LastEntitlementReadResolved => manager.LastEntitlementReadResolved;

    /// <summary>Raised by the library whenever the entitlement set changes.</summary>
    public event EventHandler<EntitlementsChangedEventArgs> EntitlementsChanged
    {
        add => manager.EntitlementsChanged += value;
        remove => manager.EntitlementsChanged -= value;
    }

    /// <summary>The apps on the signed-in account with their active flags; empty when signed out
    /// or when the network read fails.</summary>
    public async Task<AccountAppsSnapshot> GetAccountAppsAsync(CancellationToken ct = default)
    {
        // When signed out, this returns the empty snapshot without calling the network.
        if (!IsSignedIn) return AccountAppsSnapshot.Empty;
        try
        {
            var entitlements = await manager.GetAccountEntitlementsAsync(ct, false).ConfigureAwait(false);
            return new AccountAppsSnapshot(entitlements.Apps
                .Select(a => new AccountAppRow(a.AppSlug, a.DisplayName ?? a.AppSlug, a.Active))
                .ToList());
        }
        catch (Exception ex)
        {
            AppLog.Warn(nameof(BravelyAccountService), "GetAccountAppsAsync: account entitlements network call failed; returning empty snapshot.", ex);
            return AccountAppsSnapshot.Empty;
        }
    }

    public bool TrialActive => manager.Trial?.Active ?? false;

    public DateTimeOffset? TrialExpiresAt => manager.Trial?.ExpiresAt;

    internal BravelyAccountManager Manager => manager;

    internal IBravelyStorage Storage => storage;

    public BravelyJourney Journey => manager.Journey;

    /// <summary>Delegates to <see cref="BravelyAccountManager.AccessState"/> — the unified access
    /// signal the app routes off.</summary>
    public AccessState AccessState => manager.AccessState;

    public bool HasResolvedAccessVerdict => manager.HasResolvedAccessVerdict;

    /// <summary>Server trial status snapshot (<c>Trial.Active</c> / <c>Trial.ExpiresAt</c>).</summary>
    public TrialStatus Trial => manager.Trial;

    /// <summary>Server-backed onboarding-pass state.</summary>
    public OnboardingPassState OnboardingPass => manager.OnboardingPass;

    /// <summary>Bravely access-state intent, delegated to the library.</summary>
    public Task<AccessState> GetAccessStateAsync(
        BravelyEntitlementReadKind kind = BravelyEntitlementReadKind.Foreground,
        CancellationToken ct = default)
        => manager.GetAccessStateAsync(kind, ct);

    /// <summary>Client intent: explicitly request the Privabex first-run trial. The shared library
    /// owns duration and server calls; the app supplies the stable attempt key.</summary>
    public Task<TrialGrantResult> StartTrialAsync(string idempotencyKey, CancellationToken ct = default)
        => manager.StartTrialAsync(BravelyTrialKind.NoCard24h, idempotencyKey, ct: ct);

    /// <summary>Client intent delegated to the library: request a trial extension.</summary>
    public Task<TrialExtensionResult> ExtendTrialAsync(string? idempotencyKey = null, CancellationToken ct = default)
        => manager.ExtendTrialAsync(idempotencyKey, ct);

    /// <summary>Fresh cloud read for the explicit onboarding retry/resume action.</summary>
    public Task<OnboardingPassState> RequestOnboardingPassAsync(CancellationToken ct = default)
        => manager.RequestOnboardingPassAsync(ct: ct);

    /// <summary>Bravely "email download links to me", via the library's intent.</summary>
    public Task<DownloadEmailResult> RequestDownloadEmailAsync(
        string? context = null, CrossDeviceTarget target = CrossDeviceTarget.Desktop, CancellationToken ct = default)
        => manager.RequestDownloadEmailAsync(null, context, target, ct);

    /// <summary>Same as <see cref="RequestDownloadEmailAsync(string?,CrossDeviceTarget,CancellationToken)"/>,
    /// but sends THIS device's per-platform app id, so the user is emailed the app for their
    /// platform. An unknown platform falls through to the server default.</summary>
    public Task<DownloadEmailResult> RequestDownloadEmailAsync(
        DesktopPlatform desktop,
        CrossDeviceTarget target = CrossDeviceTarget.Desktop,
        string? context = null,
        CancellationToken ct = default)
        => manager.RequestDownloadEmailAsync(
            desktop == DesktopPlatform.Unspecified ? null : desktop.TargetPlatformValue(),
            context, target, ct);

    /// <summary>Create a Paddle checkout for the given plan key AND open it in the system browser.
    /// Returns OpenedInBrowser on success, Cancelled on user-cancel, Failure otherwise.</summary>
    public async Task<CheckoutResult> StartCheckoutAsync(string planKey, CancellationToken ct = default)
    {
        // Checkout requires a signed-in account. Without one, no session is created and nothing is
        // opened.
        if (!IsSignedIn)
            return CheckoutResult.Fail("Please sign in first.");
        try
        {
            var checkoutRequest = new PaddlePlan
            {
                Plan = planKey,
                ReturnUrl = new Uri("https://accounts.example/privabex"),
            };
            string? checkoutUrl = await manager
                .OpenCheckoutAsync(checkoutRequest, ct)
                .ConfigureAwait(false);
            // A null or blank URL from the library counts as a session-create failure, not an open
            // failure, so it gets its own "empty_checkout_url" detail.
            if (!string.IsNullOrWhiteSpace(checkoutUrl))
            {
                // The checkout session already exists at this point. If the browser fails to open,
                // that is logged as the open_url step, separately from session_create.
                if (platform.OpenUrl(checkoutUrl))
                    return CheckoutResult.Opened();

                FailureLog.Checkout(
                    new Dictionary<string, object?>
                    {
                        ["step"] = "open_url",
                        ["plan"] = planKey,
                        ["endpoint"] = "/api/checkout/sessions",
                    });
                return CheckoutResult.Fail("Couldn't open your browser. Please try again.");
            }

            FailureLog.Checkout(
                new Dictionary<string, object?>
                {
                    ["step"] = "session_create",
                    ["plan"] = planKey,
                    ["endpoint"] = "/api/checkout/sessions",
                    ["detail"] = "empty_checkout_url",
                });
            return CheckoutResult.Fail("Checkout is unavailable right now. Please try again.");
        }
        catch (OperationCanceledException)
        {
            return CheckoutResult.Cancelled();
        }
        catch (BravelyApiException ex)
        {
            // FailureLog checkout event: capture the checkout-stage failure shape.
            FailureLog.Checkout(
                new Dictionary<string, object?>
                {
                    ["step"] = "session_create",
                    ["plan"] = planKey,
                    ["status_code"] = ex.StatusCode,
                    ["server_error"] = ex.ServerError ?? "",
                    ["error_description"] = ex.Message ?? "",
                    ["endpoint"] = "/api/checkout/sessions",
                });
            return CheckoutResult.Fail(ToCustomerSafeMessage(ex.StatusCode));
        }
        catch (Exception ex)
        {
            FailureLog.Checkout(
                new Dictionary<string, object?>
                {
                    ["step"] = "session_create",
                    ["plan"] = planKey,
                    ["exception_type"] = ex.GetType().FullName ?? "",
                    ["error_description"] = ex.Message ?? "",
                    ["endpoint"] = "/api/checkout/sessions",
                });
            return CheckoutResult.Fail("Checkout is unavailable right now. Please try again.");
        }
    }

    /// <summary>Wait for the paid account state to be verified for the default Privabex Pro
    /// lookup key.</summary>
    public Task<bool> WaitForActivationAsync(CancellationToken ct = default)
        => WaitForActivationAsync("privabex_pro", ct);

    /// <summary>Wait for activation of the given lookup key. When a key match proves the purchase
    /// the library waits on the key; otherwise the app polls for ownership.</summary>
    public async Task<bool> WaitForActivationAsync(string expectedLookupKey, CancellationToken ct = default)
    {
        try
        {
            // When the current access kind lets a key match prove the purchase, the library waits
            // on the lookup key. Otherwise the app polls for ownership below.
            if (Onboarding.PurchaseActivationRule.KeyMatchProvesThePurchase(manager.AccessState.Kind))
            {
                return await manager.WaitForActivationAsync(expectedLookupKey, ct: ct)
                    .ConfigureAwait(false);
            }

            return await Onboarding.PurchaseActivationRule.WaitForOwnershipAsync(
                    manager.ReadForActivationPollAsync,
                    () => manager.AccessState.Kind,
                    () => IsSignedIn || IsSessionStorageHolding,
                    manager.StateMachine.GetRetryBudget(ActivationState.Activation)
                        ?? Onboarding.PurchaseActivationRule.DefaultBudget,
                    delay: (wait, token) => Task.Delay(wait, token),
                    ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return false; }
        catch (InvalidOperationException ex)
        {
            FailureLog.Activation(new Dictionary<string, object?>
            {
                ["result"] = "session_ended",
                ["expected_lookup_key"] = expectedLookupKey,
                ["exception_type"] = ex.GetType().FullName ?? "",
            });
            return false;
        }
        catch (Exception ex)
        {
            FailureLog.Activation(new Dictionary<string, object?>
            {
                ["result"] = "pending_recoverable",
                ["reason"] = "poll_exception",
                ["expected_lookup_key"] = expectedLookupKey,
                ["exception_type"] = ex.GetType().FullName ?? "",
                ["error_description"] = ex.Message ?? "",
            });
            return false;
        }
    }

    public async Task OpenManageSubscriptionAsync(CancellationToken ct = default)
    {
        string? url = null;
        // When signed out, the portal URL is never fetched, so the account page URL is opened.
        if (IsSignedIn)
        {
            try
            {
                var fetched = await manager.GetSubscriptionPortalUrlAsync(ct).ConfigureAwait(false);
                // A blank portal URL is treated like a failed fetch, and the account page URL is
                // used instead.
                if (!string.IsNullOrWhiteSpace(fetched)) url = fetched;
            }
            catch (Exception ex)
            {
                AppLog.Warn(nameof(BravelyAccountService), "OpenManageSubscriptionAsync: portal URL fetch failed; using account fallback URL.", ex);
            }
        }
        // The browser is always opened, even if the portal fetch fails. Whether the open succeeded
        // is not reported to the caller.
        platform.OpenUrl(url ?? "https://accounts.example/account");
    }

    /// <summary>Full restore outcome, for the UI. Null when the restore threw (transient failure),
    /// kept distinct so the UI never shows "no saved account" for what is really a connectivity
    /// problem.</summary>
    public async Task<RestoreResult?> RestoreWithResultAsync(CancellationToken ct = default)
    {
        try { return await manager.RestoreWithResultAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Warn(nameof(BravelyAccountService), "Session restore threw; holding rather than starting signed out.", ex);
            return null;
        }
    }

    /// <summary>
    /// Any status without its own case, including 0, gets the generic message.
    /// </summary>
    private static string ToCustomerSafeMessage(int statusCode) => statusCode switch
    {
        401 => "Sign-in was declined. Please try again.",
        403 => "Please verify your email, then try again.",
        408 => "That took too long. Please try again.",
        _ => "Something went wrong. Please try again.",
    };

    public async ValueTask DisposeAsync()
    {
        // Detach first, so disposing the manager can't raise AccountChanged on a service that is
        // being torn down.
        manager.PropertyChanged -= OnManagerPropertyChanged;
        await manager.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Bravely Account client library logs flow through this logger into AppLog.
    /// Severity maps 1:1 to AppLog levels; structured fields are inlined as a "k=v k2=v2"
    /// suffix on the message body.</summary>
    private static readonly IBravelyAccountLogger LibraryLog =
        new ActionBravelyAccountLogger((level, name, fields) =>
        {
            // Fields are joined as "key=value" pairs separated by spaces, so a call named
            // "restore" with fields a=1 and b=x logs "restore a=1 b=x". With no fields, only the
            // name is logged and there is no trailing space.
            string message = fields.Count == 0
                ? name
                : $"{name} {string.Join(" ", fields.Select(f => $"{f.Key}={f.Value}"))}";
            switch (level)
            {
                case BravelyLogLevel.Error: AppLog.Error("bravely-account", message); break;
                case BravelyLogLevel.Warning: AppLog.Warn("bravely-account", message); break;
                case BravelyLogLevel.Info: AppLog.Info("bravely-account", message); break;
                default: AppLog.Debug("bravely-account", message); break;
            }
        });
}
