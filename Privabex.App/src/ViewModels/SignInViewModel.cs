using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Privabex.App.Services;
using Privabex.App.Utilities;

namespace Privabex.App.ViewModels;

/// <summary>
/// State for the SignIn page. Wraps <see cref="BravelyAccountService.SignInAsync"/> and
/// surfaces busy text + error message + connectivity status.
/// </summary>
public sealed class SignInViewModel : ViewModelBase
{
    private BravelyAccountService? account;
    private readonly EntitlementService entitlements;
    private readonly AnalyticsService analytics;
    private readonly IPlatform platform;

    private bool _isBusy;
    private string? _errorMessage;
    private bool _isOffline;
    private CancellationTokenSource? _signInCts;

    private const string BrowserBusyText = "Opening your browser to sign in…";

    public SignInViewModel(
        BravelyAccountService? account,
        EntitlementService entitlements,
        AnalyticsService analytics,
        IPlatform platform)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.analytics = analytics;
        this.platform = platform;
    }

    /// <summary>Raised on the UI thread when a sign-in succeeded.</summary>
    public event Action? SignedIn;

    /// <summary>Raised on retry when no account is attached, so the page can rebuild its navigation stack.</summary>
    public event Func<Task>? AccountStackRebuildRequested;

    /// <summary>Raised by the Continue button on the signed-in card to push the paywall.</summary>
    public event Action? ContinueToPlansRequested;

    /// <summary>True for the login-first entry — shows an email row + Continue card when the account is already signed in.</summary>
    public bool IsAccountAware { get; init; }

    /// <summary>Email of the currently signed-in account, or null if signed out / no identity.</summary>
    public string? SignedInEmail => account?.SignedInEmail;

    /// <summary>Plans CTA on the signed-in card.</summary>
    public void ContinueToPlans() => ContinueToPlansRequested?.Invoke();

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    public string BusyText => BrowserBusyText;

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public bool IsOffline
    {
        get => _isOffline;
        private set => SetField(ref _isOffline, value);
    }

    /// <summary>
    /// Update the account after the route has been rebuilt (e.g. retry).
    /// </summary>
    public void AttachAccount(BravelyAccountService account)
    {
        this.account = account;
        if (account is not null)
        {
            // Fire-and-forget is acceptable because the probe catches every exception itself.
            _ = ProbeConnectivityAsync();
        }
    }

    /// <summary>
    /// Call when the page first appears. Probes whether the identity service is reachable.
    /// </summary>
    public async Task OnShownAsync() => await ProbeConnectivityAsync();

    public async Task RetryAsync()
    {
        // Rebuild first so the probe below sees the newly attached account.
        if (account is null && AccountStackRebuildRequested is not null)
        {
            await AccountStackRebuildRequested();
        }

        await ProbeConnectivityAsync();
    }

    /// <summary>
    /// Shared static client; a request past 5 seconds throws and is treated as offline.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    public async Task SignInAsync(AuthProvider provider)
    {
        // Guards against a second concurrent sign-in and against starting while the service is
        // unreachable or no account is attached.
        if (IsBusy || IsOffline || account is null) return;

        IsBusy = true;
        ErrorMessage = null;

        // Own CTS so the UI can cancel the browser sign-in mid-flow (user picked the wrong provider, or the
        // browser handoff didn't open/close). Disposed after await in the finally block below.
        var cts = new CancellationTokenSource();
        // Stored so CancelSignIn can reach the running attempt.
        _signInCts = cts;

        try
        {
            var result = await account.SignInAsync(provider, cts.Token);
            // A user cancel leaves ErrorMessage cleared; the finally block still resets IsBusy.
            if (result.WasCancelled) return;

            if (!result.Succeeded)
            {
                ErrorMessage = result.ErrorMessage ?? "Sign-in didn't complete. Please try again.";
                analytics.Track("auth_failed", new Dictionary<string, object?>
                {
                    ["provider"] = provider.ToString().ToLowerInvariant(),
                    ["lane"] = "login_first"
                });
                return;
            }

            analytics.Identify(result.BravelyAccountId);
            // Not tied to the sign-in token: once the account is signed in, a late cancel must not
            // abort loading the plan.
            await entitlements.LogInAsync(result.BravelyAccountId, CancellationToken.None);

            // SignedIn is documented as raised on the UI thread, while the await above may resume
            // elsewhere.
            await UiDispatcher.InvokeAsync(() => SignedIn?.Invoke());
        }
        finally
        {
            // Cleared before disposal so a later CancelSignIn finds nothing to cancel.
            _signInCts = null;
            cts.Dispose();
            IsBusy = false;
        }
    }

    /// <summary>Cancel an in-flight <see cref="SignInAsync"/> browser handoff. No-op if none is running.</summary>
    public void CancelSignIn()
    {
        // Cancel can race with the finally block disposing the source; that race is ignored.
        try { _signInCts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task ProbeConnectivityAsync()
    {
        try
        {
            using var response = await Http.GetAsync(Constants.Identity.At("https://identity.accounts.example/api/whoami"));
            _ = response.StatusCode; // any status means the service is reachable; only network failure matters
            // Even when reachable, the page stays offline until an account is attached, which
            // keeps sign-in disabled.
            IsOffline = account == null;
        }
        catch
        {
            IsOffline = true;
        }
    }
}
