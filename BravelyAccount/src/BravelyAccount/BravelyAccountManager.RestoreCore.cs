/*
 * Restores a stored session inside a single-flight gate and decides whether the app ends up signed
 * in, signed out, offline or busy. After the gate is entered, the method works through a fixed
 * order of steps. It first retries any pending session write and finishes any pending sign-out
 * cleanup. It then checks the sign-out tombstone and reads the session records, adopting the
 * stored token into the cached fields under sessionStateLock. Finally it confirms the session with
 * a whoami call, refreshing first when the stored expiry has passed or when whoami answers 401.
 * The flight's Reading flag and the cached session fields are shared with other session operations
 * through that lock, and the gate is released in the finally block.
 */
using System.ComponentModel;
using System.Text;

namespace BravelyAccount;

public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    /// <summary>
    /// Restores the persisted session under the single-flight gate. Returns the busy result when
    /// another session operation already holds the gate.
    /// </summary>
    private async Task<RestoreResult> RestoreCoreAsync(RestoreFlight flight, TimeSpan lockWait)
    {
        // Every awaited step below receives this non-cancelable token, so a restore that has
        // entered the gate runs to one of its results.
        var cancellationToken = CancellationToken.None;
        // The generation is captured once; ThrowIfSignedOutSince compares against it, and the same
        // value releases the gate at the end.
        var generation = flight.Generation;
        // This returns before the try block, so a restore that never got the gate does not call
        // EndSessionOperationAsync.
        if (!await TryEnterSessionOperationAsync(generation, cancellationToken, "restore", lockWait).ConfigureAwait(false))
        {
            return RestoreWhileBusy();
        }

        // Reading is set under the same lock that guards cachedBas, and it is cleared under that
        // lock where the tombstone, a missing token record or the adopted session settle what was
        // read.
        lock (sessionStateLock)
        {
            flight.Reading = true;
        }

        try
        {
            try
            {
                ThrowIfSignedOutSince(generation);
                // A pending session takes priority over storage. Any retry outcome except
                // Superseded resolves as signed in, while Superseded adopts the durable session
                // and maps its outcome.
                if (pendingSession is not null)
                {
                    if (await RetrySessionPersistenceCoreAsync(cancellationToken).ConfigureAwait(false) != PersistenceOutcome.Superseded)
                    {
                        return await ResolveSignedInAfterRefreshAsync(cancellationToken).ConfigureAwait(false);
                    }

                    switch (await AdoptDurableSessionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        case SessionRefreshOutcome.Refreshed:
                            return await ResolveSignedInAfterRefreshAsync(cancellationToken).ConfigureAwait(false);
                        case SessionRefreshOutcome.SessionChanged:
                            return RestoreResult.NoSession();
                        default:
                            return RetainKnownSessionOnRefusal();
                    }
                }

                // This path stays signed out only if the pending cleanup fails to finish durably.
                // For example, when the process is known signed out and cleanup now succeeds, the
                // flag flips to false and the tombstone check runs.
                var remainSignedOut = IsKnownSignedOut && SignOutCleanupPending;
                if (remainSignedOut)
                {
                    var cleanup = await FinishSignOutCleanupAsync(true, TimeSpan.Zero, cancellationToken).ConfigureAwait(false);
                    remainSignedOut = !cleanup.DurablySignedOut;
                }

                if (remainSignedOut)
                {
                    return RemainSignedOut();
                }

                var tombstone = await BravelyStorageExtensions.ReadSecretAsync(storage, SignOutTombstoneKey, cancellationToken).ConfigureAwait(false);
                // When storage can't be read, an existing cached session is kept. Without one, a
                // known sign-out stays signed out and anything else becomes a storage-unavailable
                // result.
                if (tombstone.Status == StorageReadStatus.Unavailable)
                {
                    return cachedBas == null
                        ? IsKnownSignedOut ? RemainSignedOut() : ResolveStorageUnavailable(false, tombstone.Unreadable)
                        : RetainKnownSessionOnRefusal();
                }

                if (tombstone.Value != null)
                {
                    // A durable sign-out was recorded: drop whatever session records remain readable.
                    lock (sessionStateLock)
                    {
                        flight.Reading = false;
                    }

                    if (cachedBas != null)
                    {
                        // Account state is cleared only if a session was cached in memory. The
                        // tombstone path then also removes any session records that are still
                        // readable.
                        ClearAccountScopedState(true);
                    }

                    await TryRemoveReadableSessionRecordsAsync(cancellationToken).ConfigureAwait(false);
                    SessionStorageStatus = StorageReadStatus.Missing;
                    hasPersistedSession = false;
                    ActivationState = stateMachine.Next(global::BravelyAccount.ActivationState.Idle, ActivationEvent.AppLaunchedNoSession, new ActivationContext(false, false));
                    CurrentState = State.SignedOut;
                    return RestoreResult.NoSession();
                }

                var records = await ReadSessionRecordsAsync(cancellationToken).ConfigureAwait(false);
                if (records.Unavailable)
                {
                    return cachedBas == null
                        ? IsKnownSignedOut ? RemainSignedOut() : ResolveStorageUnavailable(false, records.Unreadable)
                        : RetainKnownSessionOnRefusal();
                }

                var basBytes = records.Bas;
                // A missing token record leads to the same signed-out teardown as the tombstone,
                // except that no stored records are removed.
                if (basBytes == null)
                {
                    lock (sessionStateLock)
                    {
                        flight.Reading = false;
                    }

                    if (cachedBas != null)
                    {
                        ClearAccountScopedState(true);
                    }

                    SessionStorageStatus = StorageReadStatus.Missing;
                    hasPersistedSession = false;
                    ActivationState = stateMachine.Next(global::BravelyAccount.ActivationState.Idle, ActivationEvent.AppLaunchedNoSession, new ActivationContext(false, false));
                    CurrentState = State.SignedOut;
                    return RestoreResult.NoSession();
                }

                // Either the decoded access token or the refresh token being ended is enough. With
                // a cached session, cleanup runs with false and the session is kept; without one,
                // cleanup runs with true and the result stays signed out.
                if (IsEndedToken(DecodeToken(basBytes)) || IsEndedToken(records.Refresh))
                {
                    BravelyLog.Event(logger, BravelyLogLevel.Info, "session.ended_session_not_restored", new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["endpoint"] = "session-storage",
                    });
                    var hadSession = cachedBas != null;
                    await FinishSignOutCleanupAsync(!hadSession, StorageTimeout, cancellationToken).ConfigureAwait(false);
                    return hadSession ? RetainKnownSessionOnRefusal() : RemainSignedOut();
                }

                // A stored token that differs from the cached one clears account state with false
                // before the new token replaces it.
                if (cachedBas != null && !string.Equals(cachedBas, Encoding.UTF8.GetString(basBytes), StringComparison.Ordinal))
                {
                    ClearAccountScopedState(false);
                }

                // This value is captured before cachedBas is overwritten. Later, it decides
                // between a storage-unavailable result for a first session and keeping an already
                // known one.
                var firstSession = cachedBas == null;
                var bas = Encoding.UTF8.GetString(basBytes);
                lock (sessionStateLock)
                {
                    // The sign-out check is repeated under the lock just before the cached fields
                    // are written, so nothing awaited since the last check can slip between check
                    // and write.
                    ThrowIfSignedOutSince(generation);
                    flight.Reading = false;
                    cachedBas = bas;
                    cachedRefreshToken = records.Refresh;
                    hasPersistedSession = true;
                    signedOutInProcess = false;
                }

                SessionStorageStatus = StorageReadStatus.Found;
                var meta = records.Meta;
                SetActivationForOperation(stateMachine.Next(global::BravelyAccount.ActivationState.Idle, ActivationEvent.AppLaunched, new ActivationContext(true, false)));
                // An expired stored token is refreshed before whoami. For example, with ExpiresAt
                // at 10:00 and the time now 10:05, this branch runs. Any outcome not listed here
                // falls back to offline resolution.
                if (cachedRefreshToken != null && meta?.ExpiresAt is DateTimeOffset expiresAt && expiresAt <= DateTimeOffset.UtcNow)
                {
                    switch (await TryRefreshSessionCoreAsync(cancellationToken).ConfigureAwait(false))
                    {
                        case SessionRefreshOutcome.Refreshed:
                            return await ResolveSignedInAfterRefreshAsync(cancellationToken).ConfigureAwait(false);
                        case SessionRefreshOutcome.StorageUnavailable:
                            return firstSession ? ResolveStorageUnavailable(true, false) : RetainKnownSessionOnRefusal();
                        case SessionRefreshOutcome.SessionChanged:
                            return RestoreResult.NoSession();
                        case SessionRefreshOutcome.RejectedWhileStorageUnavailable:
                            return EndRejectedSessionWhileStorageHolds();
                        case SessionRefreshOutcome.Invalidated:
                            return await ResolveSessionInvalidatedAsync(cancellationToken).ConfigureAwait(false);
                        default:
                            return await ResolveOfflineAsync(records, firstSession, cancellationToken).ConfigureAwait(false);
                    }
                }

                try
                {
                    // Whoami confirms the token and supplies the account. The account, activation
                    // and state are then set in that order before entitlements are resolved.
                    var account = await authClient.WhoamiAsync(bas, cancellationToken).ConfigureAwait(false);
                    SetAccountForOperation(account);
                    SetActivationForOperation(stateMachine.Next(ActivationState, ActivationEvent.BasFound, null));
                    SetStateForOperation(State.SignedIn);
                    await ResolveEntitlementsForRestoreAsync(cancellationToken).ConfigureAwait(false);
                    // A token due to expire within ProactiveRefreshWindow starts a refresh that is
                    // not awaited, so restore returns without waiting for it.
                    if (cachedRefreshToken != null
                        && meta?.ExpiresAt is DateTimeOffset refreshAt
                        && refreshAt - DateTimeOffset.UtcNow <= ProactiveRefreshWindow)
                    {
                        ProactiveRefreshInBackgroundAsync();
                    }

                    FlushJourneyWhenBearerAvailable();
                    // This is the last sign-out check after all awaits, taken before signed in is
                    // reported.
                    ThrowIfSignedOutSince(generation);
                    return RestoreResult.SignedIn(account) with { AccessResolved = RestoreAccessResolved };
                }
                catch (BravelyApiException ex) when (ex.StatusCode == 401)
                {
                    // A 401 with no refresh token invalidates the session at once. Unlike the
                    // expiry branch above, an unlisted outcome here invalidates, and only
                    // TransportFailure goes offline.
                    if (cachedRefreshToken == null)
                    {
                        return await ResolveSessionInvalidatedAsync(cancellationToken).ConfigureAwait(false);
                    }

                    switch (await TryRefreshSessionCoreAsync(cancellationToken).ConfigureAwait(false))
                    {
                        case SessionRefreshOutcome.Refreshed:
                            return await ResolveSignedInAfterRefreshAsync(cancellationToken).ConfigureAwait(false);
                        case SessionRefreshOutcome.StorageUnavailable:
                            return firstSession ? ResolveStorageUnavailable(true, false) : RetainKnownSessionOnRefusal();
                        case SessionRefreshOutcome.SessionChanged:
                            return RestoreResult.NoSession();
                        case SessionRefreshOutcome.RejectedWhileStorageUnavailable:
                            return EndRejectedSessionWhileStorageHolds();
                        case SessionRefreshOutcome.TransportFailure:
                            return await ResolveOfflineAsync(records, firstSession, cancellationToken).ConfigureAwait(false);
                        default:
                            return await ResolveSessionInvalidatedAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (IsRetainSessionFailure(ex, cancellationToken))
                {
                    return await ResolveOfflineAsync(records, firstSession, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (SessionEndedBySignOutException)
            {
                // A sign-out observed at any point in the restore turns the result into remaining
                // signed out.
                return RemainSignedOut();
            }
        }
        finally
        {
            // The gate is released with the same generation on every path after it was entered,
            // including exceptions that are not caught above.
            await EndSessionOperationAsync(generation).ConfigureAwait(false);
        }
    }
}
