namespace BravelyAccount;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using global::BravelyAccount.Internal;
using global::BravelyAccount.Offer;
using global::BravelyAccount.Onboarding;

public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    // Closure classes of another build of this class: nothing refers to them, so they stay out
    // of the build.
#if BRAVELY_OTHER_VERSION
    private sealed class SignerLoadScope
    {
        public IBravelyStorage bounded;
        public IBravelyStorage keyScope;
        public SignerLoadScope()
        {
        }
        internal Task<DPoPSigner> LoadSigner()
        {
            return DPoPSigner.LoadOrCreateAsync(bounded, keyScope, CancellationToken.None);
        }
    }
    private sealed class JourneyClearScope
    {
        public global::BravelyAccount.Onboarding.BravelyJourney emitter;
        public BravelyAccountManager.ak outer;
        public Func<Task> clearPending;
        public JourneyClearScope()
        {
        }
        internal void QueueClear()
        {
            outer.bdc.QueueJourneyWork(clearPending ?? (clearPending = new Func<Task>(ClearPending)), false, null);
        }
        internal Task ClearPending()
        {
            return emitter.ClearPendingAsync(outer.bdc.storage, false);
        }
    }
    private sealed class EntitlementKeyMatch
    {
        public string lookupKey;
        public EntitlementKeyMatch()
        {
        }
        internal bool Matches(Entitlement e)
        {
            // The bundle entitlement satisfies any lookup key, provided it is active.
            return (e.Active && (e.LookupKey == lookupKey || e.LookupKey == BundleEntitlementKey));
        }
    }
    private sealed class OfferClaimRun
    {
        public BravelyAccountManager manager;
        public string bas;
        public string accountId;
        public string offerKey;
        public string claimPlatform;
        public string claimInstall;
        public long claimEpoch;
        public CancellationToken ct;
        public (string, string) key;
        public TaskCompletionSource<global::BravelyAccount.Offer.OfferClaimResult> completion;
        public OfferClaimRun()
        {
        }
        internal async Task RunAsync()
        {
            global::BravelyAccount.Offer.OfferClaimResult offerClaimResult;
            try
            {
                offerClaimResult = await manager.ClaimOfferCoreAsync(bas, accountId, offerKey, claimPlatform, claimInstall, claimEpoch, ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                BravelyLog.Handled(manager.logger, BravelyLogLevel.Info, "offer.self_claim_failed", "/api/offers/self-claim", ex, "unavailable");
                // Failures are never thrown to the callers that share this run. The reason records
                // whether the token was cancelled.
                offerClaimResult = global::BravelyAccount.Offer.OfferClaimResult.Unavailable(ct.IsCancellationRequested ? "cancelled" : "unavailable");
            }
            // Removing the entry and completing the task under the same lock lets a concurrent
            // claim for the same key either join this run or start a new one, and never join a
            // finished entry that is about to be removed.
            object obj = manager.offerClaimLock;
            lock (obj)
            {
                manager.offerClaims.Remove(key);
                completion.TrySetResult(offerClaimResult);
            }
        }
    }
    private sealed class EvidenceFold
    {
        public string grantedKey;
        public BravelyAccountManager manager;
        public long epoch;
        public List<Entitlement> folded;
        public long foldAnswer;
        public string foldEnvelope;
        public EvidenceFold()
        {
        }
        internal bool IsOtherKey(Entitlement e)
        {
            return e.LookupKey != grantedKey;
        }
        /// <summary>
        /// The fold is applied only if the evidence validates against the epoch. The live envelope
        /// is noted with the answer produced by that same validation.
        /// </summary>
        internal void ApplyFold()
        {
            long foldedAnswer;
            if (manager.ApplyValidatedEvidence(epoch, folded, manager.Trial, manager.OnboardingPass, manager.HasPaidMarker(folded), manager.HasTrialMirror(folded, manager.Trial), manager.AccessClock.GetUtcNow(), null, out foldedAnswer))
            {
                foldAnswer = foldedAnswer;
                manager.ActivationState = ActivationState.EntitlementFreshValid;
                if (foldEnvelope != null)
                {
                    manager.NoteLiveEnvelope(epoch, foldedAnswer, foldEnvelope!);
                }
            }
        }
    }
    private sealed class SessionCommitScope
    {
        public BravelyAccountManager manager;
        public long generation;
        public SessionCommitScope()
        {
        }
        /// <summary>
        /// Compared with the manager's current sign-out generation. Any sign-out after this scope
        /// was created makes the commit stale.
        /// </summary>
        internal bool IsCurrentGeneration()
        {
            return Interlocked.Read(in manager.signOutGeneration) == generation;
        }
        internal void NoteCommitted()
        {
            manager.NoteSessionCommitted(generation);
        }
    }

#endif

    /// <summary>
    /// Signs in by obtaining a code, exchanging it, persisting the session and then resolving
    /// entitlements. The sign-out generation read at entry fences every later step, so a sign-out
    /// during any await ends this sign-in instead of reinstating a session the user dropped.
    /// </summary>
    private async Task<BravelyAccount> SignInCoreAsync(Func<CancellationToken, Task<SignInCode>> obtainCode, string journeyProvider, Func<Exception, bool> returnsToPriorState, CancellationToken ct)
    {
        long generation = SignOutGenerationNow;
        if (!await TryEnterSessionOperationAsync(generation, ct, "sign_in").ConfigureAwait(false))
        {
            throw new InvalidOperationException("Another sign-in or restore is still in progress.");
        }
        State priorState = CurrentState;
        ActivationState priorActivation = ActivationState;
        try
        {
            try
            {
                SetStateForOperation(State.SigningIn);
                SetActivationForOperation(ActivationState.PendingUserAction);
                Dictionary<string, byte[]> revisionBefore = await ReadDurableRevisionAsync(ct).ConfigureAwait(false);
                SignInCode code = await obtainCode(ct).ConfigureAwait(false);
                ThrowIfSignedOutSince(generation);
                BasResponse response = await authClient.ExchangeAuthCodeAsync(code.Code, code.CodeVerifier, ct, code.RedirectUri, string.IsNullOrWhiteSpace(InstallId) ? null : InstallId).ConfigureAwait(false);
                ThrowIfSignedOutSince(generation);
                // A null revision before the exchange skips this check. Otherwise a change between
                // the two durable reads means a sign-out ran on this device, possibly from another
                // process the generation counter cannot see, so the exchanged session is discarded
                // before it is persisted.
                if (revisionBefore != null)
                {
                    Dictionary<string, byte[]> revisionAfter = await ReadDurableRevisionAsync(ct).ConfigureAwait(false);
                    if (revisionAfter != null && SignedOutSince(revisionBefore, revisionAfter))
                    {
                        BravelyLog.Event(logger, BravelyLogLevel.Info, "session.sign_in_ended_by_sign_out", new Dictionary<string, string>(StringComparer.Ordinal) { ["endpoint"] = "/api/app-sessions/exchange" });
                        throw new InvalidOperationException("A sign-out on this device ended this sign-in before it completed.");
                    }
                }
                long sessionEpoch = await PersistSessionAsync(response, ct).ConfigureAwait(false);
                BravelyAccount account = new BravelyAccount
                {
                    BravelyAccountId = response.BravelyAccountId,
                    Email = response.Email,
                    FetchedAt = DateTimeOffset.UtcNow
                };
                SetAccountForOperation(account);
                await ApplyEntitlementsFromBasAsync(sessionEpoch, response, ct, false).ConfigureAwait(false);
                SetStateForOperation(State.SignedIn);
                // Entitlements that came with the exchange response count as resolved. An empty
                // list may only mean the response carried none, so a confirmation fetch follows.
                // If that fetch fails, other than by cancellation, the state becomes
                // EntitlementUnresolved rather than EntitlementFreshNone.
                bool resolved = response.ActiveEntitlements.Count > 0;
                if (response.ActiveEntitlements.Count == 0)
                {
                    try
                    {
                        await FetchAndApplyEntitlementsAsync(ct, IdentityRequestClass.Confirmation, false, false).ConfigureAwait(false);
                        resolved = true;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        resolved = false;
                    }
                }
                // Checked again after the entitlement fetch and once more before the journey
                // event. A sign-out during either step must not leave activation state or an
                // onboarding event behind.
                ThrowIfSignedOutSince(generation);
                LastEntitlementReadResolved = resolved;
                SetActivationForOperation(!resolved
                    ? ActivationState.EntitlementUnresolved
                    : Entitlements.Count > 0 ? ActivationState.EntitlementFreshValid : ActivationState.EntitlementFreshNone);
                ThrowIfSignedOutSince(generation);
                Journey.EmitSignInCompleted(journeyProvider);
                return account;
            }
            catch (SessionEndedBySignOutException) when (IsDisposed)
            {
                throw new ObjectDisposedException("BravelyAccountManager", "The account manager was disposed before this sign-in completed.");
            }
            catch (SessionEndedBySignOutException)
            {
                BravelyLog.Event(logger, BravelyLogLevel.Info, "session.sign_in_ended_by_sign_out", new Dictionary<string, string>(StringComparer.Ordinal) { ["endpoint"] = "in_process" });
                throw new InvalidOperationException("A sign-out on this device ended this sign-in before it completed.");
            }
            catch (Exception) when (SignOutGenerationNow != generation)
            {
                throw;
            }
            catch (Exception ex) when (returnsToPriorState?.Invoke(ex) ?? false)
            {
                bool restorePrior = priorState is State.SignedIn or State.Refreshing;
                CurrentState = restorePrior ? priorState : State.SignedOut;
                ActivationState = restorePrior ? priorActivation : ActivationState.Unknown;
                throw;
            }
            catch
            {
                CurrentState = State.Failed;
                ActivationState = ActivationState.Failed;
                throw;
            }
        }
        finally
        {
            // Runs on every path, including the early throws above, so the next sign-in or restore
            // can enter.
            await EndSessionOperationAsync(generation).ConfigureAwait(false);
        }
    }
}
