/*
 * Restores the account session through a restore flight that concurrent callers can share, and
 * refreshes the session out of band on a best-effort basis. RestoreAsync joins or starts a flight
 * and waits for its outcome or for a watch on the flight's waited time, whichever comes first. It
 * charges only this call's share of that wait to the caller's gate budget, and falls back to a
 * holding result while the flight still reads. RunRestoreFlightAsync marks the flight as running,
 * clears the stall rerun count unless storage was unavailable, and clears Reading under
 * sessionStateLock. The out-of-band refresh loads a missing refresh token from storage and turns
 * each refresh outcome or failure into a bool.
 */
using System;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace BravelyAccount;

public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
    {
        private enum CacheStanding { NotEvidence, Aged, Fresh }

        private enum ClaimResult { Claimed, HeldElsewhere, Unavailable }

        private enum PersistenceOutcome { Durable, Pending, Superseded }

        private enum SessionRefreshOutcome
        {
            Refreshed,
            Invalidated,
            TransportFailure,
            StorageUnavailable,
            SessionChanged,
            RejectedWhileStorageUnavailable,
        }

        public enum State
        {
            SignedOut,
            SigningIn,
            SignedIn,
            SignedInOffline,
            Failed,
            SessionStorageUnavailable,
            Refreshing,
            /// <summary>
            /// StorageUnavailable shares the underlying value of SessionStorageUnavailable, so the
            /// two names compare equal.
            /// </summary>
            StorageUnavailable = SessionStorageUnavailable,
        }

        public async Task<RestoreResult> RestoreAsync(CancellationToken ct)
        {
            using var budget = GateBudget.Enter(StorageTimeout, StorageClock);

            var standbyGeneration = SignOutGenerationNow;
            var restoreFlight = RunningRestoreFlight.Value;
            // RunRestoreFlightAsync sets this value to the flight it runs, so an unfinished flight
            // seen here means the call comes from inside that flight; awaiting it would wait on
            // itself, so a busy result is returned instead.
            if (restoreFlight != null && restoreFlight.Outcome?.IsCompleted != true)
            {
                return RestoreWhileBusy();
            }

            var flight = JoinOrStartRestoreFlight(standbyGeneration, GateBudget.Limit(SessionLockTimeout));
            // Waited belongs to the flight and can grow through other joiners, so only the delta
            // since this snapshot is charged, in the finally block, even when ct cancels the wait.
            var waitedBefore = flight.Waited.Waited;
            using (var watch = flight.Waited.WatchWaited(GateBudget.Limit(StorageTimeout)))
            {
                try
                {
                    // WhenAny does not throw for a faulted outcome; only ct cancellation throws
                    // here.
                    await Task.WhenAny(flight.Outcome, watch.Reached).WaitAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    GateBudget.Charge(flight.Waited.Waited - waitedBefore);
                }
            }

            RestoreResult result;
            if (flight.Outcome.IsCompleted)
            {
                result = await flight.Outcome.ConfigureAwait(false);
            }
            else
            {
                // The watch reached the storage limit first, so the caller gets a holding result
                // instead of blocking further on the still-reading flight.
                result = HoldWhileRestoreReads(flight);
            }

            return result;
        }

        private async Task<RestoreResult> RunRestoreFlightAsync(RestoreFlight flight, TimeSpan lockWait)
        {
            RunningRestoreFlight.Value = flight;
            using var scope = GateBudget.EnterFlight(flight.Waited);
            try
            {
                var restoreResult = await RestoreCoreAsync(flight, lockWait).ConfigureAwait(false);
                // A restore that ended on unavailable storage leaves the stall rerun counter
                // unchanged; every other outcome resets it to zero.
                if (restoreResult.Outcome != RestoreOutcome.StorageUnavailable)
                {
                    Interlocked.Exchange(ref stallReruns, 0);
                }

                return restoreResult;
            }
            finally
            {
                // Reading is cleared under sessionStateLock on both success and exception.
                lock (sessionStateLock)
                {
                    flight.Reading = false;
                }
            }
        }

        public async Task<bool> TryRefreshSessionOutOfBandAsync(CancellationToken ct)
        {
            try
            {
                // A sign-out after this point surfaces as SessionEndedBySignOutException from
                // ThrowIfSignedOutSince, which the outer catch turns into false.
                var generation = SignOutGenerationNow;
                if (!await TryEnterSessionOperationAsync(generation, ct, "out_of_band_refresh").ConfigureAwait(false))
                {
                    return false;
                }

                try
                {
                    ThrowIfSignedOutSince(generation);
                    if (cachedBas == null)
                    {
                        return false;
                    }

                    if (cachedRefreshToken == null)
                    {
                        var read = await BravelyStorageExtensions.ReadSecretAsync(storage, RefreshKey, ct)
                            .ConfigureAwait(false);
                        if (read.Status == StorageReadStatus.Unavailable)
                        {
                            EndRejectedSessionWhileStorageHolds();
                            return false;
                        }

                        // The generation is checked again under the lock after the awaited read,
                        // so a sign-out during the read keeps the decoded token from being cached.
                        lock (sessionStateLock)
                        {
                            ThrowIfSignedOutSince(generation);
                            cachedRefreshToken = DecodeToken(read.Value);
                        }
                    }

                    // Null here means the storage read yielded no token, which is handled as an
                    // invalidated session.
                    if (cachedRefreshToken == null)
                    {
                        await ResolveSessionInvalidatedAsync(ct).ConfigureAwait(false);
                        return false;
                    }

                    switch (await TryRefreshSessionCoreAsync(ct).ConfigureAwait(false))
                    {
                        case SessionRefreshOutcome.Refreshed:
                            return true;
                        case SessionRefreshOutcome.Invalidated:
                            await ResolveSessionInvalidatedAsync(ct).ConfigureAwait(false);
                            return false;
                        case SessionRefreshOutcome.RejectedWhileStorageUnavailable:
                            EndRejectedSessionWhileStorageHolds();
                            return false;
                        // TransportFailure, StorageUnavailable and SessionChanged leave the
                        // session state untouched and just report false.
                        default:
                            return false;
                    }
                }
                finally
                {
                    // Runs on every path once the operation was entered, including early returns
                    // and exceptions, so the session operation is released.
                    await EndSessionOperationAsync(generation).ConfigureAwait(false);
                }
            }
            catch (SessionEndedBySignOutException)
            {
                // A sign-out during the refresh ends it quietly, without logging.
                return false;
            }
            catch (Exception exception)
            {
                // Any other exception is logged as a handled warning and swallowed, so callers
                // only ever see false.
                BravelyLog.Handled(logger, BravelyLogLevel.Warning,
                    "session.out_of_band_refresh_failed", "/api/app-sessions/refresh", exception, "best_effort");
                return false;
            }
        }
    }
