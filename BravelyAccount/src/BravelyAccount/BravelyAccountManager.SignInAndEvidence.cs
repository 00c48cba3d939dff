using System.ComponentModel;
using System.Text;
using System.Text.Json;
using BravelyAccount.Internal;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace BravelyAccount;

/// <summary>
/// The constructor the public ones chain to, sign-in and restore entry points, session
/// persistence and rotation, and the evidence bookkeeping the access state is derived from.
/// </summary>
public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    private const string InstallIdKey = "install_id.v1";

    /// <summary>A marker entry the server may list for an entitlement it took back.</summary>
    private const string RevokedEntitlementKey = "revoked";

    private long lastAppliedAnswer;

    private BravelyAccountManager(
        BravelyConfig config,
        IBravelyStorage? storage,
        HttpClient? http,
        DPoPSigner? dpopSigner,
        IBravelyAccountLogger? logger,
        TimeSpan storageTimeout,
        TimeProvider? storageClock)
    {
        ArgumentNullException.ThrowIfNull(config);
        this.config = config;
        this.logger = logger ?? NullBravelyAccountLogger.Instance;
        StorageClock = storageClock ?? StorageLane.Clock;
        StorageTimeout = storageTimeout;
        AccessClock = TimeProvider.System;
        ActivationClock = TimeProvider.System;
        rawStorage = storage ?? BravelyStorageFactory.CreateDefault(config.AppSlug);
        var bounded = new BoundedStorage(rawStorage, storageTimeout, StorageClock);
        this.storage = bounded;
        ownsHttp = http is null;
        this.http = http ?? new HttpClient(new IdentityThrottleHandler(this.logger) { InnerHandler = new SocketsHttpHandler() });
        signer = dpopSigner is not null
            ? new DeferredDPoPSigner(dpopSigner)
            : new DeferredDPoPSigner(
                () => DPoPSigner.LoadOrCreateAsync(bounded, rawStorage, CancellationToken.None),
                rawStorage,
                settled => { if (!settled.IsPersistent) LogProcessLocalSigner(settled); });
        if (dpopSigner is { IsPersistent: false })
            LogProcessLocalSigner(dpopSigner);
        authClient = new AuthClient(this.http, config, OnDeprecationPolicy,
            async ct => await signer.GetAsync(ct).ConfigureAwait(false), this.logger);
        oauthClient = new OAuthClient(config, logger: this.logger);
        entitlementCache = new EntitlementCache(bounded, config.AppSlug);
        introEligibilityHistory = new IntroEligibilityHistory(bounded);
        stateMachine = new ActivationStateMachine();
        offerSetup = new OfferSetupStore(FetchOfferSetupAsync, config.AppSlug, config.Platform, config.LibVersion);
        journey = new Lazy<BravelyJourney>(() => new BravelyJourney(SendJourneyEvent) { OfferSetup = offerSetup });
        verdict = new BravelyAccessVerdict();
        lifetime = new CancellationTokenSource();
        disposing = new CancellationTokenSource();
        signOutCleanupGate = new SemaphoreSlim(1, 1);
        rotationClaimOwner = Guid.NewGuid().ToString("N");
        entitlements = Array.Empty<Entitlement>();
        currentState = State.SignedOut;
        activationState = global::BravelyAccount.ActivationState.Idle;
        bounded.Lane.Observe(this);
        NoteLiveManager(bounded.Lane);
    }

    public ActivationState ActivationState
    {
        get { lock (sessionStateLock) return activationState; }
        private set
        {
            bool changed;
            lock (sessionStateLock)
            {
                changed = activationState != value;
                activationState = value;
            }
            if (changed) OnPropertyChanged(nameof(ActivationState));
        }
    }

    public LibVersionPolicy? LibVersionPolicy
    {
        get => libVersionPolicy;
        private set => this.SetField(ref libVersionPolicy, value!, nameof(LibVersionPolicy));
    }

    /// <summary>Whether the last entitlement read produced an answer the access state rests on.</summary>
    public bool LastEntitlementReadResolved
    {
        get => lastEntitlementReadResolved;
        private set => this.SetField(ref lastEntitlementReadResolved, value, nameof(LastEntitlementReadResolved));
    }

    public bool IsSignedInOrOffline => CurrentState is State.SignedIn or State.SignedInOffline;

    /// <summary>The install id sent with trials, passes and claims; the host may assign its own.</summary>
    public string? InstallId { get; set; }

    public BravelyJourney Journey => journey.Value;

    /// <summary>
    /// Signs in through the browser (or AuthorizeOverride) and returns the account. A cancelled or
    /// refused authorization returns the manager to where it stood.
    /// </summary>
    public Task<BravelyAccount> SignInAsync(CancellationToken ct = default, OAuthClient.ProviderHint? provider = null) =>
        CompleteSignInAsync(async innerCt =>
        {
            var authorize = AuthorizeOverride ?? oauthClient.AuthorizeAsync;
            var result = await authorize(innerCt, provider).ConfigureAwait(false);
            return new SignInCode(result.Code, result.CodeVerifier, result.RedirectUri.ToString());
        }, JourneyProviderValue(provider), ct,
            e => e is OperationCanceledException or BravelyApiException { StatusCode: 400 or 408 });

    public Task<RestoreResult> RestoreWithResultAsync(CancellationToken ct = default) => RestoreAsync(ct);

    /// <summary>
    /// The stored install id (install_id.v1), created once when absent. An assigned InstallId wins;
    /// when storage cannot be read the id lives for this process only.
    /// </summary>
    public async Task<string> EnsureInstallIdAsync(CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(InstallId)) return InstallId;
        var read = await storage.ReadSecretAsync(InstallIdKey, ct).ConfigureAwait(false);
        if (DecodeToken(read.Value) is { } stored) return InstallId = stored;
        var fresh = Guid.NewGuid().ToString("N");
        if (read.Status == StorageReadStatus.Missing)
        {
            try
            {
                await storage.TryCompareAndUpdateAsync(
                    new Dictionary<string, byte[]?> { [InstallIdKey] = null },
                    [new(InstallIdKey, Encoding.UTF8.GetBytes(fresh))], ct).ConfigureAwait(false);
                // Another instance may have created it first; its id is the one kept.
                if (DecodeToken((await storage.ReadSecretAsync(InstallIdKey, ct).ConfigureAwait(false)).Value) is { } won)
                    return InstallId = won;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                BravelyLog.Handled(logger, BravelyLogLevel.Info, "install_id.store_refused", "session-storage", ex, "process_local");
            }
        }
        return InstallId = fresh;
    }

    private async Task<BravelyAccount> CompleteSignInAsync(
        Func<CancellationToken, Task<SignInCode>> obtainCode,
        string? journeyProvider,
        CancellationToken ct,
        Func<Exception, bool> returnsToPriorState)
    {
        await SetAsideUnreadableForSignInAsync(ct).ConfigureAwait(false);
        return await SignInCoreAsync(obtainCode, journeyProvider, returnsToPriorState, ct).ConfigureAwait(false);
    }

    private RestoreFlight JoinOrStartRestoreFlight(long generation, TimeSpan lockWait)
    {
        lock (sessionStateLock)
        {
            if (restoreFlight is { Outcome.IsCompleted: false } running && running.Generation == generation)
                return running;
            var flight = new RestoreFlight(generation, new GateBudget());
            restoreFlightsStarted++;
            restoreFlight = flight;
            // The flight runs on its own flow: no caller's budget or flight marker comes along.
            using (ExecutionContext.SuppressFlow())
                flight.Outcome = Task.Run(() => RunRestoreFlightAsync(flight, lockWait));
            return flight;
        }
    }

    private Task<RestoreResult> ResolveSignedInAfterRefreshAsync(CancellationToken ct) => ResolveOnlineRestoreAsync(ct);

    private Task<RestoreResult> ResolveOfflineAsync(SessionRecords records, bool firstSession, CancellationToken ct) =>
        FinishRestoringSessionAsync(this, records, firstSession, ct);

    /// <summary>
    /// Redeems the refresh token once across processes (rotation claim), persists the rotated
    /// session against the durable revision it replaces, and applies the entitlements it carries.
    /// A rejected token is checked against storage first: a sibling may have rotated it already.
    /// </summary>
    private async Task<SessionRefreshOutcome> TryRefreshSessionCoreAsync(CancellationToken ct)
    {
        var token = cachedRefreshToken;
        if (token is null) return SessionRefreshOutcome.Invalidated;
        var (claim, claimBytes) = await TryClaimRotationAsync(token, ct).ConfigureAwait(false);
        if (claim == ClaimResult.Unavailable) return SessionRefreshOutcome.StorageUnavailable;
        if (claim == ClaimResult.HeldElsewhere) return SessionRefreshOutcome.TransportFailure;
        var rotation = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (sessionStateLock) rotationInFlight = rotation.Task;
        try
        {
            var before = await ReadDurableRevisionAsync(ct).ConfigureAwait(false);
            if (before is null) return SessionRefreshOutcome.StorageUnavailable;
            BasResponse rotated;
            try
            {
                rotated = await authClient.RefreshAsync(token, ct).ConfigureAwait(false);
            }
            catch (BravelyApiException ex) when (ex.StatusCode is 400 or 401 or 403)
            {
                BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.refresh_rejected", "/api/app-sessions/refresh", ex, "check_sibling_rotation");
                return await TryAdoptConcurrentlyRotatedSessionAsync(token, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is BravelyApiException || IsTransientNetworkFailure(ex, ct))
            {
                BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.refresh_failed", "/api/app-sessions/refresh", ex, "transport");
                return SessionRefreshOutcome.TransportFailure;
            }
            if (rotated.Token is null) return SessionRefreshOutcome.TransportFailure;
            var (outcome, epoch) = await PublishAndPersistSessionAsync(rotated, before!, ct).ConfigureAwait(false);
            if (outcome == PersistenceOutcome.Superseded)
                return await AdoptDurableSessionAsync(ct).ConfigureAwait(false);
            await ApplyEntitlementsFromBasAsync(epoch, rotated, ct, treatEmptyAsAuthoritative: false).ConfigureAwait(false);
            return SessionRefreshOutcome.Refreshed;
        }
        finally
        {
            if (claimBytes is not null) await ReleaseRotationClaimAsync(claimBytes).ConfigureAwait(false);
            rotation.TrySetResult();
        }
    }

    /// <summary>
    /// Writes the pending session (bas.v1, refresh.v1, session_meta.v1, account.v1, and removes
    /// signed_out.v1) in one compare-and-swap. A rotation compares against the revision it
    /// replaced: a different session there means Superseded. A fresh sign-in compares against
    /// what it just read and tries again when a sibling wrote in between. A store that fails
    /// leaves the session pending.
    /// </summary>
    private async Task<PersistenceOutcome> RetrySessionPersistenceCoreAsync(CancellationToken ct)
    {
        BasResponse? pending;
        Dictionary<string, byte[]?>? rotatedFrom;
        lock (sessionStateLock)
        {
            pending = pendingSession;
            rotatedFrom = pendingSessionExpected;
        }
        if (pending is null)
            return hasPersistedSession ? PersistenceOutcome.Durable : PersistenceOutcome.Pending;

        var records = SessionRecordsFor(pending);
        try
        {
            foreach (var (key, bytes) in records) ValidateSessionRecord(key, bytes);
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var expected = new Dictionary<string, byte[]?>(StringComparer.Ordinal);
                foreach (var key in records.Keys)
                {
                    if (rotatedFrom is not null && rotatedFrom.TryGetValue(key, out var prior))
                    {
                        expected[key] = prior;
                        continue;
                    }
                    var read = await storage.ReadSecretAsync(key, ct).ConfigureAwait(false);
                    if (read.Status == StorageReadStatus.Unavailable) return NotePersistencePending();
                    expected[key] = read.Value;
                }
                if (await storage.TryCompareAndUpdateAsync(expected, records, ct).ConfigureAwait(false))
                {
                    lock (sessionStateLock)
                    {
                        if (ReferenceEquals(pendingSession, pending))
                        {
                            pendingSession = null;
                            pendingSessionExpected = null;
                        }
                        hasPersistedSession = true;
                    }
                    NoteSessionCommitted(operationGeneration);
                    SessionStorageStatus = StorageReadStatus.Found;
                    return PersistenceOutcome.Durable;
                }
                if (rotatedFrom is not null)
                {
                    // The revision this rotation replaced is gone: another session was written.
                    lock (sessionStateLock) hasPersistedSession = true;
                    return PersistenceOutcome.Superseded;
                }
            }
        }
        catch (Exception ex) when (ex is not SessionEndedBySignOutException && !ct.IsCancellationRequested)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.persist_refused", "session-storage", ex, "pending");
        }
        return NotePersistencePending();
    }

    private PersistenceOutcome NotePersistencePending()
    {
        SessionStorageStatus = StorageReadStatus.Unavailable;
        return PersistenceOutcome.Pending;
    }

    private Dictionary<string, byte[]?> SessionRecordsFor(BasResponse bas) => new(StringComparer.Ordinal)
    {
        [BasKey] = OptionalTokenBytes(bas.Token),
        [RefreshKey] = OptionalTokenBytes(bas.RefreshToken),
        [SessionMetaKey] = JsonSerializer.SerializeToUtf8Bytes(new SessionMeta
        {
            ExpiresAt = bas.ExpiresAt ?? (bas.ExpiresIn is { } seconds ? AccessClock.GetUtcNow().AddSeconds(seconds) : null),
            AbsoluteExpiresAt = bas.AbsoluteExpiresAt,
            SessionId = bas.SessionId,
        }, AccountJsonContext.Default.SessionMeta),
        [AccountKey] = Account is { } current
            ? JsonSerializer.SerializeToUtf8Bytes(current, AccountJsonContext.Default.BravelyAccount)
            : null,
        [SignOutTombstoneKey] = null,
    };

    /// <summary>
    /// Ends everything scoped to the current account in memory: a new session epoch, no account,
    /// entitlements, trial, pass or evidence; with clearSessionCaches the tokens too.
    /// removePersistedSession marks the stored session as no longer this process's.
    /// </summary>
    private void ClearAccountScopedState(bool removePersistedSession = false, bool clearSessionCaches = true)
    {
        bool accountChanged;
        lock (sessionStateLock)
        {
            sessionEpoch++;
            accountChanged = account is not null;
            account = null;
            if (clearSessionCaches)
            {
                cachedBas = null;
                cachedRefreshToken = null;
                pendingSession = null;
                pendingSessionExpected = null;
            }
            if (removePersistedSession) hasPersistedSession = false;
        }
        if (accountChanged) OnPropertyChanged(nameof(Account));
        ForgetEvidence();
        lastReadHadPaidMarker = false;
        lastReadSawTheTrialsMirror = false;
        Entitlements = Array.Empty<Entitlement>();
        Trial = null;
        OnboardingPass = null!;
        LastEntitlementReadResolved = false;
        ClearAccountStaleCache();
        ClearSpentMoneySurfaceOccasions();
    }

    private void OnPropertyChanged(string propertyName)
    {
        if (IsDisposed) return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (propertyName == nameof(CurrentState)) PublishDiagnosticReportAvailability();
    }

    private long CurrentEpoch
    {
        get { lock (sessionStateLock) return sessionEpoch; }
    }

    /// <summary>Session storage could not be read and the manager holds on it.</summary>
    private bool IsStorageHold => CurrentState == State.SessionStorageUnavailable;

    /// <summary>A hold with no session in memory: only storage can say who is signed in.</summary>
    private bool IsColdStorageHold => IsStorageHold && cachedBas is null;

    /// <summary>A hold a new read may still lift (the records are not known to be unreadable).</summary>
    private bool IsUnconfirmedStorageHold => IsStorageHold && SessionStorageStatus != StorageReadStatus.Unreadable;

    /// <summary>The evidence access rests on was verified longer ago than the cache's freshness window.</summary>
    private bool EvidenceHasAgedOut(DateTimeOffset now) =>
        evidenceVerifiedAt is { } verifiedAt && EntitlementCache.IsStale(verifiedAt, now);

    private AccessStateInputs BuildAccessInputs()
    {
        var now = AccessClock.GetUtcNow();
        return new AccessStateInputs
        {
            Now = now,
            AppSlug = config.AppSlug,
            Entitlements = entitlements,
            Trial = trial,
            OnboardingPass = onboardingPass,
            HasPaidEntitlementMarker = lastReadHadPaidMarker,
            SawTrialsMirror = lastReadSawTheTrialsMirror,
            Resolved = evidenceResolved,
            EvidenceAgedOut = EvidenceHasAgedOut(now),
        };
    }

    /// <summary>
    /// Applies a validated server answer for the session epoch it was read in; false (nothing
    /// applied) when the session changed since, or when previousGeneration no longer names the
    /// last applied answer.
    /// </summary>
    private bool ApplyValidatedEvidence(
        long epoch,
        IReadOnlyList<Entitlement> list,
        TrialStatus? trial,
        OnboardingPassState? onboardingPass,
        bool paidMarker,
        bool trialsMirror,
        DateTimeOffset evaluatedAt,
        long? previousGeneration,
        out long answer)
    {
        answer = 0;
        if (epoch != CurrentEpoch || IsDisposed) return false;
        if (previousGeneration is { } previous && previous != Interlocked.Read(ref lastAppliedAnswer)) return false;
        evidenceResolved = true;
        evidenceFromCache = false;
        evidenceVerifiedAt = evaluatedAt;
        lastLiveAnswerAt = evaluatedAt;
        lastReadHadPaidMarker = paidMarker;
        lastReadSawTheTrialsMirror = trialsMirror;
        Trial = trial;
        if (onboardingPass is not null) OnboardingPass = onboardingPass;
        answer = NoteApplied(list, ref lastAppliedAnswer);
        LastEntitlementReadResolved = true;
        return true;
    }

    /// <summary>Applies a signed cache row as evidence, dated by when it was cached.</summary>
    private bool ApplyCacheEvidence(long epoch, EntitlementCache.CachedEntitlements cached)
    {
        if (epoch != CurrentEpoch || IsDisposed) return false;
        var cachedTrial = cached.Trial ?? trial;
        evidenceResolved = true;
        evidenceFromCache = true;
        evidenceVerifiedAt = cached.CachedAt;
        lastReadHadPaidMarker = HasPaidMarker(cached.Entitlements);
        lastReadSawTheTrialsMirror = HasTrialMirror(cached.Entitlements, cachedTrial);
        Trial = cachedTrial;
        if (cached.OnboardingPass is not null) OnboardingPass = cached.OnboardingPass;
        NoteApplied(cached.Entitlements, ref lastAppliedAnswer);
        LastEntitlementReadResolved = true;
        return true;
    }

    /// <summary>NotEvidence: another account's row. Aged: past the freshness window. Else Fresh.</summary>
    private CacheStanding StandingOf(EntitlementCache.CachedEntitlements cached, DateTimeOffset now)
    {
        if (cached.AccountId is null || !string.Equals(cached.AccountId, Account?.BravelyAccountId, StringComparison.Ordinal))
            return CacheStanding.NotEvidence;
        return EntitlementCache.IsStale(cached.CachedAt, now) ? CacheStanding.Aged : CacheStanding.Fresh;
    }

    private void NoteAgedCacheEvidence(DateTimeOffset cachedAt) =>
        BravelyLog.Event(logger, BravelyLogLevel.Info, "entitlement.cache_aged", new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["age_hours"] = ((int)(AccessClock.GetUtcNow() - cachedAt).TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture),
        });

    private void ForgetEvidence()
    {
        evidenceResolved = false;
        evidenceFromCache = false;
        evidenceVerifiedAt = null;
        lastLiveAnswerAt = null;
        liveEnvelopeSignature = null;
        liveAnswerStamp = null;
    }

    /// <summary>Publishes the list as the newest applied answer and returns its number.</summary>
    private long NoteApplied(IReadOnlyList<Entitlement> list, ref long counter)
    {
        var number = Interlocked.Increment(ref counter);
        Entitlements = list;
        return number;
    }

    /// <summary>Records the cache signature written for a live answer, while it is still the newest.</summary>
    private void NoteLiveEnvelope(long epoch, long answer, string? envelope)
    {
        if (epoch != CurrentEpoch || answer != Interlocked.Read(ref lastAppliedAnswer)) return;
        liveAnswerStamp = answer;
        liveAnswerSequence++;
        liveEnvelopeSignature = envelope;
    }

    private bool HasPaidMarker(IReadOnlyList<Entitlement> list) => EntitlementWire.HasPaidMarker(list, config.AppSlug);

    private bool HasTrialMirror(IReadOnlyList<Entitlement> list, TrialStatus? trial) =>
        IsLiveTrialAt(trial, AccessClock.GetUtcNow()) && EntitlementWire.HasTrialMirror(list, trial, config.AppSlug);

    private static bool IsPaidStore(string? store) => EntitlementWire.IsPaidStore(store);

    private async Task<string> RequireBasAsync(CancellationToken ct)
    {
        if (cachedBas is null && IsUnconfirmedStorageHold)
            await RestoreWithResultAsync(ct).ConfigureAwait(false);
        return cachedBas ?? throw new InvalidOperationException("Not signed in. Call SignInAsync or RestoreAsync first.");
    }

    private void SetTrialIfCurrent(long epoch, TrialStatus trial)
    {
        if (epoch == CurrentEpoch) Trial = trial;
    }

    private void SetOnboardingPassIfCurrent(long epoch, OnboardingPassState pass)
    {
        if (epoch == CurrentEpoch) OnboardingPass = pass;
    }

    private void SendJourneyEvent(string step, IReadOnlyDictionary<string, object?> props)
    {
        var clientTs = AccessClock.GetUtcNow().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        QueueJourneyWork(() => authClient.PostJourneyEventAsync(cachedBas ?? string.Empty, step, config.Platform,
            InstallId ?? string.Empty, config.ClientVersion, config.LibVersion, clientTs, props, lifetime.Token), droppable: true, abandon: null);
        FlushJourneyWhenBearerAvailable();
    }

    /// <summary>
    /// Queues journey work; past JourneyWorkLimit the oldest droppable unit that is not running
    /// is abandoned. Work runs in order once a session is at hand.
    /// </summary>
    private void QueueJourneyWork(Func<Task> run, bool droppable, Action? abandon)
    {
        JourneyWork? dropped = null;
        lock (journeyChainLock)
        {
            pendingJourneyWork.AddLast(new JourneyWork(run, droppable, abandon));
            if (pendingJourneyWork.Count > JourneyWorkLimit)
            {
                for (var node = pendingJourneyWork.First; node is not null; node = node.Next)
                {
                    if (!node.Value.Droppable || ReferenceEquals(node.Value, runningJourneyWork)) continue;
                    dropped = node.Value;
                    pendingJourneyWork.Remove(node);
                    break;
                }
            }
        }
        dropped?.Abandon?.Invoke();
    }

    /// <summary>Runs the queued journey work on the chain once a session token is held.</summary>
    private void FlushJourneyWhenBearerAvailable()
    {
        if (cachedBas is null || IsDisposed) return;
        lock (journeyChainLock)
        {
            journeyChain = journeyChain.ContinueWith(_ => DrainJourneyAsync(), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }

    private async Task DrainJourneyAsync()
    {
        while (true)
        {
            JourneyWork work;
            lock (journeyChainLock)
            {
                if (pendingJourneyWork.First is not { } first || IsDisposed) return;
                work = first.Value;
                runningJourneyWork = work;
            }
            try
            {
                await work.Run().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                BravelyLog.Handled(logger, BravelyLogLevel.Debug, "journey.work_failed", "/api/analytics/events", ex, "dropped");
            }
            finally
            {
                lock (journeyChainLock)
                {
                    pendingJourneyWork.Remove(work);
                    runningJourneyWork = null;
                }
            }
        }
    }
}
