/*
 * Handles a rejected stored session, unreadable session storage, cross-instance refresh-token
 * rotation and sign-out for the account manager. Session records (BAS token, refresh token,
 * session meta, cached account) are read from secret storage. Every durable delete or claim goes
 * through TryCompareAndUpdateAsync, using the values just read as the expected revision, so a
 * write by another instance in between makes the update fail instead of being overwritten.
 * In-memory session fields and the ended-token fingerprints shared with the rest of the class
 * change under sessionStateLock. Sign-out ends the in-memory session synchronously, then runs
 * tombstone and record cleanup on its own task, serialized by a gate and rescheduled while cleanup
 * stays incomplete.
 */
using System.Text.Json;
using System.Net.Http.Json;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using BravelyAccount.Internal;
using BravelyAccount.Onboarding;

namespace BravelyAccount;

public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    /// <summary>
    /// True once access is settled, meaning any kind other than Unknown or ReconnectRequired;
    /// RetainKnownSessionOnRefusal copies it into the retained result.
    /// </summary>
    private bool RestoreAccessResolved =>
        AccessState.Kind is not (AccessStateKind.Unknown or AccessStateKind.ReconnectRequired);

    /// <summary>
    /// Ends a session the server rejected, and deletes its durable records only when storage still
    /// holds exactly the rejected tokens.
    /// </summary>
    private async Task<RestoreResult> ResolveSessionInvalidatedAsync(CancellationToken ct)
    {
        // The rejected tokens and account id are captured before ClearAccountScopedState runs, so
        // the later comparison and cache invalidation use the values that were actually rejected.
        var rejectedBas = cachedBas == null ? null : Encoding.UTF8.GetBytes(cachedBas);
        var rejectedRefresh = cachedRefreshToken == null ? null : Encoding.UTF8.GetBytes(cachedRefreshToken);
        var endedAccountId = Account?.BravelyAccountId;
        ClearAccountScopedState(removePersistedSession: true);
        ActivationState = stateMachine.Next(ActivationState, ActivationEvent.BasInvalid);
        // Snapshot of all three records; if any read is unavailable, the method switches to the
        // storage-unavailable path without deleting anything.
        var expected = new Dictionary<string, byte[]?>(StringComparer.Ordinal);
        foreach (var key in new[] { BasKey, RefreshKey, SessionMetaKey })
        {
            var read = await storage.ReadSecretAsync(key, ct).ConfigureAwait(false);
            if (read.Status == StorageReadStatus.Unavailable)
            {
                return ResolveStorageUnavailable();
            }
            expected[key] = read.Value;
        }
        var removed = false;
        // Deletion requires both stored tokens to match byte-for-byte. Example: if refresh token A
        // was rejected but storage now holds B written by another instance, nothing is removed,
        // removed stays false and the status below becomes Found.
        if (SecretFileIo.Equal(expected[BasKey], rejectedBas) && SecretFileIo.Equal(expected[RefreshKey], rejectedRefresh))
        {
            try
            {
                // Sets every snapshotted key to null, but only if none changed since the reads; a
                // false return leaves the records in place.
                removed = await storage.TryCompareAndUpdateAsync(
                    expected,
                    [.. expected.Select(pair => new KeyValuePair<string, byte[]?>(pair.Key, null))],
                    ct).ConfigureAwait(false);
            }
            catch (Exception err) when (!ct.IsCancellationRequested)
            {
                // A storage refusal is logged and the records retained; cancellation is not caught
                // and propagates.
                BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.invalidated_cleanup_refused", "session-storage", err, "retained");
            }
        }
        try
        {
            // The captured account id may be null when no account was loaded.
            await entitlementCache.InvalidateForAccountAsync(endedAccountId, ct).ConfigureAwait(false);
        }
        catch (Exception err) when (!ct.IsCancellationRequested)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "entitlement.cache_invalidate_refused", "entitlement-cache", err, "retained");
        }
        // Missing when the records were removed or no BAS existed to begin with; otherwise some
        // session is still on disk, so Found.
        SessionStorageStatus = removed || expected[BasKey] == null
            ? StorageReadStatus.Missing
            : StorageReadStatus.Found;
        CurrentState = BravelyAccountManager.State.SignedOut;
        return RestoreResult.SessionInvalidated();
    }

    /// <summary>
    /// Used when a rejected session must end while storage cannot be read: memory is cleared, then
    /// the unavailable result is reported.
    /// </summary>
    private RestoreResult EndRejectedSessionWhileStorageHolds()
    {
        ClearAccountScopedState(removePersistedSession: true);
        return ResolveStorageUnavailable();
    }

    /// <summary>
    /// rollbackRestoredSession drops tokens already restored into memory; unreadable separates
    /// records that were read but could not be used from reads that failed.
    /// </summary>
    private RestoreResult ResolveStorageUnavailable(
        bool rollbackRestoredSession = false, bool unreadable = false)
    {
        // Checked before any state is written, so a superseded operation changes nothing.
        ThrowIfSignedOutSince(operationGeneration);
        if (rollbackRestoredSession)
        {
            cachedBas = null;
            cachedRefreshToken = null;
            hasPersistedSession = false;
        }
        SessionStorageStatus = unreadable
            ? StorageReadStatus.Unreadable
            : StorageReadStatus.Unavailable;
        // Entitlement state is marked unresolved until storage can be read again.
        LastEntitlementReadResolved = false;
        CurrentState = BravelyAccountManager.State.SessionStorageUnavailable;
        ActivationState = global::BravelyAccount.ActivationState.PendingUserAction;
        BravelyLog.Event(logger, BravelyLogLevel.Info, "session_storage_unavailable", new Dictionary<string, string>
        {
            ["reason"] = unreadable ? "unreadable" : "read_failed"
        });
        // The result carries the current Account, which may be null, plus the unreadable flag.
        return RestoreResult.StorageUnavailable(Account) with { StorageUnreadable = unreadable };
    }

    /// <summary>
    /// Unlike ResolveStorageUnavailable, this keeps the current state and tokens and only records
    /// storage as unavailable.
    /// </summary>
    private RestoreResult RetainKnownSessionOnRefusal()
    {
        ThrowIfSignedOutSince(operationGeneration);
        SessionStorageStatus = StorageReadStatus.Unavailable;
        BravelyLog.Event(logger, BravelyLogLevel.Info, "session_storage_unavailable", new Dictionary<string, string>
        {
            ["reason"] = "read_failed_session_retained"
        });
        if (Account is null)
        {
            // With no account in memory there is nothing to retain, so access is reported as
            // unresolved.
            return RestoreResult.NetworkUnavailableNoAccount() with { AccessResolved = false };
        }
        // SignedIn when the manager is currently signed in, otherwise the offline variant, each
        // flagged with whether access is settled.
        return (CurrentState == BravelyAccountManager.State.SignedIn
            ? RestoreResult.SignedIn(Account)
            : RestoreResult.SignedInOffline(Account)) with
        {
            AccessResolved = RestoreAccessResolved
        };
    }

    /// <summary>
    /// BAS is read first; a missing or undecodable BAS yields an empty record without reading
    /// refresh, meta or account.
    /// </summary>
    private async Task<SessionRecords> ReadSessionRecordsAsync(CancellationToken ct)
    {
        var bas = await storage.ReadSecretAsync(BasKey, ct).ConfigureAwait(false);
        if (bas.Status == StorageReadStatus.Unavailable)
        {
            return SetAsideSessionRecords(bas.Unreadable);
        }
        if (bas.Value is null)
        {
            return new SessionRecords(false, null, null, null, null, false, false, false);
        }
        // Bytes that are not valid UTF-8, or decode to whitespace only, count as no session and
        // are logged.
        if (DecodeToken(bas.Value) is null)
        {
            BravelyLog.Event(logger, BravelyLogLevel.Info, "session_storage_undecodable", new Dictionary<string, string>
            {
                ["record"] = "bas"
            });
            return new SessionRecords(false, null, null, null, null, false, false, false);
        }
        var refresh = await storage.ReadSecretAsync(RefreshKey, ct).ConfigureAwait(false);
        var meta = await storage.ReadSecretAsync(SessionMetaKey, ct).ConfigureAwait(false);
        if (refresh.Status == StorageReadStatus.Unavailable || meta.Status == StorageReadStatus.Unavailable)
        {
            // Reported as unreadable only when both reads are; any other mix is the plain
            // unavailable case.
            return SetAsideSessionRecords(refresh.Unreadable && meta.Unreadable);
        }
        SessionMeta? sessionMeta = null;
        if (meta.Value is { } metaBytes)
        {
            try
            {
                sessionMeta = JsonSerializer.Deserialize(metaBytes, AccountJsonContext.Default.SessionMeta);
            }
            catch (JsonException)
            {
                // Corrupt stamp: treat as unknown.
            }
        }

        // An account read failure does not fail the whole read; the account is flagged as
        // repairable instead.
        var accountRead = await storage.ReadSecretAsync(AccountKey, ct).ConfigureAwait(false);
        var accountRepairable = accountRead.Status == StorageReadStatus.Unavailable;
        BravelyAccount? account = null;
        if (!accountRepairable && accountRead.Value is { } accountBytes)
        {
            try
            {
                account = JsonSerializer.Deserialize(accountBytes, AccountJsonContext.Default.BravelyAccount);
            }
            catch (JsonException)
            {
                // Corrupt cached account is a cache miss, not a crash.
            }

            // An account with a null or empty id is discarded and flagged repairable, the same as
            // corrupt JSON.
            if (account is null || string.IsNullOrEmpty(account.BravelyAccountId))
            {
                account = null;
                accountRepairable = true;
            }
        }

        // BAS is passed as raw bytes, while the refresh token is decoded and may be null if its
        // bytes are invalid.
        return new SessionRecords(
            false,
            bas.Value,
            DecodeToken(refresh.Value),
            sessionMeta,
            account,
            AccountUnavailable: accountRepairable,
            AccountUnreadable: accountRead.Unreadable);
    }

    /// <summary>
    /// Strict UTF-8 decode: invalid bytes throw and map to null, and a whitespace-only token is
    /// also null, so callers get either a usable token or null.
    /// </summary>
    private static string? DecodeToken(byte[]? bytes)
    {
        if (bytes is null)
        {
            return null;
        }
        try
        {
            var token = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a claim record so that only one instance redeems a given refresh token. It returns
    /// HeldElsewhere only for an existing claim on the same fingerprint, by another owner, younger
    /// than RotationClaimLifetime, whose owner is still alive; stale, own, corrupt or other-token
    /// claims are overwritten.
    /// </summary>
    private async Task<(ClaimResult Result, byte[]? Claim)> TryClaimRotationAsync(
        string token, CancellationToken ct)
    {
        var current = await storage.ReadSecretAsync(RotationClaimKey, ct).ConfigureAwait(false);
        if (current.Status == StorageReadStatus.Unavailable)
        {
            return (ClaimResult.Unavailable, null);
        }
        // The claim stores the fingerprint, not the token itself.
        var fingerprint = RotationFingerprint(token);
        var now = AccessClock.GetUtcNow();

        if (current.Value is { } held)
        {
            var existing = ParseRotationClaim(held);
            if (existing is not null
                && string.Equals(existing.Token, fingerprint, StringComparison.Ordinal)
                && !string.Equals(existing.Owner, rotationClaimOwner, StringComparison.Ordinal)
                && now - existing.At < RotationClaimLifetime
                && ClaimOwnerIsAlive(existing))
            {
                // A sibling instance is mid-redemption.
                return (ClaimResult.HeldElsewhere, null);
            }
        }

        // Process id and start ticks let other instances check whether this owner is still alive.
        var mine = JsonSerializer.SerializeToUtf8Bytes(new RotationClaim
        {
            Token = fingerprint,
            Owner = rotationClaimOwner,
            Pid = Environment.ProcessId,
            Started = ProcessStartTicks,
            At = now
        }, AccountJsonContext.Default.RotationClaim);
        try
        {
            // The expected value is the claim just read, possibly null; if another instance wrote
            // a claim in between, the update returns false and this caller yields with
            // HeldElsewhere.
            var wrote = await storage.TryCompareAndUpdateAsync(
                new Dictionary<string, byte[]?> { [RotationClaimKey] = current.Value },
                new[] { new KeyValuePair<string, byte[]?>(RotationClaimKey, mine) },
                ct).ConfigureAwait(false);
            return wrote ? (ClaimResult.Claimed, mine) : (ClaimResult.HeldElsewhere, null);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return (ClaimResult.Unavailable, null);
        }
    }

    /// <summary>
    /// Compares against the exact claim bytes so a newer claim by someone else is not deleted;
    /// CancellationToken.None lets release run after the caller has cancelled.
    /// </summary>
    private async Task ReleaseRotationClaimAsync(byte[] claim)
    {
        try
        {
            await storage.TryCompareAndUpdateAsync(
                new Dictionary<string, byte[]?> { [RotationClaimKey] = claim },
                new[] { new KeyValuePair<string, byte[]?>(RotationClaimKey, null) },
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception err)
        {
            // Unreleasable: the claim expires by recorded time on its own.
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.rotation_claim_retained", "session-storage", err, "expires_with_owner");
        }
    }

    /// <summary>
    /// A corrupt claim parses to null, which TryClaimRotationAsync treats as no claim and
    /// overwrites.
    /// </summary>
    private static RotationClaim? ParseRotationClaim(byte[] bytes)
    {
        try
        {
            return JsonSerializer.Deserialize(bytes, AccountJsonContext.Default.RotationClaim);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same process: alive only if the start ticks match. Other process: a missing pid
    /// (ArgumentException) is dead, while any other lookup or StartTime failure counts as alive, so
    /// an unverifiable owner is waited out until the lifetime expires.
    /// </summary>
    private static bool ClaimOwnerIsAlive(RotationClaim claim)
    {
        if (claim.Pid == Environment.ProcessId)
        {
            return claim.Started == ProcessStartTicks;
        }
        try
        {
            // Another instance: it is settling a real rotation only while its
            // process (with the same start instant, so never a recycled PID)
            // is alive. Unverifiable ownership must WAIT, not steal — after
            // the lifetime bound the claim expires by recorded time on its own.
            using var process = Process.GetProcessById(claim.Pid);
            try
            {
                return process.StartTime.ToUniversalTime().Ticks == claim.Started;
            }
            catch (Exception)
            {
                return true;
            }
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Start instant of this process in UTC ticks, stamped into claims and compared in
    /// ClaimOwnerIsAlive.
    /// </summary>
    private static long ReadProcessStartTicks()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.StartTime.ToUniversalTime().Ticks;
        }
        catch (Exception)
        {
            // 0 is the instant's MinValue; a probed session can never coincide.
            return 0;
        }
    }

    /// <summary>
    /// Called after a refresh with usedToken was rejected. If storage still holds that refresh
    /// token and the cached BAS, no one rotated and the session is invalidated; otherwise another
    /// instance wrote a successor, which is adopted.
    /// </summary>
    private async Task<SessionRefreshOutcome> TryAdoptConcurrentlyRotatedSessionAsync(string usedToken, CancellationToken ct)
    {
        var durable = await ReadDurableRevisionAsync(ct).ConfigureAwait(false);
        if (durable is null)
        {
            return SessionRefreshOutcome.RejectedWhileStorageUnavailable;
        }
        if (SecretFileIo.Equal(durable[RefreshKey], Encoding.UTF8.GetBytes(usedToken))
            && SecretFileIo.Equal(durable[BasKey], cachedBas is null ? null : Encoding.UTF8.GetBytes(cachedBas)))
        {
            return SessionRefreshOutcome.Invalidated;
        }

        var outcome = await AdoptDurableSessionAsync(ct).ConfigureAwait(false);
        return outcome == SessionRefreshOutcome.StorageUnavailable
            ? SessionRefreshOutcome.RejectedWhileStorageUnavailable
            : outcome;
    }

    /// <summary>
    /// True when a tombstone appeared or changed between the two snapshots, or BAS went from
    /// present to absent. Example: tombstone null before and bytes after gives true. Both
    /// dictionaries must contain both keys, or the indexer throws.
    /// </summary>
    private static bool SignedOutSince(
        Dictionary<string, byte[]?> before,
        Dictionary<string, byte[]?> after)
        => (after[SignOutTombstoneKey] is not null
            && !SecretFileIo.Equal(before[SignOutTombstoneKey], after[SignOutTombstoneKey]))
        || (before[BasKey] is not null && after[BasKey] is null);

    /// <summary>
    /// Missing records are stored as null, so a non-null result always holds all three keys; any
    /// unavailable read returns null.
    /// </summary>
    private async Task<Dictionary<string, byte[]?>?> ReadDurableRevisionAsync(CancellationToken ct)
    {
        var revision = new Dictionary<string, byte[]?>(StringComparer.Ordinal);
        foreach (var key in new[] { BasKey, RefreshKey, SignOutTombstoneKey })
        {
            var read = await storage.ReadSecretAsync(key, ct).ConfigureAwait(false);
            if (read.Status == StorageReadStatus.Unavailable)
            {
                return null;
            }
            revision[key] = read.Value;
        }
        return revision;
    }

    /// <summary>
    /// Reads the durable session another writer left and makes it the in-memory session after the
    /// server confirms it with whoami.
    /// </summary>
    private async Task<SessionRefreshOutcome> AdoptDurableSessionAsync(CancellationToken ct)
    {
        var bas = await storage.ReadSecretAsync(BasKey, ct).ConfigureAwait(false);
        var refresh = await storage.ReadSecretAsync(RefreshKey, ct).ConfigureAwait(false);
        var tombstone = await storage.ReadSecretAsync(SignOutTombstoneKey, ct).ConfigureAwait(false);
        if (bas.Status == StorageReadStatus.Unavailable
            || refresh.Status == StorageReadStatus.Unavailable
            || tombstone.Status == StorageReadStatus.Unavailable)
        {
            return SessionRefreshOutcome.StorageUnavailable;
        }
        var storedBas = DecodeToken(bas.Value);
        // A tombstone or no decodable BAS means storage holds a sign-out, so this instance signs
        // out locally and reports SessionChanged.
        if (tombstone.Value is not null || storedBas is null)
        {
            ClearAccountScopedState(removePersistedSession: true);
            SessionStorageStatus = StorageReadStatus.Missing;
            CurrentState = BravelyAccountManager.State.SignedOut;
            return SessionRefreshOutcome.SessionChanged;
        }
        // A stored token this process already ended is treated as residue: cleanup runs again and
        // StorageUnavailable is reported instead of adopting it.
        if (IsEndedToken(storedBas) || IsEndedToken(DecodeToken(refresh.Value)))
        {
            // A deferred write restored the session this process is actively
            // ending. Remove it and keep this generation signed out.
            await FinishSignOutCleanupAsync(
                cachedBas is null && pendingSession is null,
                StorageTimeout, ct).ConfigureAwait(false);
            return SessionRefreshOutcome.StorageUnavailable;
        }

        try
        {
            // whoami both validates the stored BAS and returns its account; a different account id
            // clears account-scoped state before the swap.
            var whoami = await authClient.WhoamiAsync(storedBas, ct).ConfigureAwait(false);
            if (!string.Equals(whoami.BravelyAccountId, Account?.BravelyAccountId, StringComparison.Ordinal))
            {
                ClearAccountScopedState(removePersistedSession: true);
            }
            bool changed;
            // The generation check and the token swap share one lock, so a sign-out cannot slip
            // between them; pending-session fields and the signed-out flag are reset with it.
            lock (sessionStateLock)
            {
                ThrowIfSignedOutSince(operationGeneration);
                cachedBas = storedBas;
                cachedRefreshToken = DecodeToken(refresh.Value);
                pendingSession = null;
                pendingSessionExpected = null;
                hasPersistedSession = true;
                signedOutInProcess = false;
                changed = !EqualityComparer<BravelyAccount?>.Default.Equals(account, whoami);
                account = whoami;
            }
            // The property-change notification is raised outside the lock.
            if (changed)
            {
                OnPropertyChanged(nameof(Account));
            }
            SessionStorageStatus = StorageReadStatus.Found;
            BravelyLog.Event(logger, BravelyLogLevel.Info, "session.refresh_race_adopted",
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["endpoint"] = "/api/app-sessions/refresh"
                });
            return SessionRefreshOutcome.Refreshed;
        }
        catch (Exception ex) when (ex is not SessionEndedBySignOutException && !ct.IsCancellationRequested)
        {
            return SessionRefreshOutcome.StorageUnavailable;
        }
    }

    // Best-effort background rotation; failures are logged, never thrown.
    private async Task ProactiveRefreshInBackgroundAsync()
    {
        try
        {
            // The generation captured here ties the entered operation to the matching
            // EndSessionOperationAsync call.
            var opGen = SignOutGenerationNow;
            if (!await TryEnterSessionOperationAsync(
                opGen, CancellationToken.None, "proactive_refresh",
                null).ConfigureAwait(false))
            {
                return;
            }
            try
            {
                // Skipped when either token is absent in memory.
                if (cachedRefreshToken is { } && cachedBas is { })
                {
                    var outcome = await TryRefreshSessionCoreAsync(
                        CancellationToken.None).ConfigureAwait(false);
                    // These outcomes are only logged; this background path does not sign out.
                    if (outcome is SessionRefreshOutcome.Invalidated
                        or SessionRefreshOutcome.RejectedWhileStorageUnavailable)
                    {
                        // Not proof of revocation: deferred to the next launch.
                        BravelyLog.Event(logger, BravelyLogLevel.Warning, "session.proactive_refresh_invalidated",
                            new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["endpoint"] = "/api/app-sessions/refresh",
                                ["note"] = "deferred_to_next_launch"
                            });
                    }
                }
            }
            finally
            {
                // Runs in finally so the operation entered above always ends, for the same
                // generation.
                await EndSessionOperationAsync(opGen).ConfigureAwait(false);
            }
        }
        catch (SessionEndedBySignOutException)
        {
            // A newer generation owns this chain. This old task must not log or mutate.
        }
        catch (Exception ex)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Warning, "session.proactive_refresh_failed", "/api/app-sessions/refresh", ex, "background");
        }
    }

    /// <summary>
    /// Both classifiers return false when the caller's token is cancelled, so a cancellation
    /// surfacing as TaskCanceledException is not mistaken for a network failure.
    /// </summary>
    private static bool IsTransientNetworkFailure(Exception ex, CancellationToken ct)
        => !ct.IsCancellationRequested
           && ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException;

    /// <summary>
    /// Like IsTransientNetworkFailure, but BravelyApiException also keeps the session.
    /// </summary>
    private static bool IsRetainSessionFailure(Exception ex, CancellationToken ct)
        => !ct.IsCancellationRequested
           && ex is BravelyApiException or HttpRequestException or TaskCanceledException
               or System.Net.Sockets.SocketException;

    /// <summary>
    /// Same work as SignOutWithResultAsync with the result discarded.
    /// </summary>
    public Task SignOutAsync(CancellationToken ct = default)
        => SignOutWithResultAsync(ct);

    /// <summary>
    /// Immediately ends the active in-memory session, then finishes tombstone
    /// and storage cleanup independently of the caller's lifetime. Timeout
    /// returns without proving storage cleanup.
    /// </summary>
    public async Task<SignOutResult> SignOutWithResultAsync(CancellationToken ct = default)
    {
        EndSessionForSignOut();
        // Stored under the lock so the running cleanup task is reachable from the rest of the
        // class.
        var durableTask = FinishSignOutDurablyAsync();
        lock (sessionStateLock)
        {
            signOutDurableTask = durableTask;
        }

        try
        {
            // Waits at most StorageTimeout on StorageClock; a timeout returns an empty result and
            // caller cancellation throws, while the cleanup task keeps running in both cases.
            return await durableTask
                .WaitAsync(StorageTimeout, StorageClock, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return new SignOutResult();
        }
    }

    private async Task<SignOutResult> FinishSignOutDurablyAsync()
    {
        // Yields at once, so no cleanup work runs synchronously inside SignOutWithResultAsync
        // before the task is stored.
        await Task.Yield();
        try
        {
            // A tombstone is allowed only while no session has been restored since sign-out;
            // CancellationToken.None detaches cleanup from the caller.
            return await FinishSignOutCleanupAsync(
                IsKnownSignedOut, StorageTimeout, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception err)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.sign_out_cleanup_failed", "session-storage", err, "retry_pending");
            // A throwing storage/log failure must not become an unobserved task
            // fault. Keep the pass pending and exceptionless for the retry.
            return new SignOutResult();
        }
    }

    private void EndSessionForSignOut()
    {
        string? localBas;
        string? localRefresh;
        string? pendingSessionToken;
        string? pendingRefreshToken;
        lock (sessionStateLock)
        {
            // The generation bump and the token capture share one lock, so they describe the same
            // moment.
            Interlocked.Increment(ref signOutGeneration);
            localBas = cachedBas;
            localRefresh = cachedRefreshToken;
            pendingSessionToken = pendingSession?.Token;
            pendingRefreshToken = pendingSession?.RefreshToken;
            var currentAccountId = account?.BravelyAccountId;
            signedOutInProcess = true;
            signOutCleanupPending = true;
            // Cold means no session was in memory at sign-out; cleanup then treats whatever
            // session is on disk as ended.
            endedSessionWasCold = localBas is null && pendingSessionToken is null;
            // The previous cache account id is kept when no account is loaded now.
            if (currentAccountId is not null)
            {
                signOutCacheAccountId = currentAccountId;
            }
        }
        // Fingerprints let later passes recognize these tokens if a deferred write restores them.
        RememberEndedTokens(localBas, localRefresh, pendingSessionToken, pendingRefreshToken);
        ClearAccountScopedState(removePersistedSession: true);
        CurrentState = BravelyAccountManager.State.SignedOut;
        ActivationState = global::BravelyAccount.ActivationState.PendingUserAction;
        SessionStorageStatus = StorageReadStatus.Missing;
    }

    /// <summary>
    /// Null, empty and already-known tokens are skipped. The list is bounded: once the count
    /// exceeds EndedTokenLimit, the oldest entry at index 0 is dropped.
    /// </summary>
    private void RememberEndedTokens(params string?[] tokens)
    {
        foreach (var token in tokens)
        {
            if (string.IsNullOrEmpty(token))
            {
                continue;
            }
            var fingerprint = RotationFingerprint(token);
            lock (sessionStateLock)
            {
                if (endedTokenFingerprints.Contains(fingerprint))
                {
                    continue;
                }
                endedTokenFingerprints.Add(fingerprint);
                if (endedTokenFingerprints.Count > EndedTokenLimit)
                {
                    endedTokenFingerprints.RemoveAt(0);
                }
            }
        }
    }

    private bool IsEndedToken(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }
        var fingerprint = RotationFingerprint(token);
        lock (sessionStateLock)
        {
            return endedTokenFingerprints.Contains(fingerprint);
        }
    }

    /// <summary>
    /// True only while signed out in process with no session restored or pending since.
    /// </summary>
    private bool IsKnownSignedOut
    {
        get { lock (sessionStateLock) return signedOutInProcess && cachedBas is null && pendingSession is null; }
    }

    private bool SignOutCleanupPending
    {
        get { lock (sessionStateLock) return signOutCleanupPending; }
    }

    /// <summary>
    /// Tombstone first, then session records, then the account cache. If the gate is not acquired
    /// within gateWait, an empty result returns without touching the pending flag.
    /// </summary>
    private async Task<SignOutResult> FinishSignOutCleanupAsync(
        bool allowTombstone, TimeSpan gateWait, CancellationToken ct)
    {
        if (!await WaitOnStorageClockAsync(signOutCleanupGate, gateWait, CancellationToken.None)
            .ConfigureAwait(false))
        {
            return new SignOutResult();
        }
        try
        {
            byte[]? tombstone = allowTombstone
                ? await TryWriteSignOutTombstoneAsync(ct).ConfigureAwait(false)
                : null;
            var allGone = await TryRemoveEndedSessionRecordsAsync(ct).ConfigureAwait(false);
            var cacheGone = await TryClearEndedAccountCacheAsync(ct).ConfigureAwait(false);
            var result = new SignOutResult
            {
                StorageCleared = allGone && cacheGone,
                DurablySignedOut = tombstone is not null
            };
            bool pending;
            lock (sessionStateLock)
            {
                // Pending when storage is not cleared, or a tombstone was wanted but not written.
                // Example: allowTombstone false with storage cleared leaves nothing pending.
                pending = !result.StorageCleared
                    || (!result.DurablySignedOut && allowTombstone);
                signOutCleanupPending = pending;
            }
            if (pending)
            {
                BravelyLog.Event(logger, BravelyLogLevel.Info, "session.sign_out_cleanup_deferred",
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["durable"] = result.DurablySignedOut ? "true" : "false"
                    });
                // Storage ownership must not depend on another public API call.
                ScheduleSignOutRetry();
            }
            return result;
        }
        finally
        {
            // Released in finally so a throwing pass cannot block later passes.
            signOutCleanupGate.Release();
        }
    }

    /// <summary>
    /// Removes only records that hold an ended session, then re-reads all four keys and returns
    /// true only if every one is Missing.
    /// </summary>
    private async Task<bool> TryRemoveEndedSessionRecordsAsync(CancellationToken ct)
    {
        var keys = new[] { BasKey, RefreshKey, SessionMetaKey, AccountKey };
        bool cold;
        lock (sessionStateLock)
        {
            cold = endedSessionWasCold && signedOutInProcess;
        }

        // A record holds an ended session when it decodes to a token that is either remembered as
        // ended or, in the cold case, any token at all.
        bool HoldsEndedSession(StorageReadResult read)
            => DecodeToken(read.Value) is { } token && (cold || IsEndedToken(token));

        try
        {
            var reads = new Dictionary<string, StorageReadResult>(StringComparer.Ordinal);
            foreach (var key in keys)
            {
                reads[key] = await storage.ReadSecretAsync(key, ct).ConfigureAwait(false);
            }
            // In the cold case the on-disk tokens are learned as ended and the cold flag cleared,
            // so later passes rely on fingerprints only; this pass keeps using its local cold
            // value.
            if (cold && reads[BasKey].Status != StorageReadStatus.Unavailable
                && reads[RefreshKey].Status != StorageReadStatus.Unavailable)
            {
                RememberEndedTokens(
                    DecodeToken(reads[BasKey].Value),
                    DecodeToken(reads[RefreshKey].Value));
                lock (sessionStateLock)
                {
                    endedSessionWasCold = false;
                }
            }
            var basPresent = HoldsEndedSession(reads[BasKey]);
            var removals = new List<KeyValuePair<string, byte[]?>>();
            var expected = new Dictionary<string, byte[]?>(StringComparer.Ordinal);
            foreach (var key in keys)
            {
                var read = reads[key];
                // Unavailable keys stay out of both the expected snapshot and the removals.
                if (read.Status == StorageReadStatus.Unavailable)
                {
                    continue;
                }
                expected[key] = read.Value;
                if (read.Status == StorageReadStatus.Found)
                {
                    // Meta and account records are removed together with an ended BAS, since they
                    // carry no token of their own.
                    var containsEndedToken = key is BasKey or RefreshKey
                        ? HoldsEndedSession(read)
                        : basPresent;
                    if (containsEndedToken)
                    {
                        removals.Add(new KeyValuePair<string, byte[]?>(key, null));
                    }
                }
            }
            if (removals.Count > 0)
            {
                // Never overwrite a tombstone or complete successor revision with
                // the delete we computed before. The next pass reads the current
                // revision and removes only genuine pre-tombstone residue.
                try
                {
                    await storage.TryCompareAndUpdateAsync(expected, removals, ct).ConfigureAwait(false);
                }
                catch (Exception err) when (!ct.IsCancellationRequested)
                {
                    BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.sign_out_cleanup_refused", "session-storage", err, "tombstone_guarded");
                }
            }
            // Any key not Missing, including a successor session from another instance or a failed
            // read, keeps cleanup pending.
            foreach (var key in keys)
            {
                if ((await storage.ReadSecretAsync(key, ct).ConfigureAwait(false)).Status != StorageReadStatus.Missing)
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception err) when (!ct.IsCancellationRequested)
        {
            // Best effort: the in-memory session is already ended; cleanup stays pending.
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "session.sign_out_cleanup_refused", "session-storage", err, "tombstone_guarded");
            // False here keeps signOutCleanupPending set, so the retry pass runs again.
            return false;
        }
    }
}
