/*
 * Holds one signed-in session in memory: the account, its entitlements, trial, onboarding pass and
 * access verdict, and raises PropertyChanged and EntitlementsChanged when they change. Session
 * operations take the single-permit sessionLock with a timeout on StorageClock and record the
 * sign-out generation they started under. The per-operation setters throw once that generation
 * moves on, so a sign-out that lands mid-operation stops further writes, and the operation's end
 * runs the pending sign-out cleanup before it releases the lock. Restore flights, reruns after a
 * storage stall and rate-limited background revalidation keep the in-memory view in step with
 * durable storage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount.Internal;
using BravelyAccount.Onboarding;
using BravelyAccount.Offer;

namespace BravelyAccount;

public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    /// <summary>
    /// An active entitlement with this lookup key counts as pro in RaiseEntitlementsChanged, just
    /// as "&lt;AppSlug&gt;_pro" does.
    /// </summary>
    public const string BundleEntitlementKey = "bravely_premium";

    /// <summary>
    /// Storage slot names. ReconcileDurableSessionAsync reads SignOutTombstoneKey before BasKey and
    /// compares the stored value under BasKey with cachedBas.
    /// </summary>
    private const string BasKey = "bas.v1";

    private const string RefreshKey = "refresh.v1";

    private const string AccountKey = "account.v1";

    private const string SessionMetaKey = "session_meta.v1";

    internal const string SignOutTombstoneKey = "signed_out.v1";

    internal const string RotationClaimKey = "refresh_rotation.v1";

    private readonly BravelyConfig config;

    private readonly IBravelyStorage rawStorage;

    private readonly IBravelyStorage storage;

    private readonly HttpClient http;

    private readonly bool ownsHttp;

    private readonly AuthClient authClient;

    private readonly OfferSetupStore offerSetup;

    private readonly OAuthClient oauthClient;

    private readonly EntitlementCache entitlementCache;

    private readonly IntroEligibilityHistory introEligibilityHistory;

    /// <summary>
    /// Its key is awaited once by CreateWithStorageTimeoutAsync. DpopJktAsync reads Current without
    /// waiting, and DpopKeyReady exposes WhenSettled.
    /// </summary>
    private readonly DeferredDPoPSigner signer;

    private readonly ActivationStateMachine stateMachine;

    /// <summary>
    /// Read under sessionStateLock; SignOutDurableHalf reports null as an already completed task.
    /// </summary>
    private Task? signOutDurableTask;

    private Task? rotationInFlight;

    private (long, byte[], Task<bool>)? signOutTombstone;

    /// <summary>
    /// The current restore read. HoldWhileRestoreReads checks its Reading flag and Generation, and
    /// RestoreIdle and RerunAfterStallAsync wait on its Outcome.
    /// </summary>
    private RestoreFlight? restoreFlight;

    private int restoreFlightsStarted;

    /// <summary>
    /// Raised once for each eligible rerun in RerunAfterStallAsync. The seventh increment returns
    /// 7, which exceeds StallRerunLimit (6), so that rerun and every later one is skipped.
    /// </summary>
    private int stallReruns;

    /// <summary>
    /// Raised in a finally block, so every stall-clear pass counts, whether it reran, returned
    /// early or failed.
    /// </summary>
    private int stallClearsHandled;

    private const int StallRerunLimit = 6;

    private readonly IBravelyAccountLogger? logger;

    /// <summary>
    /// One permit. TryEnterSessionAsync takes it, and EndSessionOperationAsync releases it in its
    /// finally block.
    /// </summary>
    private readonly SemaphoreSlim sessionLock = new(initialCount: 1, maxCount: 1);

    private long sessionEpoch;

    /// <summary>
    /// Guards currentState, account, activationState, sessionStorageStatus, committedGeneration,
    /// restoreFlight and the cached session fields read in this class.
    /// </summary>
    private readonly object sessionStateLock = new() { };

    private readonly List<string> endedTokenFingerprints = [];

    private const int EndedTokenLimit = 32;

    private bool signedOutInProcess;

    private bool signOutCleanupPending;

    private bool endedSessionWasCold;

    private string? signOutCacheAccountId;

    /// <summary>
    /// Read through Interlocked. Operations capture it at the start, and a different value later
    /// means a sign-out happened in between.
    /// </summary>
    private long signOutGeneration;

    /// <summary>
    /// Set only after the session lock is entered; the Set*ForOperation methods compare it with
    /// signOutGeneration.
    /// </summary>
    private long operationGeneration;

    /// <summary>
    /// Only ever raised, through NoteSessionCommitted.
    /// </summary>
    private long committedGeneration;

    private readonly SemaphoreSlim signOutCleanupGate;

    private readonly string rotationClaimOwner;

    private State currentState;

    private BravelyAccount? account;

    private IReadOnlyList<Entitlement> entitlements;

    private TrialStatus? trial;

    private OnboardingPassState onboardingPass;

    private readonly CancellationTokenSource lifetime;

    private readonly CancellationTokenSource disposing;

    /// <summary>
    /// Any nonzero value means disposal has begun (see IsDisposed).
    /// </summary>
    private int disposeState;

    private bool evidenceResolved;

    private bool evidenceFromCache;

    private DateTimeOffset? evidenceVerifiedAt;

    private DateTimeOffset? lastLiveAnswerAt;

    private long? liveAnswerStamp;

    private long liveAnswerSequence;

    private string? liveEnvelopeSignature;

    private bool lastReadHadPaidMarker;

    private bool lastReadSawTheTrialsMirror;

    private ActivationState activationState;

    private bool lastEntitlementReadResolved;

    private LibVersionPolicy libVersionPolicy;

    private string? cachedBas;

    private string? cachedRefreshToken;

    private BasResponse? pendingSession;

    private Dictionary<string, byte[]>? pendingSessionExpected;

    private bool hasPersistedSession;

    private StorageReadStatus sessionStorageStatus = StorageReadStatus.Unavailable;

    private readonly Lazy<BravelyJourney> journey;

    private readonly BravelyAccessVerdict verdict;

    private Task journeyChain = Task.CompletedTask;

    private readonly object journeyChainLock = new() { };

    private BravelyAccountManager.JourneyWork? runningJourneyWork;

    private readonly LinkedList<BravelyAccountManager.JourneyWork> pendingJourneyWork = new();

    private const int JourneyWorkLimit = 32;

    private readonly object offerClaimLock = new() { };

    private readonly Dictionary<(string, string), Task<OfferClaimResult>> offerClaims = [];

    /// <summary>
    /// A 0/1 flag claimed by CompareExchange, so that at most one background revalidation runs at a
    /// time.
    /// </summary>
    private int revalidationScheduled;

    // Guards only the trigger's rate limit.
    private DateTimeOffset? lastRevalidationAt;

    internal const string OnboardingPassSource = "onboarding_pass";

    internal const string PromotionalSource = "promotional";

    internal const string OverrideSource = "override";

    internal const string BundleSource = "bundle";

    internal const string RememberedPurchaseSource = "remembered_purchase";

    private const int SignOutRetryAttempts = 6;
    private int signOutRetryRunning;

    private readonly Queue<Guid> spentMoneySurfaceOccasions = new();

    private readonly object moneySurfaceBypassLock = new() { };

    private const int SpentMoneySurfaceOccasionLimit = 64;

    private AccountEntitlements lastKnownAccountEntitlements;

    private string? lastKnownAccountId;

    private bool accountServingStale;

    private int accountStaleSuppressed;

    private const int AccountStaleReLogInterval = 60;

    private int diagnosticReportAvailable;

    public BravelyConfig Config => config;

    public OfferSetupStore OfferSetup => offerSetup;

    /// <summary>
    /// Takes a snapshot of cachedBas under the lock and makes the network call outside it. Without
    /// a session it returns Failure before any request is made.
    /// </summary>
    private async Task<OfferSetupStore.FetchResult> FetchOfferSetupAsync(string app, string? platform, string lib,
        CancellationToken ct)
    {
        string bas;
        lock (sessionStateLock)
        {
            if (cachedBas is not { } current)
            {
                return new OfferSetupStore.FetchResult.Failure();
            }

            bas = current;
        }

        var (status, body) = await authClient
            .GetOfferSetupAsync(bas, app, platform, lib, ct)
            .ConfigureAwait(false);
        // A 200 response with a null body does not take this branch and comes back as Status(200).
        if (status == 200 && body is not null)
        {
            return new OfferSetupStore.FetchResult.Body(body);
        }

        // Auth and rate-limit answers collapse into Failure. Any other status, for example 500, is
        // passed on as Status(500).
        if (status is 401 or 403 or 429)
        {
            return new OfferSetupStore.FetchResult.Failure();
        }

        return new OfferSetupStore.FetchResult.Status(status);
    }

    /// <summary>
    /// Gives the length in hours of a running, unextended NoCard24h trial, and null otherwise or
    /// when either timestamp is missing.
    /// </summary>
    private int? RunningNoCardTrialHours()
    {
        var trial = Trial;
        if (trial is not { KindValue: BravelyTrialKind.NoCard24h, ExtendedAt: null } ||
            trial.StartedAt is not { } start || trial.ExpiresAt is not { } expiry)
        {
            return null;
        }

        // Rounds half away from zero, so 23.5 h gives 24, while a start and expiry exactly a day
        // apart also gives 24. A zero or negative span yields null.
        var hours = (int)Math.Round(
            (expiry - start).TotalHours,
            MidpointRounding.AwayFromZero);
        return hours > 0 ? hours : null;
    }

    /// <summary>
    /// SHA-256 over the token's UTF-8 bytes, then base64url-encoded. Equal tokens always give equal
    /// fingerprints, and every output has the same fixed length.
    /// </summary>
    internal static string RotationFingerprint(string token) =>
        PKCE.Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Drives the consent flow without a real browser.</summary>
    internal Func<CancellationToken, OAuthClient.ProviderHint?, Task<AuthorizationCodeResult>>? AuthorizeOverride { get; set; }

    /// <summary>Injected proof clock for access evidence.</summary>
    internal TimeProvider? AccessClock { get; set; }

    /// <summary>Budget for storage I/O.</summary>
    internal TimeSpan StorageTimeout { get; set; } = GateBudget.Limit(GateBudget.DefaultStorage);

    /// <summary>Budget for one wait on the session lock.</summary>
    internal TimeSpan SessionLockTimeout { get; set; } = GateBudget.DefaultSessionLock;

    /// <summary>The clock every storage budget runs on.</summary>
    internal TimeProvider StorageClock { get; } = StorageLane.Clock;

    /// <summary>
    /// When false, EndSessionOperationAsync skips the sign-out cleanup but still releases the
    /// session lock.
    /// </summary>
    internal bool RunsOperationEndCleanup { get; set; } = true;

    internal Task DpopKeyReady => signer.WhenSettled;

    /// <summary>Settles after every queued journey has run.</summary>
    internal Task WhenJourneyIdleAsync()
    {
        // Returns the chain tail as it stands at call time, read under the same lock that guards
        // appends to it.
        lock (journeyChainLock)
        {
            return journeyChain;
        }
    }

    /// <summary>The durable half's own task.</summary>
    internal Task SignOutDurableHalf
    {
        get
        {
            lock (sessionStateLock)
            {
                return signOutDurableTask ?? Task.CompletedTask;
            }
        }
    }

    internal Func<Task>? BeforeTombstoneQueued { get; set; }

    /// <summary>Restore flights started.</summary>
    internal int RestoreFlightsStarted
    {
        get { lock (sessionStateLock) { return restoreFlightsStarted; } }
    }

    /// <summary>Settles when the in-flight read stops touching storage, faulted or not.</summary>
    internal Task RestoreIdle
    {
        get
        {
            lock (sessionStateLock)
            {
                // The empty continuation completes normally even when Outcome faults or is
                // canceled, so awaiting RestoreIdle never rethrows the read's error.
                return restoreFlight?.Outcome is { } o
                    ? o.ContinueWith(static _ => { }, TaskScheduler.Default)
                    : Task.CompletedTask;
            }
        }
    }

    internal int StallClearsHandled => Volatile.Read(ref stallClearsHandled);

    /// <summary>
    /// Builds the manager and then waits for the signer's key. If that wait is canceled, the
    /// manager is disposed before the exception is rethrown, so the caller never receives a
    /// half-ready instance.
    /// </summary>
    internal static async Task<BravelyAccountManager> CreateWithStorageTimeoutAsync(
        BravelyConfig config,
        IBravelyStorage? storage,
        HttpClient? http,
        TimeSpan storageTimeout,
        CancellationToken ct = default,
        IBravelyAccountLogger? logger = null,
        System.TimeProvider? storageClock = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        var manager = new BravelyAccountManager(
            config,
            storage,
            http,
            dpopSigner: null,
            logger,
            storageTimeout,
            storageClock);
        try
        {
            // Only the key proof is awaited.
            await manager.signer.GetAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await manager.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return manager;
    }

    private void LogProcessLocalSigner(DPoPSigner processLocal)
    {
        // Reports "injected_signer" when the signer gives no persistence failure reason.
        BravelyLog.Event(
            logger,
            BravelyLogLevel.Info,
            "dpop_key_in_memory",
            new Dictionary<string, string>
            {
                ["reason"] = processLocal.PersistenceFailureReason ?? "injected_signer"
            });
    }

    /// <summary>
    /// Returns the thumbprint at once when the signer has settled. Otherwise it waits up to the
    /// storage budget on StorageClock and returns null on timeout, so callers can go on without a
    /// thumbprint. Cancellation of ct still throws.
    /// </summary>
    private async Task<string?> DpopJktAsync(CancellationToken ct)
    {
        if (signer.Current is DPoPSigner settled)
        {
            return settled.JktThumbprint;
        }

        using var wait = GateBudget.BeginWait();

        try
        {
            return (await signer.GetAsync(ct)
                .WaitAsync(GateBudget.Limit(StorageTimeout), StorageClock, ct).ConfigureAwait(false))
                .JktThumbprint;
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    internal bool IsDisposed => Volatile.Read(ref disposeState) != 0;

    /// <summary>Budget for leaving <see cref="DisposeAsync"/> while the store holds.</summary>
    internal TimeSpan DisposeWait { get; set; } = GateBudget.Limit(GateBudget.DefaultStorage);

    /// <summary>
    /// Waits for sessionLock, by default for up to SessionLockTimeout. A timeout logs the operation
    /// name and returns false; cancellation of ct throws.
    /// </summary>
    private async Task<bool> TryEnterSessionAsync(
        CancellationToken ct, string operation, TimeSpan? lockWait = null)
    {
        bool entered;
        using (GateBudget.BeginWait())
        {
            entered = await WaitOnStorageClockAsync(
                sessionLock, lockWait ?? GateBudget.Limit(SessionLockTimeout), ct).ConfigureAwait(false);
        }

        if (entered)
        {
            return true;
        }

        BravelyLog.Event(
            logger, BravelyLogLevel.Info, "session.lock_wait_timed_out",
            new Dictionary<string, string>(StringComparer.Ordinal) { ["operation"] = operation });
        return false;
    }

    /// <summary>
    /// A free permit is taken at once with a non-blocking Wait(0). A limit of zero or less returns
    /// false without waiting. Otherwise a timer on StorageClock is linked with ct.
    /// </summary>
    private async Task<bool> WaitOnStorageClockAsync(SemaphoreSlim semaphore, TimeSpan limit, CancellationToken ct)
    {
        // Checked first, so a canceled caller never takes even a free permit.
        ct.ThrowIfCancellationRequested();
        if (semaphore.Wait(0))
        {
            return true;
        }

        if (limit <= TimeSpan.Zero)
        {
            return false;
        }

        using var bounded = new CancellationTokenSource(limit, StorageClock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, bounded.Token);
        try
        {
            await semaphore.WaitAsync(linked.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    private long SignOutGenerationNow => Interlocked.Read(ref signOutGeneration);

    /// <summary>
    /// Also throws once disposal has started. ThrowIfSignedOutOnlySince below checks the generation
    /// alone.
    /// </summary>
    private void ThrowIfSignedOutSince(long generation)
    {
        if (IsDisposed || Interlocked.Read(ref signOutGeneration) != generation)
        {
            throw new SessionEndedBySignOutException();
        }
    }

    private void ThrowIfSignedOutOnlySince(long generation)
    {
        if (Interlocked.Read(ref signOutGeneration) != generation)
        {
            throw new SessionEndedBySignOutException();
        }
    }

    /// <summary>
    /// Keeps the maximum: with 5 already committed, noting 3 leaves 5.
    /// </summary>
    private void NoteSessionCommitted(long generation)
    {
        lock (sessionStateLock)
        {
            if (generation > committedGeneration)
            {
                committedGeneration = generation;
            }
        }
    }

    /// <summary>
    /// True when nothing at or after the given generation has committed. With 4 committed, asking
    /// about 5 gives true.
    /// </summary>
    private bool NoSessionCommittedSince(long generation)
    {
        lock (sessionStateLock)
        {
            return committedGeneration < generation;
        }
    }

    private async Task<bool> TryEnterSessionOperationAsync(
        long generation, CancellationToken ct, string operation, TimeSpan? lockWait = null)
    {
        if (!await TryEnterSessionAsync(ct, operation, lockWait).ConfigureAwait(false))
        {
            return false;
        }

        // Written only by the lock holder, so the Set*ForOperation methods read the generation of
        // the operation that currently owns the lock.
        operationGeneration = generation;
        return true;
    }

    /// <summary>
    /// Must pair with a successful TryEnterSessionOperationAsync. sessionLock has a maximum count
    /// of 1, so an unpaired Release throws SemaphoreFullException.
    /// </summary>
    private async Task EndSessionOperationAsync(long generation)
    {
        try
        {
            // A generation change means a sign-out ran during this operation, so its storage
            // cleanup is finished here before the lock is handed on. Failures are logged and left
            // for a retry.
            if (RunsOperationEndCleanup && Interlocked.Read(ref signOutGeneration) != generation)
            {
                await FinishSignOutCleanupAsync(IsKnownSignedOut, StorageTimeout, CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.sign_out_cleanup_failed",
                "session-storage", e, "retry_pending");
        }
        finally
        {
            sessionLock.Release();
        }
    }

    /// <summary>
    /// The generation check and the write share sessionStateLock, so a stale operation throws
    /// without touching the state. The notification is raised outside the lock and only on a real
    /// change.
    /// </summary>
    private void SetStateForOperation(State value)
    {
        bool changed;
        lock (sessionStateLock)
        {
            ThrowIfSignedOutSince(operationGeneration);
            changed = currentState != value;
            currentState = value;
        }

        if (changed)
        {
            OnPropertyChanged(nameof(CurrentState));
        }
    }

    private void SetActivationForOperation(ActivationState value)
    {
        bool changed;
        lock (sessionStateLock)
        {
            ThrowIfSignedOutSince(operationGeneration);
            changed = activationState != value;
            activationState = value;
        }

        if (changed)
        {
            OnPropertyChanged(nameof(ActivationState));
        }
    }

    private void SetAccountForOperation(BravelyAccount? value)
    {
        bool changed;
        lock (sessionStateLock)
        {
            ThrowIfSignedOutSince(operationGeneration);
            changed = !EqualityComparer<BravelyAccount?>.Default.Equals(account, value);
            account = value;
        }

        if (changed)
        {
            OnPropertyChanged(nameof(Account));
        }
    }

    /// <summary>
    /// Answers from memory alone, without storage I/O: NoSession after a known sign-out, a
    /// signed-in or offline result when an account is held, and otherwise StorageUnavailable,
    /// flagged when storage is unreadable.
    /// </summary>
    private RestoreResult RestoreWhileBusy()
    {
        if (IsKnownSignedOut)
        {
            return RestoreResult.NoSession();
        }

        if (IsSignedInOrOffline && Account is { } current)
        {
            return (CurrentState == State.SignedIn
                    ? RestoreResult.SignedIn(current)
                    : RestoreResult.SignedInOffline(current))
                with { AccessResolved = RestoreAccessResolved };
        }

        return RestoreResult.StorageUnavailable(Account)
            with { StorageUnreadable = SessionStorageStatus == StorageReadStatus.Unreadable };
    }

    /// <summary>
    /// Holds only while the flight is still reading, no session is known in memory, nothing is
    /// disposed and no sign-out happened since the flight began. A hold forces Unavailable,
    /// SessionStorageUnavailable and PendingUserAction under the lock and notifies after releasing
    /// it.
    /// </summary>
    private RestoreResult HoldWhileRestoreReads(RestoreFlight flight)
    {
        bool holding;
        var statusChanged = false;
        var stateChanged = false;
        var activationChanged = false;
        lock (sessionStateLock)
        {
            holding = flight.Reading
                && !flight.Outcome.IsCompleted
                && !IsDisposed
                && cachedBas is null
                && pendingSession is null
                && !signedOutInProcess
                && Interlocked.Read(ref signOutGeneration) == flight.Generation;
            if (holding)
            {
                statusChanged = sessionStorageStatus != StorageReadStatus.Unavailable;
                sessionStorageStatus = StorageReadStatus.Unavailable;
                stateChanged = currentState != State.SessionStorageUnavailable;
                currentState = State.SessionStorageUnavailable;
                activationChanged = activationState != global::BravelyAccount.ActivationState.PendingUserAction;
                activationState = global::BravelyAccount.ActivationState.PendingUserAction;
            }
        }

        if (!holding)
        {
            return RestoreWhileBusy();
        }

        if (statusChanged)
        {
            OnPropertyChanged(nameof(SessionStorageStatus));
        }

        if (stateChanged)
        {
            OnPropertyChanged(nameof(CurrentState));
        }

        if (activationChanged)
        {
            OnPropertyChanged(nameof(ActivationState));
        }

        LastEntitlementReadResolved = false;
        BravelyLog.Event(
            logger,
            BravelyLogLevel.Info,
            "session_storage_unavailable",
            new Dictionary<string, string> { ["reason"] = "restore_still_reading" });
        return RestoreResult.StorageUnavailable(Account);
    }

    void IStallObserver.OnStallCleared()
    {
        if (!IsDisposed)
        {
            // Fire-and-forget is acceptable here because RerunAfterStallAsync catches every
            // exception itself.
            _ = RerunAfterStallAsync();
        }
    }

    private async Task RerunAfterStallAsync()
    {
        try
        {
            // After a sign-out, a cleared stall is used to finish the sign-out instead of
            // restoring.
            if (IsKnownSignedOut)
            {
                await RetryUnfinishedSignOutAsync(CancellationToken.None).ConfigureAwait(false);
                return;
            }

            Task? outcome;
            lock (sessionStateLock)
            {
                outcome = restoreFlight?.Outcome;
            }

            if (outcome is not null)
            {
                // Task.WhenAny over the single outcome waits for it to finish without rethrowing
                // its fault.
                await Task.WhenAny(outcome).ConfigureAwait(false);
            }

            // Short-circuit order matters: stallReruns is only incremented once the hold still
            // stands and storage is not unreadable.
            if (!IsStorageHold
                || SessionStorageStatus == StorageReadStatus.Unreadable
                || Interlocked.Increment(ref stallReruns) > StallRerunLimit)
            {
                return;
            }

            BravelyLog.Event(
                logger,
                BravelyLogLevel.Info,
                "session.restore_rerun_after_stall",
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["rerun"] = Volatile.Read(ref stallReruns).ToString(CultureInfo.InvariantCulture)
                });
            // Joins the running flight or starts one tagged with the current sign-out generation.
            await JoinOrStartRestoreFlight(SignOutGenerationNow, SessionLockTimeout).Outcome.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.restore_rerun_failed",
                "session-storage", e, "hold_kept");
        }
        finally
        {
            Interlocked.Increment(ref stallClearsHandled);
        }
    }

    public StorageReadStatus SessionStorageStatus
    {
        get => sessionStorageStatus;
        private set => this.SetField(ref sessionStorageStatus, value, nameof(SessionStorageStatus));
    }

    public BravelyAccountManager(BravelyConfig config)
        : this(config, storage: null, http: null, dpopSigner: null)
    {
    }

    public BravelyAccountManager(BravelyConfig config, IBravelyStorage? storage, System.Net.Http.HttpClient? http)
        : this(config, storage, http, dpopSigner: null)
    {
    }

    public BravelyAccountManager(
        BravelyConfig config,
        IBravelyStorage? storage,
        System.Net.Http.HttpClient? http,
        DPoPSigner? dpopSigner,
        IBravelyAccountLogger? logger = null)
        : this(config, storage, http, dpopSigner, logger, DefaultStorageTimeout, null)
    {
    }

    /// <summary>
    /// Reports "unknown" during a storage hold instead of the verdict's wire value.
    /// </summary>
    internal string DiagnosticsAccessState =>
        IsStorageHold ? "unknown" : verdict.Current.WireValue;

    /// <summary>
    /// Signal only — reports a second live instance for the same store; it never blocks.
    /// </summary>
    private void NoteLiveManager(StorageLane lane)
    {
        // One list per storage lane, created on first use. Collected or disposed managers are
        // pruned before this one is added, so the count covers only live instances, this one
        // included. Two live managers on one lane log "live" = "2".
        var live = LiveManagers.GetValue(lane, static _ => new() { });
        int count;
        lock (live)
        {
            live.RemoveAll(static entry => !entry.TryGetTarget(out var m) || m.IsDisposed);
            live.Add(new(this));
            count = live.Count;
        }
        if (count > 1)
        {
            BravelyLog.Event(
                logger,
                BravelyLogLevel.Warning,
                "manager.second_live_for_store",
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["live"] = count.ToString(CultureInfo.InvariantCulture)
                });
        }
    }

    /// <summary>
    /// The public entry point; it uses DefaultStorageTimeout and the default storage clock.
    /// </summary>
    public static System.Threading.Tasks.Task<BravelyAccountManager> CreateAsync(
        BravelyConfig config,
        IBravelyStorage? storage = null,
        System.Net.Http.HttpClient? http = null,
        System.Threading.CancellationToken ct = default,
        IBravelyAccountLogger? logger = null) =>
        CreateWithStorageTimeoutAsync(config, storage, http, DefaultStorageTimeout, ct, logger);

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler<LibVersionPolicy>? DeprecationNoticeReceived;

    public event EventHandler<EntitlementsChangedEventArgs>? EntitlementsChanged;

    public ActivationStateMachine StateMachine => stateMachine;

    public event EventHandler<OfflineEntitlementEventArgs>? OfflineEntitlementServed
    {
        add => entitlementCache.OfflineEntitlementServed += value;
        remove => entitlementCache.OfflineEntitlementServed -= value;
    }

    public State CurrentState
    {
        get => currentState;
        private set => this.SetField(ref currentState, value, nameof(CurrentState));
    }

    public BravelyAccount? Account
    {
        get => account;
        private set => this.SetField(ref account, value, nameof(Account));
    }

    public IReadOnlyList<Entitlement> Entitlements
    {
        // Returns an empty list during a storage hold or once the evidence has aged out by
        // AccessClock, even though the stored list is kept.
        get => !IsStorageHold && !EvidenceHasAgedOut(AccessClock.GetUtcNow())
            ? entitlements
            : Array.Empty<Entitlement>();
        private set
        {
            // Listeners hear only about real changes: the same entries in a new list are none, but
            // the first answer after the reset (the empty singleton) is one.
            if ((ReferenceEquals(entitlements, Array.Empty<Entitlement>()) || !entitlements.SequenceEqual(value))
                && this.SetField(ref entitlements, value, nameof(Entitlements)))
            {
                RaiseEntitlementsChanged(value);
            }
        }
    }

    /// <summary>
    /// First tells the offer setup whether access is entitled, but only while it is enabled, the
    /// manager is live and a session is known. It then raises EntitlementsChanged with the list.
    /// </summary>
    private void RaiseEntitlementsChanged(IReadOnlyList<Entitlement> list)
    {
        if (offerSetup.Enabled && !IsDisposed && cachedBas is not null)
        {
            offerSetup.AccessChanged(ObserveAccessState().Kind == AccessStateKind.Entitled);
        }

        var handler = EntitlementsChanged;
        if (handler is null || IsDisposed)
        {
            return;
        }

        // For slug "notes" the key is "notes_pro". Matching is ordinal and case-sensitive.
        var appPro = config.AppSlug + "_pro";
        // Reading AccessState here can also schedule a background revalidation when reconnect is
        // required.
        var hasPro = AccessState.IsUsable && list.Any(e =>
            e.Active
            && (string.Equals(e.LookupKey, BundleEntitlementKey, StringComparison.Ordinal)
                || string.Equals(e.LookupKey, appPro, StringComparison.Ordinal)));
        handler(this, new EntitlementsChangedEventArgs(list, hasPro));
    }

    public TrialStatus? Trial
    {
        get => trial;
        private set => this.SetField(ref trial, value, nameof(Trial));
    }

    public string IntroEligibility =>
        introEligibilityHistory.Value(Account?.BravelyAccountId, Trial);

    /// <summary>
    /// Counts only active entitlements from a paid store, and here the "&lt;slug&gt;_pro" match
    /// ignores case.
    /// </summary>
    private Task ObserveCachedIntroEligibilityAsync(IReadOnlyList<Entitlement> list, CancellationToken ct) =>
        introEligibilityHistory.ObserveAsync(
            Account?.BravelyAccountId,
            list.Any(e =>
                e.Active
                && string.Equals(e.LookupKey, config.AppSlug + "_pro", StringComparison.OrdinalIgnoreCase)
                && IsPaidStore(e.Store)),
            ct);

    public OnboardingPassState OnboardingPass
    {
        get => onboardingPass;
        private set => this.SetField(ref onboardingPass, value, nameof(OnboardingPass));
    }

    /// <summary>
    /// Has a side effect: a ReconnectRequired answer while a session is known schedules a
    /// rate-limited revalidation.
    /// </summary>
    public AccessState AccessState
    {
        get
        {
            var state = ObserveAccessState();
            if (state.Kind == AccessStateKind.ReconnectRequired && cachedBas is not null)
            {
                ScheduleRevalidation();
            }

            return state;
        }
    }

    /// <summary>
    /// During a storage hold it returns Unknown without consulting the verdict. Otherwise the
    /// derived state is passed through verdict.Observe.
    /// </summary>
    private AccessState ObserveAccessState()
    {
        if (IsStorageHold)
        {
            return AccessState.Unknown;
        }

        var inputs = BuildAccessInputs();
        return verdict.Observe(AccessState.Derive(in inputs));
    }

    internal TimeSpan RevalidationFloor { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Two gates apply. With the last run at 12:00:00 and now at 12:00:03, 3 s is below the 5 s
    /// floor, so the call is skipped; otherwise only the caller that wins the flag starts a run.
    /// The flag is cleared in finally, so a failed run does not block later ones.
    /// </summary>
    private void ScheduleRevalidation()
    {
        var now = AccessClock.GetUtcNow();
        if (lastRevalidationAt is { } last && now - last < RevalidationFloor)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref revalidationScheduled, 1, 0) != 0)
        {
            return;
        }

        lastRevalidationAt = now;
        _ = Task.Run(async () =>
        {
            try
            {
                // Runs without a cancellation token; failures are logged and leave the aged
                // evidence in place.
                await GetEntitlementsAsync(true, default(CancellationToken), false).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                BravelyLog.Handled(logger, BravelyLogLevel.Info, "entitlement.background_revalidation_failed",
                    "/api/entitlements", e, "aged_evidence_holds");
            }
            finally
            {
                Interlocked.Exchange(ref revalidationScheduled, 0);
            }
        });
    }

    public bool HasResolvedAccessVerdict => verdict.HasVerdict;

    public Task<AccessState> GetAccessStateAsync(
        BravelyEntitlementReadKind kind = BravelyEntitlementReadKind.OfferOpen,
        CancellationToken ct = default) =>
        ReadAccessStateAsync(kind, null, ct);

    /// <summary>
    /// Forces a refreshed read. Failures other than cancellation are logged and swallowed, and the
    /// answer then comes from whatever state stands. Cancellation propagates to the caller.
    /// </summary>
    private async Task<AccessState> ReadAccessStateAsync(
        BravelyEntitlementReadKind kind,
        MoneySurfaceOccasion? occasion,
        CancellationToken ct)
    {
        try
        {
            await ReadEntitlementsAsync(forceRefresh: true, ct, kind, occasion)
                .ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "entitlement.access_state_read_failed",
                "/api/entitlements", e, kind.ToString());
        }

        return AccessState;
    }

    /// <summary>Begins an occasion for opening a money surface.</summary>
    public MoneySurfaceOccasion BeginMoneySurfaceOpen() =>
        new(Guid.NewGuid(), resume: false);

    /// <summary>Begins an occasion for resuming a money surface.</summary>
    public MoneySurfaceOccasion BeginMoneySurfaceResume() =>
        new(Guid.NewGuid(), resume: true);

    /// <summary>Reads the access state for a money-surface occasion.</summary>
    public Task<AccessState> GetAccessStateAsync(
        MoneySurfaceOccasion occasion,
        CancellationToken ct = default) =>
        ReadAccessStateAsync(BravelyEntitlementReadKind.OfferOpen, occasion, ct);

    /// <summary>
    /// Returns false when no session is in memory or one is pending. Otherwise it compares durable
    /// storage with cachedBas and runs a full restore when they differ.
    /// </summary>
    private async Task<bool> ReconcileDurableSessionAsync(CancellationToken ct)
    {
        var known = cachedBas;
        if (known is null || pendingSession is not null)
        {
            return false;
        }

        var tombstone = await storage.ReadSecretAsync(SignOutTombstoneKey, ct).ConfigureAwait(false);
        // If the tombstone read is unavailable, BasKey is not read and the whole check is treated
        // as unavailable.
        var bas = tombstone.Status == StorageReadStatus.Unavailable
            ? tombstone
            : await storage.ReadSecretAsync(BasKey, ct).ConfigureAwait(false);
        if (bas.Status == StorageReadStatus.Unavailable)
        {
            SessionStorageStatus = StorageReadStatus.Unavailable;
            return false;
        }

        // With no tombstone and a stored token that decodes to the in-memory one, nothing changed.
        if (tombstone.Value is null && string.Equals(DecodeToken(bas.Value), known, StringComparison.Ordinal))
        {
            return false;
        }

        BravelyLog.Event(
            logger,
            BravelyLogLevel.Info,
            "session.durable_state_changed",
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["reason"] = tombstone.Value is not null ? "tombstone" : bas.Value is null ? "absent" : "replaced"
            });
        await RestoreWithResultAsync(ct).ConfigureAwait(false);
        return true;
    }
}
