// Another build's closure classes of this class, moved out of BravelyAccountManager.SignInCore.cs:
// nothing refers to them, so this file stays out of the build.
namespace BravelyAccount;

public sealed partial class BravelyAccountManager
{
    /// <summary>
    /// LoadSigner passes CancellationToken.None, so no caller's cancellation stops the load once
    /// started. Both bounded and keyScope must be set before it runs.
    /// </summary>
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
        /// <summary>
        /// The ClearPending delegate is created on the first call and reused afterwards. The work
        /// is queued with droppable false and no abandon action, so a full queue does not discard
        /// it.
        /// </summary>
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
        /// <summary>
        /// Only active entries match, and they match on either the requested key or
        /// BundleEntitlementKey; an inactive bundle entry never matches.
        /// </summary>
        internal bool Matches(Entitlement e)
        {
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
        /// <summary>
        /// Every failure, cancellation included, becomes an Unavailable result: "cancelled" when ct
        /// was cancelled, otherwise "unavailable". The completion therefore never faults. The entry
        /// is removed from offerClaims and the result set under the same lock, so code holding
        /// offerClaimLock never sees a listed claim that has already finished.
        /// </summary>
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
                offerClaimResult = global::BravelyAccount.Offer.OfferClaimResult.Unavailable(ct.IsCancellationRequested ? "cancelled" : "unavailable");
            }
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
        /// No previousGeneration is passed, so only a changed session epoch or disposal stops the
        /// apply. On success the answer number is kept, the state becomes EntitlementFreshValid,
        /// and the envelope is noted only when present; NoteLiveEnvelope ignores it if a newer
        /// answer was applied meanwhile.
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
        internal bool IsCurrentGeneration()
        {
            // Interlocked.Read gives a whole 64-bit read even on 32-bit platforms. The result is
            // true only while no sign-out has moved signOutGeneration past the captured
            // generation.
            return Interlocked.Read(in manager.signOutGeneration) == generation;
        }
        internal void NoteCommitted()
        {
            manager.NoteSessionCommitted(generation);
        }
    }

}
