/*
 * Restores a signed-in session, either offline from stored records or online, and fetches
 * entitlements from the auth client. A fetched answer is applied only while the session epoch
 * captured before the request still matches. Session fields such as sessionEpoch, cachedBas,
 * account, activationState and currentState are read or written under sessionStateLock, and
 * property-change notifications are raised after that lock is released. HasEntitlementAsync is the
 * public gate: it may restore, revalidate, fetch or reconcile before checking the lookup key.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BravelyAccount.Internal;

namespace BravelyAccount;

public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    /// <summary>
    /// Static and given the manager as self; coldRestore selects whether the in-memory account may
    /// stand in for a missing stored one.
    /// </summary>
    private static async Task<RestoreResult> FinishRestoringSessionAsync(
        BravelyAccountManager self,
        SessionRecords records,
        bool coldRestore,
        CancellationToken ct)
    {
        // Unreadable account storage rolls back the restored session on a cold restore, but a warm
        // restore keeps the session already known.
        if (records.AccountUnavailable)
        {
            return coldRestore
                ? self.ResolveStorageUnavailable(rollbackRestoredSession: true, records.AccountUnreadable)
                : self.RetainKnownSessionOnRefusal();
        }
        BravelyAccount? account = records.Account;
        // A cold restore has no earlier account to fall back on, so a missing stored account stays
        // null there.
        if (account is null) account = coldRestore ? null : self.Account;

        // Without any account, activation advances through EntitlementCheckFailure and the result
        // reports access as unresolved.
        if (account is null)
        {
            self.SetActivationForOperation(self.stateMachine.Next(self.ActivationState, ActivationEvent.EntitlementCheckFailure));
            self.SetStateForOperation(State.SignedInOffline);
            return RestoreResult.NetworkUnavailableNoAccount() with { AccessResolved = false };
        }
        self.SetAccountForOperation(account);
        // Intro-eligibility history is loaded for this account before cached entitlements are
        // served from it.
        await self.introEligibilityHistory.LoadAsync(account.BravelyAccountId, ct).ConfigureAwait(false);
        await self.TryServeCachedEntitlementsAsync(ct).ConfigureAwait(false);
        self.SetActivationForOperation(ActivationState.EntitlementCachedValid);
        self.SetStateForOperation(State.SignedInOffline);
        self.FlushJourneyWhenBearerAvailable();
        // Checked after all awaits so that a sign-out since operationGeneration stops a signed-in
        // result from being returned.
        self.ThrowIfSignedOutSince(self.operationGeneration);
        return RestoreResult.SignedInOffline(account) with { AccessResolved = self.RestoreAccessResolved };
    }

    /// <summary>
    /// Online counterpart of the offline finish: moves the state to SignedIn, then resolves
    /// entitlements.
    /// </summary>
    private async Task<RestoreResult> ResolveOnlineRestoreAsync(CancellationToken ct)
    {
        SetActivationForOperation(stateMachine.Next(ActivationState, ActivationEvent.BasFound));
        SetStateForOperation(State.SignedIn);
        await ResolveEntitlementsForRestoreAsync(ct).ConfigureAwait(false);
        ThrowIfSignedOutSince(operationGeneration);
        return RestoreResult.SignedIn(Account) with { AccessResolved = RestoreAccessResolved };
    }

    private async Task<ActivationPollRead> FetchAndApplyEntitlementReadAsync(
        CancellationToken ct,
        IdentityRequestClass requestClass,
        bool bypassServerCache,
        bool bypassOnce,
        bool activationPoll)
    {
        long epoch;
        string? bearer;
        string? accountId;
        // Epoch, bearer and account id are captured together so that all three describe the same
        // session.
        lock (sessionStateLock)
        {
            epoch = sessionEpoch;
            bearer = cachedBas;
            accountId = account?.BravelyAccountId;
        }
        if (bearer is null || IsDisposed) { return StaleAnswer(); }

        var snapshot = await authClient.GetEntitlementsAsync(bearer, ct, requestClass, bypassServerCache, bypassOnce, activationPoll).ConfigureAwait(false);
        // Any change of epoch during the request means another session replaced this one, so the
        // answer is dropped.
        if (epoch != CurrentEpoch) { return StaleAnswer(); }
        // An answer for a different account is logged and dropped rather than applied to this
        // session.
        if (accountId is not null && !string.Equals(snapshot.BravelyAccountId, accountId, StringComparison.Ordinal))
        {
            BravelyLog.Event(logger, BravelyLogLevel.Warning, "entitlement.answer_account_mismatch",
                new Dictionary<string, string>(StringComparer.Ordinal) { ["endpoint"] = "/api/entitlements" });
            return StaleAnswer();
        }

        var now = AccessClock.GetUtcNow();
        var trial = ResolveTrial(Trial, snapshot.Trial, snapshot.FetchedAt, DateTimeOffset.UtcNow);
        // Records whether the account holds an active paid-store subscription that includes the
        // "<AppSlug>_pro" entitlement; the match ignores case, so with AppSlug "notes" the
        // entitlement "Notes_Pro" also counts.
        await introEligibilityHistory.ObserveAsync(
            accountId,
            (snapshot.Subscription?.Active ?? false)
                && IsPaidStore(snapshot.Subscription!.Platform)
                && snapshot.ActiveEntitlements.Contains(config.AppSlug + "_pro", StringComparer.OrdinalIgnoreCase),
            ct).ConfigureAwait(false);

        // The snapshot is stamped with the app slug and the resolved trial, and keeps the current
        // onboarding pass when the server sends none.
        var wire = EntitlementWire.Project(
            snapshot with { AppSlug = config.AppSlug, Trial = trial, OnboardingPass = snapshot.OnboardingPass ?? OnboardingPass },
            now,
            verdict.Current,
            entitlements.FirstOrDefault(e => e.LookupKey == config.AppSlug + "_pro"));
        var granted = wire.Entitlements;
        // If the evidence is refused, nothing is cached and the state is left unchanged.
        if (!ApplyValidatedEvidence(epoch, granted, trial, snapshot.OnboardingPass ?? OnboardingPass, wire.HasPaidMarker, wire.SawTrialsMirror, now, null, out var evidenceEpoch))
        {
            return StaleAnswer();
        }
        await TryCacheSnapshotAsync(epoch, evidenceEpoch, accountId, granted, ct).ConfigureAwait(false);

        // Any granted entitlement yields EntitlementActive; an empty grant yields NoEntitlement.
        var next = granted.Count > 0 ? ActivationState.EntitlementActive : ActivationState.NoEntitlement;
        bool activationChanged;
        bool cameOnline;
        lock (sessionStateLock)
        {
            // The epoch is checked again because caching awaited after the first check.
            if (epoch != sessionEpoch) { return StaleAnswer(); }
            activationChanged = activationState != next;
            activationState = next;
            cameOnline = currentState == State.SignedInOffline;
            // A successful read promotes an offline session to SignedIn.
            if (cameOnline) { currentState = State.SignedIn; }
        }
        if (activationChanged) { OnPropertyChanged(nameof(ActivationState)); }
        if (cameOnline) { OnPropertyChanged(nameof(CurrentState)); }

        var read = ActivationPollRead.Answered(granted) with { ActivationPollLimited = snapshot.ActivationPollLimited };
        // RetryAfter is set only when the poll was limited; a missing server value becomes zero.
        read.RetryAfter = snapshot.ActivationPollLimited ? snapshot.RetryAfter ?? TimeSpan.Zero : TimeSpan.Zero;
        return read;
    }

    /// <summary>
    /// Answers whether the entitlement with the given lookup key is currently usable,
    /// revalidating aged evidence or fetching entitlements first when needed.
    /// </summary>
    public async Task<bool> HasEntitlementAsync(string lookupKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(lookupKey);
        // The storage budget lasts until the method returns, because the using declaration
        // disposes it there.
        using var budget = GateBudget.Enter(StorageTimeout, StorageClock);
        if (IsUnconfirmedStorageHold)
        {
            await RestoreWithResultAsync(ct).ConfigureAwait(false);
        }
        // Aged evidence is revalidated only when a bearer exists; a failed revalidation is logged,
        // and the aged evidence is still judged below.
        if (EvidenceHasAgedOut(AccessClock.GetUtcNow()))
        {
            if (cachedBas is not null)
            {
                try
                {
                    await GetEntitlementsAsync(true, ct, false).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    BravelyLog.Handled(logger, BravelyLogLevel.Info, "entitlement.gate_revalidation_failed", "/api/entitlements", ex, "aged_evidence_holds");
                }
            }
        }
        else if (entitlements.Count == 0)
        {
            // With nothing cached, a fetch is required, and its failures propagate to the caller.
            await GetEntitlementsAsync(false, ct, false).ConfigureAwait(false);
        }
        else
        {
            await ReconcileDurableSessionAsync(ct).ConfigureAwait(false);
        }
        var current = Entitlements;
        // The key counts only while access is usable, so a present but unusable entitlement
        // returns false.
        return AccessState.IsUsable && current.Any(e => e.LookupKey == lookupKey);
    }

    private async Task<(PersistenceOutcome Outcome, long Epoch)> PublishAndPersistSessionAsync(
        BasResponse bas,
        Dictionary<string, byte[]> rotatedFrom,
        CancellationToken ct)
    {
        // Publishing happens first, so the returned epoch identifies the session that the
        // persistence outcome refers to.
        var epoch = PublishSession(bas, true, rotatedFrom, true);
        return (await RetrySessionPersistenceCoreAsync(ct).ConfigureAwait(false), epoch);
    }
}
