using System.ComponentModel;
using System.Runtime.CompilerServices;
using BravelyAccount.Internal;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace BravelyAccount;

public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    private async Task<bool> TryClearEndedAccountCacheAsync(CancellationToken ct)
    {
        string? accountId;
        lock (sessionStateLock)
            accountId = signOutCacheAccountId;
        if (accountId is null)
            return true;
        try
        {
            // The tombstoned account id is cleared only after the shared cache confirms
            // invalidation; a false result leaves it set so the next call retries.
            if (!await entitlementCache.TryInvalidateForAccountAsync(accountId, ct).ConfigureAwait(false))
                return false;
            lock (sessionStateLock)
            {
                // Another sign-out may have set a different account id while the invalidation
                // awaited; only the id that was invalidated is cleared.
                if (signOutCacheAccountId == accountId)
                    signOutCacheAccountId = null;
            }
            return true;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // No identity reaches this path through an unreadable shared cache: the
            // tombstone stays, and cold evidence from another process still wins.
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "entitlement.cache_invalidate_refused", "entitlement-cache", ex, "retained");
            return false;
        }
    }

    private void ScheduleSignOutRetry()
    {
        // Only one retry loop runs at a time; the flag is reset in finally so a later sign-out
        // failure can schedule a new loop.
        if (Interlocked.CompareExchange(ref signOutRetryRunning, 1, 0) != 0)
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Doubling backoff, starting at the storage timeout; six attempts at most.
                var delay = StorageTimeout;
                // With a storage timeout of T the waits are T, 2T, 4T, 8T, 16T and 32T, so the
                // loop gives up after about 63T.
                for (var attempt = 0; attempt < SignOutRetryAttempts; attempt++)
                {
                    await Task.Delay(delay, StorageClock, lifetime.Token).ConfigureAwait(false);
                    // A sign-in or a cleanup finished elsewhere during the wait ends the loop
                    // without another attempt.
                    if (!IsKnownSignedOut || !SignOutCleanupPending)
                        return;
                    await FinishSignOutCleanupAsync(allowTombstone: true, TimeSpan.Zero, lifetime.Token)
                        .ConfigureAwait(false);
                    if (!SignOutCleanupPending)
                        return;
                    delay += delay;
                }
            }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref signOutRetryRunning, 0); }
        });
    }

    private async Task RetryUnfinishedSignOutAsync(CancellationToken ct)
    {
        if (!IsKnownSignedOut || !SignOutCleanupPending)
            return;
        await FinishSignOutCleanupAsync(allowTombstone: true, TimeSpan.Zero, ct).ConfigureAwait(false);
    }

    private RestoreResult RemainSignedOut()
    {
        hasPersistedSession = false;
        SessionStorageStatus = StorageReadStatus.Missing;
        ActivationState = stateMachine.Next(
            ActivationState.Idle,
            ActivationEvent.AppLaunchedNoSession,
            new ActivationContext(false, false));
        CurrentState = State.SignedOut;
        return RestoreResult.NoSession();
    }

    private async Task<bool> TryRemoveReadableSessionRecordsAsync(CancellationToken ct)
    {
        var removed = true;
        // Every key is attempted even after one fails; the result is true only when all four end
        // up absent or were never present.
        foreach (var key in new[] { BasKey, RefreshKey, SessionMetaKey, AccountKey })
        {
            var read = await storage.ReadSecretAsync(key, ct).ConfigureAwait(false);
            // An unavailable store cannot prove absence, so the key counts as not removed.
            if (read.Status == StorageReadStatus.Unavailable)
            {
                removed = false;
                continue;
            }
            // A missing record needs no delete and does not lower the result.
            if (read.Value is null)
                continue;
            try
            {
                // The delete is conditional on the value just read, so a record rewritten
                // meanwhile, for example by a new sign-in, is left alone and reported as not
                // removed.
                var compareUpdate = new Dictionary<string, byte[]> { [key] = read.Value };
                var deleted = await StorageTransaction.TryCompareAndUpdateAsync(
                    storage,
                    compareUpdate,
                    [new KeyValuePair<string, byte[]?>(key, null)],
                    ct).ConfigureAwait(false);
                if (!deleted)
                {
                    removed = false;
                }
                else
                {
                    // A second read confirms the delete; anything other than Missing, including
                    // Unavailable, counts as not removed.
                    var read2 = await storage.ReadSecretAsync(key, ct).ConfigureAwait(false);
                    if (read2.Status != StorageReadStatus.Missing)
                        removed = false;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The caller owns availability: a record it cannot erase keeps the process on
                // its stall surface, where the IsStorageHold contract applies.
                BravelyLog.Handled(logger, BravelyLogLevel.Info,
                    "session.sign_out_cleanup_refused", "session-storage", ex, key);
                removed = false;
            }
        }
        return removed;
    }

    private async Task<byte[]?> TryWriteSignOutTombstoneAsync(CancellationToken ct)
    {
        // This cast assumes the storage is a BoundedStorage; any other implementation throws
        // InvalidCastException here, outside the try.
        var storage = (BoundedStorage)this.storage;
        try
        {
            (long Epoch, byte[] Record, Task<bool> Durable)? current;
            long generation;
            lock (sessionStateLock)
            {
                generation = Interlocked.Read(ref signOutGeneration);
                current = signOutTombstone;
            }
            // A new tombstone is queued when none exists, when it belongs to an older sign-out
            // generation, or when its durable write finished without success; a pending or
            // successful write for this generation is reused.
            if (current is not ({ } currentEpoch, _, var durable)
                || currentEpoch != generation
                || (durable.IsCompleted
                    && (!durable.IsCompletedSuccessfully || !durable.Result)))
            {
                if (BeforeTombstoneQueued is { } begin)
                    await begin().ConfigureAwait(false);
                // A timestamp plus a random nonce makes each tombstone record unique, so two
                // sign-outs never write identical bytes.
                var record = global::System.Text.Encoding.UTF8.GetBytes(
                    "{\"signed_out_at\":\"" +
                    AccessClock.GetUtcNow().ToString("O") +
                    "\",\"nonce\":\"" +
                    Guid.NewGuid().ToString("N") + "\"}");
                // The write keeps being replaced only while no session has been committed since
                // this generation, so a later sign-in stops it.
                current = (generation, record, StorageTransaction.KeepReplacing(
                    storage,
                    SignOutTombstoneKey,
                    record,
                    () => NoSessionCommittedSince(generation)));
                lock (sessionStateLock)
                    signOutTombstone = current;
            }
            var written = await storage.WaitKeptAsync(current.Value.Durable, ct).ConfigureAwait(false);
            // Null means the tombstone is not known to be durable; callers must not treat the
            // sign-out as persisted.
            return written ? current.Value.Record : null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Warning,
                "session.sign_out_tombstone_refused", "session-storage", ex, "process_signed_out");
            return null;
        }
    }

    public Task<IReadOnlyList<Entitlement>> GetEntitlementsAsync(
        bool forceRefresh = false,
        CancellationToken ct = default,
        bool confirmation = false)
        => GetEntitlementsAsync(forceRefresh, ct, confirmation
            ? BravelyEntitlementReadKind.Confirmation
            : BravelyEntitlementReadKind.Foreground);

    /// <summary>
    /// The typed request boundary. Existing callers keep foreground behavior; exact runtime checks
    /// and activation confirmation use explicit omitted-bypass request intent.
    /// </summary>
    public Task<IReadOnlyList<Entitlement>> GetEntitlementsAsync(
        bool forceRefresh,
        CancellationToken ct,
        BravelyEntitlementReadKind kind)
        => ReadEntitlementsAsync(forceRefresh, ct, kind, null);

    private async Task<IReadOnlyList<Entitlement>> ReadEntitlementsAsync(
        bool forceRefresh,
        CancellationToken ct,
        BravelyEntitlementReadKind kind,
        MoneySurfaceOccasion? occasion)
    {
        if (IsDisposed)
            return Entitlements;

        using var gateBound = GateBudget.Enter(StorageTimeout, StorageClock);
        // An unfinished sign-out is retried before any read so a signed-out process never serves
        // entitlements of the ended account.
        await RetryUnfinishedSignOutAsync(ct).ConfigureAwait(false);
        // A prior cold hold is evidence from a dead process or a durable sign-out
        // failure, not an in-process intention. Prove the current cold owner before any
        // request snapshot or memory fallback.
        if (IsColdStorageHold)
        {
            await RestoreWithResultAsync(ct).ConfigureAwait(false);
            // Restore could not settle cold storage ownership; the read ends unresolved with the
            // current projection and no request.
            if (IsColdStorageHold)
            {
                LastEntitlementReadResolved = false;
                return Entitlements;
            }
        }

        // A tombstone can arrive after boot; sweep it here as well.
        await ReconcileDurableSessionAsync(ct).ConfigureAwait(false);

        var epoch = CurrentEpoch;
        var readAccountId = Account?.BravelyAccountId;
        var requestClass = ToRequestClass(kind);
        var confirmation = kind != BravelyEntitlementReadKind.Foreground;
        // OfferOpen always skips the cache because it is an explicit refresh of a money surface.
        if (!forceRefresh && kind != BravelyEntitlementReadKind.OfferOpen)
        {
            var jkt = await DpopJktAsync(ct).ConfigureAwait(false);
            var cached = jkt is null
                ? null
                : await entitlementCache.GetCachedForAccountAsync(
                    jkt, Account?.BravelyAccountId, ct).ConfigureAwait(false);
            // Only a Fresh row answers without a request; a stale row falls through to the
            // network.
            if (cached is not null &&
                StandingOf(cached, AccessClock.GetUtcNow()) == CacheStanding.Fresh)
            {
                await ObserveCachedIntroEligibilityAsync(cached.Entitlements, ct).ConfigureAwait(false);
                ApplyCacheEvidence(epoch, cached);
                return Entitlements;
            }
        }

        // Identity absence is not refresh intent. Ordinary callers remain no-session;
        // exact read consumers receive an indeterminate outcome that does not reset a banner.
        if (cachedBas is null)
            return Entitlements;

        var explicitRefresh = kind == BravelyEntitlementReadKind.OfferOpen;
        // An exhausted offer budget must not downgrade into a cache-bypass refresh of the
        // same server representation.
        var bypassServerCache = BypassesServerCache(kind)
            && (!explicitRefresh || TrySpendMoneySurfaceBypass(occasion));
        var bypassOnce = explicitRefresh && bypassServerCache;

        try
        {
            return await FetchAndApplyEntitlementsAsync(
                ct, requestClass, bypassServerCache, bypassOnce)
                .ConfigureAwait(false);
        }
        catch (BravelyApiException ex) when (ex.StatusCode == 401)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "entitlement.read_unauthorized", "/api/entitlements", ex, "refresh_retry");
            if (await TryRefreshSessionOutOfBandAsync(ct).ConfigureAwait(false))
            {
                // A refresh that switched to a different account must not apply this read's retry
                // to the new account; the read is reported unresolved.
                if (!string.Equals(Account?.BravelyAccountId, readAccountId, StringComparison.Ordinal))
                {
                    LastEntitlementReadResolved = false;
                    return Entitlements;
                }
                return await FetchAndApplyEntitlementsAsync(
                    ct,
                    IdentityRequestClass.AuthRecovery,
                    BypassesServerCache(kind) && kind != BravelyEntitlementReadKind.OfferOpen,
                    bypassOnce: false).ConfigureAwait(false);
            }
            LastEntitlementReadResolved = false;
            throw;
        }
        catch (Exception ex)
            when (ex is BravelyApiException || IsTransientNetworkFailure(ex, ct))
        {
            // Only a fresh cache row may answer when the read fails.
            var jkt = await DpopJktAsync(ct).ConfigureAwait(false);
            var cached = jkt is null
                ? null
                : await entitlementCache.GetCachedForAccountAsync(
                    jkt, Account?.BravelyAccountId, ct).ConfigureAwait(false);
            if (cached is not null &&
                StandingOf(cached, AccessClock.GetUtcNow()) == CacheStanding.Fresh)
            {
                await ObserveCachedIntroEligibilityAsync(cached.Entitlements, ct).ConfigureAwait(false);
                // Cache evidence from a superseded epoch is not applied and does not change the
                // activation state.
                if (!ApplyCacheEvidence(epoch, cached))
                    return Entitlements;
                // A requested durable hold is not a degraded read: never flip the activation
                // state to cached-valid while storage is held.
                if (IsStorageHold)
                    return Entitlements;
                // Only here, after a failed read answered by a fresh cache row with no storage
                // hold, does the state become cached-valid.
                ActivationState = ActivationState.EntitlementCachedValid;
                entitlementCache.EmitOfflineServed(cached);
                return Entitlements;
            }
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "entitlement.read_throttled_no_cache", "/api/entitlements",
                ex,
                confirmation
                    ? "confirmation;non_downgrading;keep_pending"
                    : "non_downgrading;keep_pending");
            LastEntitlementReadResolved = false;
            // No cached answer and no evidence that canonical absence holds. Callers keep
            // their prior state. Never fabricate.
            return Entitlements;
        }
    }

    private async Task<IReadOnlyList<Entitlement>> FetchAndApplyEntitlementsAsync(
        CancellationToken ct,
        IdentityRequestClass requestClass = IdentityRequestClass.Steady,
        bool bypassServerCache = false,
        bool bypassOnce = false)
        => (await FetchAndApplyEntitlementReadAsync(
            ct,
            requestClass,
            bypassServerCache,
            bypassOnce,
            activationPoll: false).ConfigureAwait(false)).Entitlements;

    /// <summary>
    /// One read of the activation poll: a chain-anchored server read (activation ladder, no
    /// server-cache bypass). A 401 refreshes the session and reads once more; a 429 reads as
    /// throttled with its Retry-After; any other failure is answered by a fresh same-account cache
    /// row, else the last projection. A cold store returns an identity-empty outcome.
    /// </summary>
    public async Task<ActivationPollRead> ReadForActivationPollAsync(CancellationToken ct = default)
    {
        if (IsDisposed)
            return ActivationPollRead.Unavailable(); // inert containment: no identity, no request

        using var gateBound = GateBudget.Enter(StorageTimeout, StorageClock);
        await RetryUnfinishedSignOutAsync(ct).ConfigureAwait(false);
        if (IsColdStorageHold)
        {
            await RestoreWithResultAsync(ct).ConfigureAwait(false);
            if (IsColdStorageHold)
                return StaleAnswer();
        }

        if (cachedBas is null)
            return StaleAnswer();
        try
        {
            return await FetchAndApplyEntitlementReadAsync(
                    ct,
                    IdentityRequestClass.ActivationPoll,
                    bypassServerCache: false,
                    bypassOnce: false,
                    activationPoll: true)
                .ConfigureAwait(false);
        }
        catch (BravelyApiException ex) when (ex.StatusCode == 401)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "entitlement.read_unauthorized", "/api/entitlements", ex, "activation;refresh_retry");
            if (await TryRefreshSessionOutOfBandAsync(ct).ConfigureAwait(false))
            {
                return await FetchAndApplyEntitlementReadAsync(
                        ct,
                        IdentityRequestClass.AuthRecovery,
                        bypassServerCache: false,
                        bypassOnce: false,
                        activationPoll: true)
                    .ConfigureAwait(false);
            }
            return StaleAnswer();
        }
        catch (BravelyApiException ex) when (ex.StatusCode == 429)
        {
            return new ActivationPollRead(Entitlements, true)
            {
                ActivationPollLimited = true,
                RetryAfter = ex.RetryAfter ?? TimeSpan.Zero,
            };
        }
        catch (Exception ex)
            when (ex is BravelyApiException || IsTransientNetworkFailure(ex, ct))
        {
            var jkt = await DpopJktAsync(ct).ConfigureAwait(false);
            var cached = jkt is null
                ? null
                : await entitlementCache.GetCachedForAccountAsync(
                    jkt, Account?.BravelyAccountId, ct).ConfigureAwait(false);
            if (cached is not null
                && StandingOf(cached, AccessClock.GetUtcNow()) == CacheStanding.Fresh)
            {
                return new ActivationPollRead(cached.Entitlements, true);
            }
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "entitlement.read_throttled_no_cache", "/api/entitlements", ex, "activation");
            return StaleAnswer();
        }
    }

    private ActivationPollRead StaleAnswer()
        => ActivationPollRead.Unavailable() with { Entitlements = Entitlements };

    // An incoming trial replaces the current one unless the current trial is still trusted
    // and active while the incoming one is not; then only evidence at or after the current
    // trial's start may replace it.
    internal static TrialStatus? ResolveTrial(
        TrialStatus? current,
        TrialStatus? incoming,
        DateTimeOffset? fetchedAt,
        DateTimeOffset now)
    {
        // Replacement is the default; the guard below applies only when a trusted active trial
        // would be replaced by one that is not (or by none).
        if (current?.TrustedActive(now) != true || incoming?.TrustedActive(now) == true)
            return incoming;

        if (current.StartedAt is { } anchor)
        {
            // Evidence fetched at or after the current trial's start is newer than that trial and
            // may replace it.
            if (fetchedAt is { } evidenceAt && evidenceAt >= anchor)
                return incoming;
            // An incoming trial of a real kind that started no earlier than the current one may
            // replace it even without a fetch time.
            if (incoming is { KindValue: not BravelyTrialKind.None, StartedAt: { } incomingAt }
                && incomingAt >= anchor)
            {
                return incoming;
            }
        }
        return current;
    }

    private static bool BypassesServerCache(BravelyEntitlementReadKind kind)
        => kind is BravelyEntitlementReadKind.Confirmation
            or BravelyEntitlementReadKind.ActivationPoll
            or BravelyEntitlementReadKind.Trial
            or BravelyEntitlementReadKind.Extension
            or BravelyEntitlementReadKind.OfferOpen;

    private bool TrySpendMoneySurfaceBypass(MoneySurfaceOccasion? occasion)
    {
        // A missing occasion or an empty identity is not budgeted and always gets the bypass.
        var identity = occasion?.Identity ?? Guid.Empty;
        if (identity == Guid.Empty)
            return true;
        lock (moneySurfaceBypassLock)
        {
            if (spentMoneySurfaceOccasions.Contains(identity))
                return false;
            spentMoneySurfaceOccasions.Enqueue(identity);
            // The queue is capped; the oldest occasion is dropped first, after which it could
            // bypass again.
            if (spentMoneySurfaceOccasions.Count > SpentMoneySurfaceOccasionLimit)
                spentMoneySurfaceOccasions.Dequeue();
            return true;
        }
    }

    private void ClearSpentMoneySurfaceOccasions()
    {
        lock (moneySurfaceBypassLock)
            spentMoneySurfaceOccasions.Clear();
    }

    private static IdentityRequestClass ToRequestClass(BravelyEntitlementReadKind kind)
        => kind switch
        {
            BravelyEntitlementReadKind.Confirmation => IdentityRequestClass.Confirmation,
            BravelyEntitlementReadKind.ActivationPoll => IdentityRequestClass.ActivationPoll,
            BravelyEntitlementReadKind.Trial or BravelyEntitlementReadKind.Extension
                or BravelyEntitlementReadKind.OfferOpen => IdentityRequestClass.Confirmation,
            _ => IdentityRequestClass.Steady
        };

    // An older version of TryRefreshSessionOutOfBandAsync; the public one in
    // BravelyAccountManager.Restore.cs stands.

    /// <summary>
    /// Account-level entitlements.
    ///
    /// 401 → refresh the session out of band and, for a confirmation read, retry once.
    /// On failure the last known answer for the same account may be served, marked degraded.
    /// </summary>
    public async Task<AccountEntitlements?> GetAccountEntitlementsAsync(
        CancellationToken ct = default,
        bool confirmation = false)
    {
        if (IsDisposed)
            return null;
        // The stale account slot is cleared only once the ended account's cache invalidation has
        // succeeded.
        if (await TryClearEndedAccountCacheAsync(ct).ConfigureAwait(false) && IsKnownSignedOut)
            ClearAccountStaleCache();
        // An ended (sign-out) account must neither reach the wire nor become a
        // retained slot.
        if (IsKnownSignedOut)
            return null;
        var epoch = CurrentEpoch;
        var readAccountId = Account?.BravelyAccountId;
        try
        {
            var result = await authClient.GetAccountEntitlementsAsync(
                await RequireBasAsync(ct).ConfigureAwait(false),
                ct,
                confirmation ? IdentityRequestClass.Confirmation : IdentityRequestClass.Steady).ConfigureAwait(false);
            // A response from an abandoned session is not returned into the new one.
            EnsureSameSession(epoch);
            return RememberAccountEntitlements(result, readAccountId);
        }
        catch (BravelyApiException ex) when (ex.StatusCode == 401)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "entitlement.account.unauthorized", "/api/account/entitlements",
                ex, "refresh_retry");
            // Only confirmation reads retry, and only after the session was refreshed.
            if (confirmation && await TryRefreshSessionOutOfBandAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    var retry = await authClient.GetAccountEntitlementsAsync(
                            await RequireBasAsync(ct).ConfigureAwait(false),
                            ct,
                            IdentityRequestClass.AuthRecovery)
                        .ConfigureAwait(false);
                    EnsureSameSession(epoch);
                    return RememberAccountEntitlements(retry, readAccountId);
                }
                catch (BravelyApiException retryEx) when (retryEx.StatusCode == 401)
                {
                    BravelyLog.Handled(logger, BravelyLogLevel.Info,
                        "entitlement.account.unauthorized_after_retry", "/api/account/entitlements",
                        retryEx, "forcing_new_dpop_proof");
                }
            }

            // A degraded last known answer is served only for the same account as the current one.
            if (TryServeLastKnownAccount(ex, out var blankStale))
                return blankStale with { Degraded = true };
            return null;
        }
        catch (Exception ex)
            when (IsTransientNetworkFailure(ex, ct))
        {
            if (TryServeLastKnownAccount(ex, out var lastKnownAccount))
                return lastKnownAccount with { Degraded = true };
            return null;
        }
    }

    /// <summary>A fresh answer ends any stale episode and becomes the account's last known one.</summary>
    private AccountEntitlements RememberAccountEntitlements(AccountEntitlements result, string? accountId)
    {
        ClearAccountStaleCache();
        lastKnownAccountEntitlements = result;
        lastKnownAccountId = accountId;
        return result;
    }

    private bool TryServeLastKnownAccount(
        Exception ex,
        out AccountEntitlements? stale)
    {
        stale = null;
        if (lastKnownAccountEntitlements is not { } last ||
            lastKnownAccountId is null ||
            !string.Equals(
                lastKnownAccountId, Account?.BravelyAccountId, StringComparison.Ordinal))
        {
            return false;
        }

        // The first stale serve in an episode is logged, then every AccountStaleReLogInterval-th
        // one; the counter counts serves since the last clear.
        if (!accountServingStale || accountStaleSuppressed % AccountStaleReLogInterval == 0)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "entitlement.account.serving_stale_on_error", "/api/account/entitlements",
                ex, $"serving_last_known;suppressed={accountStaleSuppressed}");
        }
        accountServingStale = true;
        accountStaleSuppressed++;
        stale = last;
        return true;
    }

    private void ClearAccountStaleCache()
    {
        lastKnownAccountEntitlements = null;
        lastKnownAccountId = null;
        // Reset the stale-serving dedupe so the next stale path emits a fresh
        // log line. A stale path that follows a clean success is a new degraded
        // episode by default.
        accountServingStale = false;
        accountStaleSuppressed = 0;
    }

    // An older version of HasEntitlementAsync; the one in BravelyAccountManager.OnlineRestore.cs stands.

    /// <summary>
    /// Get an app-data token for the current session. The host app passes this Bearer
    /// token to the backend's sync endpoint. The token is short-lived — fetch on demand
    /// at the start of each sync request rather than caching across multiple requests.
    /// </summary>
    public async Task<string> GetAppDataTokenAsync(CancellationToken ct = default)
    {
        var (bearer, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        var result = await authClient.GetAppDataTokenAsync(bearer, ct).ConfigureAwait(false);
        // A response from an abandoned session is not returned into the new one.
        EnsureSameSession(epoch);
        return result;
    }

    /// <summary>
    /// Start the account's app-scoped trial. Call again with the same idempotencyKey — for
    /// example after a network failure — and the server returns the canonical grant outcome
    /// rather than granting twice.
    /// </summary>
    public async Task<TrialGrantResult> StartTrialAsync(
        string idempotencyKey,
        string? platform = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(idempotencyKey);
        var (bearer, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        var result = await authClient.StartTrialAsync(
            bearer, idempotencyKey, platform ?? config.Platform, ct).ConfigureAwait(false);
        EnsureSameSession(epoch); // stale grant guard - never return post-sign-out work
        return result;
    }

    /// <summary>
    /// Start an app-scoped bounded trial of the given kind. <c>store_intro</c> cannot be
    /// started here. If <paramref name="installId"/> is omitted, the SDK supplies the stable
    /// persisted install identifier; hosts may also assign <see cref="InstallId"/> explicitly.
    /// </summary>
    public async Task<TrialGrantResult> StartTrialAsync(
        BravelyTrialKind kind,
        string idempotencyKey,
        string? platform = null,
        string? installId = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(idempotencyKey);
        if (kind == BravelyTrialKind.StoreIntro)
        {
            throw new ArgumentOutOfRangeException(
                nameof(kind),
                kind,
                "store_intro cannot be started through POST /api/trials. Onboarding v2 uses BravelyTrialKind.NoCard24h.");
        }

        var (bearer, requestEpoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        // An explicit argument wins over the assigned InstallId, and the persisted identifier is
        // fetched only when both are null.
        var resolvedInstallId = installId ?? InstallId ?? await EnsureInstallIdAsync(ct).ConfigureAwait(false);
        var platformName = platform ?? config.Platform;
        // Only the no-card kind carries the offer setup's trial claim.
        var trialClaim = kind == BravelyTrialKind.NoCard24h ? offerSetup.TrialClaim : null;
        var result = await authClient.StartTrialAsync(
            bearer, kind, idempotencyKey, platformName, resolvedInstallId,
            ct, trialClaim).ConfigureAwait(false);
        EnsureSameSession(requestEpoch); // stale grant guard - never refresh or return post-sign-out work
        var applied = ResolveTrial(
            Trial, result.Trial, default, DateTimeOffset.UtcNow);
        // A trial that was neither granted nor already entitled but changed the local view still
        // warrants a refresh.
        var recorded = !result.Granted && !result.AlreadyEntitled && applied != result.Trial;
        if (result.Trial is not null)
            SetTrialIfCurrent(requestEpoch, applied);
        if (result.Granted)
            Journey.EmitTrialStarted(TrialStatus.WireValue(kind));
        // Refresh entitlements+intro eligibility from the server only when the response evidence
        // says something OR the recorded trial altered the client's view of eligibility.
        if ((result.Granted || result.AlreadyEntitled || recorded))
        {
            await RefreshAfterGrantAsync(BravelyEntitlementReadKind.Trial, ct).ConfigureAwait(false);
        }
        EnsureSameSession(requestEpoch);
        return result;
    }

    /// <summary>
    /// Extend the account's eligible no-card trial. If <paramref name="idempotencyKey"/> is
    /// omitted, the SDK supplies an app/account-scoped key.
    /// </summary>
    public async Task<TrialExtensionResult> ExtendTrialAsync(
        string? idempotencyKey = null,
        CancellationToken ct = default)
    {
        var (bearer, requestEpoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        var key = !string.IsNullOrWhiteSpace(idempotencyKey)
            ? idempotencyKey
            : $"extend-{config.AppSlug}-{Account?.BravelyAccountId ?? InstallId ?? Guid.NewGuid().ToString("N")}";
        var trialClaim = offerSetup.TrialClaim;
        var result = await authClient.ExtendTrialAsync(
            bearer, key, ct, trialClaim).ConfigureAwait(false);
        EnsureSameSession(requestEpoch); // stale extension guard - never refresh after sign-out
        if (result.Trial is not null)
            SetTrialIfCurrent(requestEpoch, ResolveTrial(
                Trial, result.Trial, default, DateTimeOffset.UtcNow));
        // Only a confirmed server extension warrants another control-plane refresh.
        if (result.Extended)
            await RefreshAfterGrantAsync(BravelyEntitlementReadKind.Extension, ct).ConfigureAwait(false);
        EnsureSameSession(requestEpoch);
        return result;
    }

    /// <summary>
    /// Request an onboarding pass for the current install-scoped sign-in. If
    /// <paramref name="installId"/> is omitted, the SDK uses the host app's assigned
    /// <see cref="InstallId"/> or the stable persisted SDK install identifier.
    /// </summary>
    public async Task<OnboardingPassState?> RequestOnboardingPassAsync(
        string? installId = null,
        CancellationToken ct = default)
    {
        var (bearer, requestEpoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        var resolvedInstallId = installId ?? InstallId ?? await EnsureInstallIdAsync(ct).ConfigureAwait(false);
        var result = await authClient.RequestOnboardingPassAsync(
            bearer, config.Platform, resolvedInstallId, ct).ConfigureAwait(false);
        EnsureSameSession(requestEpoch);

        if (result is not null)
        {
            // Apply before refresh in the same session.
            SetOnboardingPassIfCurrent(requestEpoch, result);
            await RefreshAfterGrantAsync(BravelyEntitlementReadKind.Confirmation, ct)
                .ConfigureAwait(false);
        }
        EnsureSameSession(requestEpoch);
        return result;
    }

    /// <summary>
    /// Claim one of this app's preconfigured download-time offers for the current session and
    /// device. Concurrent claims for the same account (or device token) and offer key share one
    /// in-flight request.
    /// </summary>
    public Task<OfferClaimResult> ClaimOfferAsync(
        string offerKey,
        string? platform = null,
        string? installId = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(offerKey))
            return Task.FromResult(OfferClaimResult.InvalidOffer());
        if (ct.IsCancellationRequested)
            return Task.FromResult(OfferClaimResult.Unavailable("cancelled"));
        var bas = cachedBas;
        if (bas is null)
            return Task.FromResult(OfferClaimResult.Unauthenticated());
        var accountId = Account?.BravelyAccountId;
        // Claims are keyed by account id when known, otherwise by the session credential, paired
        // with the offer key; a second caller with the same pair gets the in-flight task instead
        // of a second request.
        var key = (accountId is not null
                ? accountId
                : bas, offerKey);
        var claimPlatform = platform ?? config.Platform;
        var claimInstall = installId ?? InstallId;
        var claimEpoch = CurrentEpoch;
        TaskCompletionSource<OfferClaimResult> completion;
        lock (offerClaimLock)
        {
            if (offerClaims.TryGetValue(key, out var inFlight))
                return inFlight;
            // RunContinuationsAsynchronously keeps awaiters of a shared claim from running inline
            // inside RunClaimAsync, and so inside the finally that removes the entry under
            // offerClaimLock.
            completion = new TaskCompletionSource<OfferClaimResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            offerClaims[key] = completion.Task;
        }
        // The claim runs detached so every caller, including the first, awaits the same completion
        // task; exceptions reach callers through TrySetException.
        _ = RunClaimAsync();
        return completion.Task;

        async Task RunClaimAsync()
        {
            try
            {
                completion.TrySetResult(
                    await ClaimOfferCoreAsync(
                        bas, accountId, offerKey, claimPlatform, claimInstall, claimEpoch, ct).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
            finally
            {
                // The entry is removed once the claim settles, success or failure, so a later call
                // for the same pair starts a new request rather than reusing a finished task.
                lock (offerClaimLock) offerClaims.Remove(key);
            }
        }
    }

    private async Task<OfferClaimResult> ClaimOfferCoreAsync(
        string bas,
        string? accountId,
        string offerKey,
        string platform,
        string? installId,
        long epoch,
        CancellationToken ct)
    {
        string? resolvedInstallId;
        // A failure to obtain an install id does not block the claim; the request goes out with a
        // null install id.
        try { resolvedInstallId = installId ?? await EnsureInstallIdAsync(ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Debug,
                "offer.self_claim_install_id_unavailable", "/api/offers/self-claim", ex, "storage");
            resolvedInstallId = null;
        }

        var result = await authClient.ClaimOfferAsync(
            bas, offerKey, platform, resolvedInstallId, ct).ConfigureAwait(false);
        if (result.Succeeded)
        {
            // A claim answered for a session that has since changed is not applied.
            if (epoch != CurrentEpoch || cachedBas is null || Account?.BravelyAccountId != accountId)
                return OfferClaimResult.Unauthenticated();
            // Best-effort in-band confirmation: a blocked confirmation must not revoke an accepted claim.
            try { await ApplyOfferClaimAsync(result, epoch, ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                BravelyLog.Handled(logger, BravelyLogLevel.Info,
                    "offer.self_claim_confirmation_failed", "/api/entitlements", ex, "confirmation");
            }
        }
        return result;
    }
}
