using System.ComponentModel;
using BravelyAccount.Internal;

namespace BravelyAccount;

/// <summary>
/// Manages a single user session against the Bravely account service.
/// </summary>
public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    /// <summary>
    /// Removes every queued journey unit except the one currently running and runs each removed
    /// unit's <see cref="JourneyWork.Abandon"/> outside the lock.
    /// </summary>
    private void CloseJourneyChain()
    {
        // Abandon callbacks are collected under the lock and invoked after it is released, so a
        // callback that queues or closes journey work cannot run while journeyChainLock is held.
        var abandoned = new List<JourneyWork>();
        lock (journeyChainLock)
        {
            for (var node = pendingJourneyWork.First; node is not null;)
            {
                // Next is read before Remove because removing the node detaches it from the list,
                // and its Next would no longer lead on.
                var next = node.Next;
                // The running unit stays in the list, so it is never abandoned by this call; only
                // units still waiting are dropped.
                if (!ReferenceEquals(node.Value, runningJourneyWork))
                {
                    abandoned.Add(node.Value);
                    pendingJourneyWork.Remove(node);
                }
                node = next;
            }
        }
        foreach (var unit in abandoned) unit.Abandon?.Invoke();
    }

    internal static readonly TimeSpan ProactiveRefreshWindow = TimeSpan.FromDays(3);

    // The restore flight the calling async context opened.
    private static readonly AsyncLocal<RestoreFlight?> RunningRestoreFlight = new();
    private sealed class RestoreFlight
    {
        internal RestoreFlight(long generation, GateBudget waited)
        {
            Generation = generation;
            Waited = waited;
        }

        internal long Generation { get; }
        internal GateBudget Waited { get; }
        internal bool Reading;
        internal Task<RestoreResult>? Outcome { get; set; }
    }

    // A sign-out on this device ended this operation before it completed.
    private sealed class SessionEndedBySignOutException : Exception
    {
        internal SessionEndedBySignOutException()
            : base("A sign-out on this device ended this operation before it completed.")
        {
        }
    }

    private sealed record JourneyWork(Func<Task> Run, bool Droppable, Action? Abandon);

    private sealed record SignInCode(string Code, string CodeVerifier, string? RedirectUri);

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<StorageLane, System.Collections.Generic.List<System.WeakReference<BravelyAccountManager>>> LiveManagers = new System.Runtime.CompilerServices.ConditionalWeakTable<StorageLane, System.Collections.Generic.List<System.WeakReference<BravelyAccountManager>>>();
    private static readonly long ProcessStartTicks = ReadProcessStartTicks();

    internal static readonly TimeSpan RotationClaimLifetime = TimeSpan.FromHours(24);

    /// <summary>The default storage timeout.</summary>
    internal static readonly TimeSpan DefaultStorageTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The default session lock timeout.</summary>
    internal static readonly TimeSpan DefaultSessionLockTimeout = TimeSpan.FromSeconds(30);

    internal static readonly IReadOnlySet<string> PaidStores = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "app_store", "mac_app_store", "play_store", "paddle", "stripe", "amazon", "rc_billing", "external" };

    private static readonly string[] SetAsideOnSignIn =
    [
        BasKey, "refresh.v1", "session_meta.v1",
        "account.v1", "refresh_rotation.v1", SignOutTombstoneKey,
        "dpop.key.v1", "entitlement_cache.v1", "entitlement_cache.hmac.v1",
        "install_id.v1"
    ];

    internal static readonly TimeSpan TrialMirrorExpiryTolerance = TimeSpan.FromSeconds(60);

    internal static byte[]? OptionalTokenBytes(string? token)
        => token is null ? null : System.Text.Encoding.UTF8.GetBytes(token);

    private sealed record SessionRecords(
        bool Unavailable,
        byte[]? Bas,
        string? Refresh,
        SessionMeta? Meta,
        BravelyAccount? Account,
        bool AccountUnavailable,
        bool Unreadable = false,
        bool AccountUnreadable = false);

    /// <summary>
    /// Every field is cleared and Unavailable is set, so set-aside records never expose partial
    /// session data.
    /// </summary>
    private static SessionRecords SetAsideSessionRecords(bool unreadable) =>
        new(true, null, null, null, null, false, unreadable, false);

    /// <summary>
    /// A read counts as settled when the backend answered, or when it is Unavailable but flagged
    /// unreadable. Only a plain Unavailable stays undecided.
    /// </summary>
    internal static bool IsReadableOrDefinitelyAbsent(StorageReadResult read) =>
        read.Status != StorageReadStatus.Unavailable || read.Unreadable;

    /// <summary>
    /// Absent always confirms the session authority. A Found record confirms it on a cold read, or
    /// otherwise only when it holds an ended token.
    /// </summary>
    private bool IsConfirmedSessionAuthority(StorageReadResult read, bool cold) =>
        read.Status == StorageReadStatus.Absent ||
        (read.Status == StorageReadStatus.Found &&
         (cold || IsEndedToken(DecodeToken(read.Value))));

    private bool IsProEntitlement(Entitlement e) =>
        e.LookupKey == config.AppSlug + "_pro";

    /// <summary>
    /// All four conditions must hold. A trial is live only if it is active, has a non-default kind
    /// and an expiry, and that expiry is strictly after the given time. An expiry equal to the
    /// given time is not live.
    /// </summary>
    internal static bool IsLiveTrialAt(TrialStatus? trial, DateTimeOffset at) =>
        trial is { Active: true } &&
        trial.KindValue != default &&
        trial.ExpiresAt is { } expiresAt &&
        expiresAt > at;

    internal string InstallTokenPlatform { get; set; } = "macos";

    /// <summary>
    /// Exchanges a pasted install token for a session through the same sign-in path the browser
    /// flow uses. A token that does not normalize is rejected without contacting the service.
    /// </summary>
    public async Task<BravelyAccount> SignInWithInstallTokenAsync(string installToken,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(installToken);
        // Normalization runs before any network call. A null result throws the rejection exception
        // without contacting the service.
        var token = InstallTokenRules.Normalize(installToken)
                    ?? throw new BravelyInstallTokenRejectedException();

        return await CompleteSignInAsync(async innerCt =>
        {
            // A fresh verifier is generated for each redemption. Only its challenge is sent with
            // the install token, and the verifier goes on with the returned code for the exchange.
            var verifier = PKCE.GenerateCodeVerifier(64);
            var code = await authClient.RedeemInstallTokenAsync(
                token, PKCE.ComputeCodeChallenge(verifier), InstallTokenPlatform, innerCt)
                .ConfigureAwait(false);
            return new SignInCode(code, verifier, null);
        }, null, ct,
            e => e is BravelyInstallTokenRejectedException)
            .ConfigureAwait(false);
    }

    // -- Install-token administration -------------------------------------------------------

    /// <summary>Mints an install code for the signed-in account.</summary>
    public async Task<BravelyCreatedInstallToken> CreateInstallTokenAsync(
        int? expiresInMinutes = null, int? maxUses = null, string? label = null,
        CancellationToken ct = default)
    {
        // The bearer and the session epoch are taken together. After the await, EnsureSameSession
        // checks that the session did not change while the request was in flight.
        var (bearer, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");

        var result = await authClient.CreateInstallTokenAsync(bearer, expiresInMinutes, maxUses, label, ct)
            .ConfigureAwait(false);
        // The service call has already completed at this point, but a result obtained under an
        // earlier session is not returned.
        EnsureSameSession(epoch);
        return result;
    }

    /// <summary>Lists every install token the account has issued.</summary>
    public async Task<IReadOnlyList<BravelyInstallTokenSummary>> ListInstallTokensAsync(
        CancellationToken ct = default)
    {
        var (bearer, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");

        var result = await authClient.ListInstallTokensAsync(bearer, ct).ConfigureAwait(false);
        EnsureSameSession(epoch);
        return result;
    }

    /// <summary>
    /// Revokes one install token — its id as <see cref="ListInstallTokensAsync"/> reports it.
    /// </summary>
    public async Task RevokeInstallTokenAsync(string id, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var (bearer, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");

        await authClient.RevokeInstallTokensAsync(bearer, id, ct).ConfigureAwait(false);
        EnsureSameSession(epoch);
    }

    /// <summary>Revokes every install token the account has issued. Returns how many were revoked.</summary>
    public async Task<int> RevokeAllInstallTokensAsync(CancellationToken ct = default)
    {
        var (bearer, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");

        // A null id asks the service to revoke every token. The single-token overload refuses
        // blank ids so it never turns into revoke-all.
        var revoked = await authClient.RevokeInstallTokensAsync(bearer, null, ct).ConfigureAwait(false);
        EnsureSameSession(epoch);
        return revoked;
    }

    // -- Diagnostics session read -----------------------------------------------------------

    /// <summary>
    /// Reads the saved session for diagnostics. States other than signed in read as signed out.
    /// When signed in, a sign-out tombstone reads as signed out; otherwise the in-memory access
    /// token is used, then the stored bas.v1 record. An ended or empty token reads as signed out,
    /// an absent record is definitive, and any unreadable backend is unavailable.
    /// </summary>
    public async Task<DiagnosticsSessionRead> ReadDiagnosticsSessionAsync(CancellationToken ct = default)
    {
        if (IsDisposed) return DiagnosticsSessionRead.Unavailable;
        State state;
        bool hasAccount;
        string? inMemory;
        // The mirror is captured with the state it belongs to.
        lock (sessionStateLock)
        {
            state = currentState;
            hasAccount = account is not null;
            inMemory = cachedBas;
        }
        // A hold (storage unavailable, or offline with no account) is checked before the signed-in
        // test, so these states report Unavailable rather than SignedOut.
        if (IsDiagnosticsHold(state, hasAccount)) return DiagnosticsSessionRead.Unavailable;
        if (state is not (State.SignedIn or State.SignedInOffline))
            return DiagnosticsSessionRead.SignedOut;

        var tombstone = await storage.ReadSecretAsync(SignOutTombstoneKey, ct)
            .ConfigureAwait(false);
        // A tombstone outranks both the in-memory token and the stored record. Any status other
        // than Found or Absent means the sign-out state cannot be known, so the read is
        // Unavailable.
        if (tombstone.Status == StorageReadStatus.Found)
            return DiagnosticsSessionRead.SignedOut;
        if (tombstone.Status != StorageReadStatus.Absent)
            return DiagnosticsSessionRead.Unavailable;
        // The in-memory token was captured under sessionStateLock together with the state, so it
        // is used before the storage copy. A blank value falls through to storage.
        if (!string.IsNullOrWhiteSpace(inMemory))
            return IsEndedToken(inMemory)
                ? DiagnosticsSessionRead.SignedOut
                : new DiagnosticsSessionRead(DiagnosticsSessionStatus.Present, inMemory);

        var read = await storage.ReadSecretAsync(BasKey, ct).ConfigureAwait(false);
        // Absent is definitive and reads as signed out. A Found status with no bytes is treated
        // like any other unreadable result.
        if (read.Status == StorageReadStatus.Absent) return DiagnosticsSessionRead.SignedOut;
        if (read.Status != StorageReadStatus.Found || read.Value is null)
            return DiagnosticsSessionRead.Unavailable;
        string token;
        // Strict UTF-8 decoding (throwOnInvalidBytes: true) makes corrupt bytes throw instead of
        // becoming replacement characters, so a damaged record reads as unavailable rather than as
        // a token.
        try { token = new System.Text.UTF8Encoding(false, true).GetString(read.Value).Trim(); }
        catch (System.Text.DecoderFallbackException) { return DiagnosticsSessionRead.Unavailable; }
        // Trimming means a record holding only whitespace reads as signed out, the same as an
        // ended token.
        if (token.Length == 0 || IsEndedToken(token)) return DiagnosticsSessionRead.SignedOut;
        return new DiagnosticsSessionRead(DiagnosticsSessionStatus.Present, token);
    }

    /// <summary>
    /// Returns the saved access token for a diagnostic request, or null when the session is
    /// signed out. An unavailable session throws so the diagnostic stops.
    /// </summary>
    public async Task<string?> SessionTokenForDiagnosticsAsync(CancellationToken ct = default)
    {
        var read = await ReadDiagnosticsSessionAsync(ct).ConfigureAwait(false);
        return read.Status switch
        {
            DiagnosticsSessionStatus.Present => read.Token,
            DiagnosticsSessionStatus.SignedOut => null,
            _ => throw new DiagnosticsSessionUnavailableException()
        };
    }

    // -- Diagnostic-report availability -------------------------------------------------------
    /// <summary>Event raised when the diagnostic-report affordance state changes.</summary>
    public event EventHandler? CanSendDiagnosticReportChanged;

    /// <summary>
    /// True while signed in, signed in offline, or while session storage is unavailable.
    /// </summary>
    public bool CanSendDiagnosticReport => CanSendDiagnosticReportIn(CurrentState);

    internal static bool CanSendDiagnosticReportIn(State state) =>
        state is State.SignedIn or State.SignedInOffline or State.SessionStorageUnavailable;

    internal static bool IsDiagnosticsHold(State state, bool hasAccount) =>
        state == State.SessionStorageUnavailable ||
        (state == State.SignedInOffline && !hasAccount);

    private void PublishDiagnosticReportAvailability()
    {
        var now = CanSendDiagnosticReport ? 1 : 0;
        // Exchange returns the previous flag, so the event fires only when availability actually
        // flips. Repeated calls with an unchanged state raise nothing.
        if (Interlocked.Exchange(ref diagnosticReportAvailable, now) == now) return;
        // Each handler is invoked on its own so one throwing subscriber cannot stop the others.
        // Exceptions are swallowed here except OutOfMemoryException.
        foreach (var handler in
                 (CanSendDiagnosticReportChanged?.GetInvocationList() ?? []).Cast<EventHandler>())
        {
            try { handler(this, EventArgs.Empty); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
    }
}
