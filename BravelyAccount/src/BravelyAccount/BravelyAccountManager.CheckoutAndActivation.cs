using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravelyAccount.Diagnostics;
using BravelyAccount.Internal;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace BravelyAccount;

public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    // Folds a granted offer key into the current entitlements, writes it to
    // the cached snapshot, and refreshes; the fold is applied again after the
    // refresh when the refresh left the answer cache-backed or unresolved.
    private async Task ApplyOfferClaimAsync(
        OfferClaimResult claim,
        long epoch,
        CancellationToken ct)
    {
        string? grantedKey = claim.Entitlement;
        if (grantedKey == null) return;
        string? grantAccount = Account?.BravelyAccountId;

        // The fold drops the revoked marker and any key the granted key supersedes, then appends
        // the grant with no expiry, tagged with OverrideSource.
        List<Entitlement> folded = entitlements
            .Where(e => e.LookupKey != RevokedEntitlementKey
                && !UpgradeSupersession.IsSuperseded(grantedKey!, e.LookupKey))
            .ToList()
            .Append(new Entitlement
            {
                LookupKey = grantedKey!,
                ExpiresAt = null,
                Store = OverrideSource,
            })
            .ToList();
        long foldAnswer = 0;
        string? foldEnvelope = null;
        // Fold records the folded list as a new applied answer and ties it to the envelope written
        // so far; it runs again once the cache write returns an envelope.
        void Fold()
        {
            foldAnswer = NoteApplied(folded, ref lastAppliedAnswer);
            NoteLiveEnvelope(epoch, foldAnswer, foldEnvelope);
        }
        Fold();

        // The granted key rides the cached snapshot too.
        try
        {
            // The snapshot is written only while the session is unchanged and an account is known;
            // a null JKT skips the write.
            string? jkt = epoch == CurrentEpoch && grantAccount != null
                ? await DpopJktAsync(ct).ConfigureAwait(false)
                : null;
            if (jkt != null)
            {
                string edge = await entitlementCache.UpdateSnapshotAsync(
                    folded,
                    jkt,
                    Trial,
                    OnboardingPass,
                    grantAccount!,
                    ct).ConfigureAwait(false);
                foldEnvelope = edge;
                NoteLiveEnvelope(epoch, foldAnswer, foldEnvelope);
            }
        }
        catch (Exception e)
        {
            // A failed cache write is logged at Debug and swallowed; the in-memory fold above
            // stands regardless.
            BravelyLog.Handled(logger, BravelyLogLevel.Debug, "offer.self_claim_cache_write_failed", "/api/offers/self-claim", e, "storage");
        }
        try
        {
            // Cancellation from the refresh propagates, but the finally block still decides
            // whether to re-apply the fold.
            await RefreshAfterGrantAsync(BravelyEntitlementReadKind.Confirmation, ct).ConfigureAwait(false);
        }
        finally
        {
            // Only for the same session and account, and only when the
            // refresh did not produce a resolved live answer.
            if (epoch == CurrentEpoch && cachedBas != null
                && (evidenceFromCache || !LastEntitlementReadResolved)
                && Account?.BravelyAccountId == grantAccount)
            {
                // A cache-backed or unresolved refresh could otherwise replace the fold with a
                // list that lacks the granted key; re-folding keeps the grant visible.
                Fold();
            }
        }
    }

    /// <summary>
    /// Asks the server to mail a download link for the subscriber's account
    /// email. Returns <c>DownloadEmailResult.Unavailable</c> when not signed in.
    /// </summary>
    public async Task<DownloadEmailResult> RequestDownloadEmailAsync(
        string? platform = null,
        string? context = null,
        CrossDeviceTarget target = CrossDeviceTarget.Desktop,
        CancellationToken ct = default)
    {
        if (cachedBas == null) return DownloadEmailResult.Unavailable;
        return await authClient.RequestDownloadEmailAsync(
            cachedBas,
            platform ?? config.Platform,
            context,
            target == CrossDeviceTarget.Mobile ? "mobile" : "desktop",
            ct).ConfigureAwait(false);
    }

    /// <inheritdoc cref="RequestDownloadEmailAsync(string?, string?, CrossDeviceTarget, CancellationToken)"/>
    /// <param name="desktop">The desktop platform to request the link for.</param>
    /// <param name="context">Optional attribution string.</param>
    /// <param name="ct">Cancellation token.</param>
    public Task<DownloadEmailResult> RequestDownloadEmailAsync(
        DesktopPlatform desktop,
        string? context = null,
        CancellationToken ct = default) => RequestDownloadEmailAsync(
            desktop == DesktopPlatform.Unspecified ? config.Platform : desktop.TargetPlatformValue(),
            context,
            CrossDeviceTarget.Desktop,
            ct);

    /// <summary>
    /// Entitlements refresh used as a post-grant confirmation. Only
    /// cancellation propagates; other failures are logged.
    /// </summary>
    private async Task RefreshAfterGrantAsync(
        BravelyEntitlementReadKind kind,
        CancellationToken ct)
    {
        try
        {
            await GetEntitlementsAsync(forceRefresh: true, ct, kind).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "entitlement.post_grant_refresh_failed", "/api/entitlements", ex, kind.ToString());
        }
    }

    /// <summary>
    /// Consumes a one-time desktop sign-in claim token. Requires an active
    /// session.
    /// </summary>
    /// <param name="claimToken">The token carried in the scanned claim link.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<ClaimConsumeResult> ConsumeClaimAsync(
        string claimToken,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(claimToken);
        // The token and epoch are captured together under the lock so the post-await check can
        // detect a sign-out or account switch during the call.
        var (bas, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        var result = await authClient.ConsumeClaimAsync(bas, claimToken, ct)
            .ConfigureAwait(false);
        // A result from a session that has since ended is discarded by throwing rather than being
        // returned against the new session.
        EnsureSameSession(epoch);
        return result;
    }

    /// <summary>
    /// Claims the signed-in account's free app download, then refreshes
    /// entitlements. A failed refresh is logged and does not undo the claim.
    /// Requires an active session.
    /// </summary>
    /// <param name="appSlug">
    /// The app to claim for. <see langword="null"/> or blank (default) =
    /// this session's own <see cref="Configuration.AppSlug"/>.
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<FreeClaimResult> ClaimFreeEntitlementAsync(
        string? appSlug = null,
        CancellationToken ct = default)
    {
        var (bas, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        // Null, empty or whitespace all fall back to the configured slug.
        var slug = string.IsNullOrWhiteSpace(appSlug) ? config.AppSlug : appSlug;

        var wire = await authClient.ClaimFreeEntitlementAsync(bas, slug, ct).ConfigureAwait(false);

        // Refresh so the result carries the granted key; the claim is kept
        // even when this refresh fails.
        IReadOnlyList<Entitlement> refreshed = Array.Empty<Entitlement>();
        try
        {
            // On failure the result carries an empty list.
            refreshed = await FetchAndApplyEntitlementsAsync(
                ct,
                IdentityRequestClass.Confirmation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Warning, "claim.post_grant_refresh_failed", "/api/entitlements", e, "claim_kept");
        }
        // The epoch is checked after the refresh, so a sign-out mid-claim throws even though the
        // server claim succeeded.
        EnsureSameSession(epoch);
        // A missing AlreadyClaimed on the wire is treated as false.
        return FreeClaimResult.Create(wire.Entitlement, wire.AlreadyClaimed ?? false, refreshed);
    }

    /// <summary>The free-download claim policy, fail-safe: any read failure yields
    /// <see cref="ClaimsPolicy.Fallback"/>. Cancellation of <paramref name="ct"/> surfaces.</summary>
    /// <param name="ct">Cancellation token.</param>
    public async Task<ClaimsPolicy> GetClaimsPolicyAsync(CancellationToken ct = default)
    {
        try { return await authClient.GetClaimsPolicyAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "claim.policy_fetch_failed", "/api/claims/policy", e, "unchecked_fallback");
            return ClaimsPolicy.Fallback;
        }
    }

    /// <summary>
    /// Creates a Paddle checkout session for a chosen plan and returns its
    /// checkout URL. Afterwards the caller can wait for the purchase with
    /// <see cref="WaitForActivationAsync(string, CancellationToken)"/>.
    /// </summary>
    /// <remarks>Requires an active session.</remarks>
    /// <param name="plan">The plan to check out.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<string> OpenCheckoutAsync(
        PaddlePlan plan,
        CancellationToken ct = default)
    {
        var (bas, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync first.");
        // The session check runs before the null check on plan, so when signed out the
        // not-signed-in error wins.
        ArgumentNullException.ThrowIfNull(plan);
        var session = await authClient.CreateCheckoutSessionAsync(
            bas,
            plan,
            ct).ConfigureAwait(false);
        EnsureSameSession(epoch);
        // The state is set only after the epoch check, so a checkout from a replaced session does
        // not mark the new one as awaiting activation.
        ActivationState = ActivationState.PostCheckoutActivation;
        // The manager only returns the URL; the caller presents it.
        return session.CheckoutUrl;
    }

    /// <summary>
    /// Creates a subscription-portal session and returns its URL.
    /// </summary>
    /// <remarks>Requires an active session.</remarks>
    /// <param name="ct">Cancellation token.</param>
    public async Task<string> GetSubscriptionPortalUrlAsync(
        CancellationToken ct = default)
    {
        var (bas, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        var session = await authClient.CreateSubscriptionPortalSessionAsync(
            bas,
            ct).ConfigureAwait(false);
        EnsureSameSession(epoch);
        return session.Url;
    }

    /// <summary>
    /// Throws with the caller's message when there is no token; the epoch read here is the one
    /// later compared by EnsureSameSession.
    /// </summary>
    private (string BasToken, long Epoch) RequireSessionIdentity(string notSignedIn)
    {
        lock (sessionStateLock)
        {
            var token = cachedBas;
            if (token == null)
            {
                throw new InvalidOperationException(notSignedIn);
            }
            return (token, sessionEpoch);
        }
    }

    private void EnsureSameSession(long epoch)
    {
        if (epoch != CurrentEpoch)
        {
            throw new InvalidOperationException(
                "The session changed while this request was in flight.");
        }
    }

    /// <summary>
    /// Test hook: the clock the activation poll waits on.
    /// </summary>
    internal TimeProvider? ActivationClock { get; set; }

    /// <summary>
    /// Waits after checkout for the requested entitlement to appear, with
    /// bounded retries and capped backoff.
    /// </summary>
    /// <remarks>
    /// Requires an active session or the cold-storage hold of a restore.
    /// </remarks>
    /// <param name="appProLookupKey">The requested app-Pro lookup key.</param>
    /// <param name="ct">Cancellation token.</param>
    public Task<bool> WaitForActivationAsync(
        string appProLookupKey,
        CancellationToken ct = default) => WaitForActivationAsync(
            appProLookupKey,
            ActivationRequirement.EntitlementKey,
            ct);

    /// <summary>
    /// The requirement-selecting activation poll. The two-argument overload
    /// uses <see cref="ActivationRequirement.EntitlementKey"/>.
    /// </summary>
    /// <param name="requiring">The predicate applied to each poll.</param>
    /// <param name="appProLookupKey">The app-Pro key the requirement reads.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<bool> WaitForActivationAsync(
        string appProLookupKey,
        ActivationRequirement requiring,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(appProLookupKey);
        // Enum.IsDefined rejects values cast from out-of-range integers, which the switch in
        // SettlesActivation would otherwise silently treat as never settling.
        if (!Enum.IsDefined(requiring))
        {
            throw new ArgumentOutOfRangeException(
                nameof(requiring), requiring, "Unknown activation requirement.");
        }
        // Signed in OR in restore's cold-storage hold.
        if (cachedBas == null && !IsColdStorageHold)
        {
            throw new InvalidOperationException(
                "Not signed in. Call SignInAsync or RestoreAsync first.");
        }

        // The linked source stops the poll on either caller cancellation or disposal.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(
            ct, disposing.Token);
        try
        {
            return await PollForActivationAsync(
                appProLookupKey,
                requiring,
                stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (IsDisposed && !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// The pure activation predicate, exposed for testing. Matches the
    /// requested app-Pro key, or a bundle entitlement.
    /// </summary>
    internal static bool SettlesActivation(
        IReadOnlyList<Entitlement> entitlements,
        ActivationRequirement requirement,
        string appProLookupKey,
        AccessStateInputs? evidence)
    {
        bool byOwnKey = entitlements.Any(e =>
            string.Equals(e.LookupKey, appProLookupKey, StringComparison.Ordinal));
        bool byBundle = entitlements.Any(e =>
            string.Equals(e.LookupKey, BundleEntitlementKey, StringComparison.Ordinal));
        switch (requirement)
        {
            case ActivationRequirement.EntitlementKey:
                return byOwnKey || byBundle;
            case ActivationRequirement.Ownership:
                if (byBundle) return true;
                // Ownership with only the app's own key needs live evidence; without evidence it
                // never settles, while a bundle key always does.
                if (byOwnKey && evidence is { } live) return OwnsApp(in live);
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Ownership predicate: entitled, and either a paid marker is present or
    /// no trial clock is running.
    /// </summary>
    internal static bool OwnsApp(in AccessStateInputs inputs)
    {
        AccessState state = AccessState.Derive(in inputs);
        return state.Kind == AccessStateKind.Entitled
            && (inputs.HasPaidEntitlementMarker
                || !TrialClockIsRunning(inputs.Trial, inputs.Now));
    }

    private static bool TrialClockIsRunning(TrialStatus trial, DateTimeOffset now)
    {
        if (trial == null) return false;
        DateTimeOffset expiry;
        // An unknown, inactive trial with no expiry counts as not running; a known-kind trial with
        // no expiry falls through to its Active flag.
        if (trial.KindValue == BravelyTrialKind.None && !trial.Active)
        {
            if (!trial.ExpiresAt.HasValue) return false;
        }
        if (trial.ExpiresAt is { } t) expiry = t;
        else return trial.Active;
        // The expiry instant itself already counts as stopped, e.g. now equal to expiry returns
        // false.
        return now < expiry;
    }

    private AccessStateInputs? EvidenceForActivation(
        ActivationRequirement requirement,
        string appProLookupKey)
    {
        // Evidence is built only for Ownership on this app's own key; the match ignores case, e.g.
        // slug "notes" matches "Notes_PRO".
        if (requirement != ActivationRequirement.Ownership
            || !string.Equals(
                appProLookupKey,
                config.AppSlug + "_pro",
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return BuildAccessInputs();
    }

    private async Task<bool> PollForActivationAsync(
        string appProLookupKey,
        ActivationRequirement requirement,
        CancellationToken ct)
    {
        // Without a configured budget: 30 attempts, 1 s base, 8 s cap, factor 1.5, e.g. delays of
        // 1, 1.5, 2.25 and so on up to 8 s.
        RetryBudget budget = stateMachine.GetRetryBudget(ActivationState.PostCheckoutActivation)
            ?? new RetryBudget(30, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(8), 1.5);
        ActivationState = ActivationState.PostCheckoutActivation;
        // Throttled polls are bounded independently and do not use up attempts.
        int throttledTicks = 0;
        // Throttled replies get their own cap of twice the attempt budget, 60 by default, so a
        // server that keeps throttling still ends the wait.
        int maxThrottledTicks = budget.MaxRetries * 2;
        int attempt = 0;
        while (attempt < budget.MaxRetries)
        {
            ct.ThrowIfCancellationRequested();
            ActivationPollRead answer = await ReadForActivationPollAsync(ct).ConfigureAwait(false);
            // Sign-out during the poll ends it.
            if (cachedBas == null && !IsColdStorageHold)
            {
                break;
            }
            if (answer.Outcome == ActivationPollOutcome.Throttled)
            {
                if (++throttledTicks > maxThrottledTicks) break;
                await Task.Delay(
                    ActivationDelay(budget.BackoffFor(attempt), answer.RetryAfter),
                    ActivationClock,
                    ct).ConfigureAwait(false);
                continue;
            }
            // Only a conclusive read can settle; an inconclusive one uses an attempt and waits.
            if (answer.Outcome == ActivationPollOutcome.Conclusive
                && SettlesActivation(answer.Entitlements, requirement, appProLookupKey,
                    EvidenceForActivation(requirement, appProLookupKey)))
            {
                ActivationState = ActivationState.EntitlementFreshValid;
                return true;
            }
            await Task.Delay(
                ActivationDelay(budget.BackoffFor(attempt), answer.RetryAfter),
                ActivationClock,
                ct).ConfigureAwait(false);
            attempt++;
        }
        // Reached on an exhausted budget, too much throttling, or a sign-out.
        ActivationState = ActivationState.Failed;
        return false;
    }

    /// <summary>
    /// The activation poll's delay: never poll again before
    /// <paramref name="retryAfter"/>.
    /// </summary>
    private static TimeSpan ActivationDelay(TimeSpan cadence, TimeSpan retryAfter)
    {
        // The larger of the two wins, e.g. cadence 2 s with Retry-After 5 s waits 5 s.
        return retryAfter > cadence ? retryAfter : cadence;
    }

    /// <summary>
    /// Compatibility alias for <see cref="WaitForActivationAsync(string, CancellationToken)"/>.
    /// </summary>
    public Task<bool> PollPostCheckoutAsync(
        string expectedLookupKey,
        CancellationToken ct = default) =>
        WaitForActivationAsync(expectedLookupKey, ct);

    private async Task<long> PersistSessionAsync(BasResponse bas, CancellationToken ct)
    {
        // New auth never reads the old account through in-memory cache
        ClearAccountScopedState(clearSessionCaches: false);
        long epoch = PublishSession(bas, keepRefreshToken: false, expected: null);
        await RetrySessionPersistenceCoreAsync(ct).ConfigureAwait(false);
        // A sign-out that raced the disk write aborts the sign-in rather than returning a session
        // that was already ended.
        ThrowIfSignedOutSince(operationGeneration);
        FlushJourneyWhenBearerAvailable();
        return epoch;
    }

    private async Task<(PersistenceOutcome Outcome, long Epoch)> PersistRotationAsync(
        BasResponse bas, Dictionary<string, byte[]?> rotatedFrom, CancellationToken ct)
    {
        long epoch = PublishSession(bas, keepRefreshToken: false, expected: rotatedFrom, savesAfterDisposal: true);
        await RetrySessionPersistenceCoreAsync(ct).ConfigureAwait(false);
        // Superseded means another session is persisted and this one is no longer the pending one.
        return (
            hasPersistedSession && !ReferenceEquals(pendingSession, bas)
                ? PersistenceOutcome.Superseded
                : PersistenceOutcome.Durable,
            epoch);
    }

    private long PublishSession(
        BasResponse bas,
        bool keepRefreshToken,
        Dictionary<string, byte[]?>? expected,
        bool savesAfterDisposal = false)
    {
        var newAccount = new BravelyAccount
        {
            BravelyAccountId = bas.BravelyAccountId,
            Email = bas.Email,
            FetchedAt = AccessClock.GetUtcNow(),
        };
        bool accountChanged;
        long epoch;
        lock (sessionStateLock)
        {
            // A rotation may save after disposal started and only fails on sign-out; every other
            // publish also fails once disposed.
            if (savesAfterDisposal)
            {
                ThrowIfSignedOutOnlySince(operationGeneration);
            }
            else
            {
                ThrowIfSignedOutSince(operationGeneration);
            }
            cachedBas = bas.Token;
            // A response without a refresh token keeps the old one only when the caller asks;
            // otherwise it is cleared.
            cachedRefreshToken = !string.IsNullOrEmpty(bas.RefreshToken)
                ? bas.RefreshToken
                : keepRefreshToken ? cachedRefreshToken : null;
            accountChanged = !EqualityComparer<BravelyAccount?>.Default.Equals(account, newAccount);
            account = newAccount;
            pendingSession = bas;
            pendingSessionExpected = expected;
            // The new session counts as unpersisted until the retry core writes it, so storage
            // status reads Missing meanwhile.
            hasPersistedSession = false;
            signedOutInProcess = false;
            epoch = sessionEpoch;
        }
        if (accountChanged)
        {
            OnPropertyChanged(nameof(Account));
        }
        SessionStorageStatus = StorageReadStatus.Missing;
        return epoch;
    }

    /// <summary>
    /// Retries the session write that failed during sign-in or restore.
    /// Returns whether the session is now persisted with nothing pending.
    /// </summary>
    /// <param name="ct">A cancellation token bounding the retry.</param>
    public async Task<bool> RetrySessionPersistenceAsync(
        CancellationToken ct = default)
    {
        long opGen = SignOutGenerationNow;
        if (!await TryEnterSessionOperationAsync(opGen, ct, "retry_persistence", null).ConfigureAwait(false))
        {
            // When the operation cannot be entered, the answer reflects the current state rather
            // than attempting a write.
            return hasPersistedSession && pendingSession == null;
        }
        try
        {
            PersistenceOutcome outcome = await RetrySessionPersistenceCoreAsync(ct).ConfigureAwait(false);
            if (outcome == PersistenceOutcome.Superseded)
            {
                // When another writer's session won, it is adopted so memory matches what is on
                // disk.
                await AdoptDurableSessionAsync(ct).ConfigureAwait(false);
            }
            return hasPersistedSession && pendingSession == null;
        }
        catch (SessionEndedBySignOutException)
        {
            return false;
        }
        finally
        {
            await EndSessionOperationAsync(opGen).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Used only before a fresh login overwrites the session keys.
    /// </summary>
    private async Task SetAsideUnreadableForSignInAsync(CancellationToken ct)
    {
        IReadOnlyList<string> setAside = (await SetAsideUnreadableAsync(SetAsideOnSignIn, "session", ct).ConfigureAwait(false)).Resolved;
        if (setAside.Count == 0) return;
        // When an unreadable DPoP key was set aside, try to store the
        // process-local key in its place.
        if (setAside.Contains("dpop.key.v1"))
        {
            DPoPSigner? current = signer.Current;
            // Only a process-local key that failed to persist because its stored copy was
            // unreadable is written back into the slot just set aside.
            if (current != null
                && !current.IsPersistent
                && current.PersistenceFailureReason == "key_unreadable")
            {
                try
                {
                    byte[] key = current.ExportPkcs8();
                    // The compare expects the slot to be absent, so a key another process stored
                    // meanwhile is left in place.
                    await StorageTransaction.TryCompareAndUpdateAsync(
                        storage,
                        new Dictionary<string, byte[]?> { ["dpop.key.v1"] = null },
                        [new KeyValuePair<string, byte[]>("dpop.key.v1", key)],
                        ct).ConfigureAwait(false);
                    // The key is marked persisted only when a reread returns the same bytes, so a
                    // lost compare leaves it process-local.
                    if (SecretFileIo.Equal((await storage.ReadSecretAsync("dpop.key.v1", ct).ConfigureAwait(false)).Value, key))
                    {
                        current.MarkPersisted();
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    BravelyLog.Handled(logger, BravelyLogLevel.Info, "dpop_key_store_refused", "session-storage", ex, "process_local_key_retained");
                }
            }
        }
    }

    /// <summary>
    /// Sets aside every listed record that reads as unreadable. Absent and
    /// readable keys stay untouched.
    /// </summary>
    private async Task<SetAsideOutcome> SetAsideUnreadableAsync(
        IReadOnlyList<string> keys, string record, CancellationToken ct)
    {
        var unreadable = new List<string>();
        foreach (string key in keys)
        {
            if ((await storage.ReadSecretAsync(key, ct).ConfigureAwait(false)).Unreadable) unreadable.Add(key);
        }
        if (unreadable.Count == 0) return SetAsideOutcome.Nothing;
        // A null transaction result counts every unreadable key as exhausted.
        SetAsideOutcome outcome = await StorageTransaction.SetAsideOrSupersedeAsync(storage, unreadable, ct).ConfigureAwait(false)
            ?? new SetAsideOutcome(Array.Empty<string>(), Array.Empty<string>(), unreadable);
        LogSetAside(outcome, record);
        return outcome;
    }

    /// <summary>One event per non-empty population: set-aside, superseded, and
    /// exhausted.</summary>
    private void LogSetAside(SetAsideOutcome outcome, string record)
    {
        void Note(BravelyLogLevel level, string name, int count)
        {
            if (count == 0) return;
            BravelyLog.Event(logger, level, name, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["record"] = record,
                ["count"] = count.ToString(CultureInfo.InvariantCulture),
            });
        }
        Note(BravelyLogLevel.Warning, "session.unreadable_records_set_aside", outcome.SetAside.Count);
        Note(BravelyLogLevel.Warning, "session.unreadable_records_superseded", outcome.Superseded.Count);
        Note(BravelyLogLevel.Error, "session_storage_successors_exhausted", outcome.Exhausted.Count);
    }

    private static void ValidateSessionRecord(string key, byte[]? bytes)
    {
        if (bytes == null) return;
        bool valid = key switch
        {
            BasKey or RefreshKey => !string.IsNullOrWhiteSpace(new UTF8Encoding(false, true).GetString(bytes)),
            AccountKey => JsonSerializer.Deserialize(
                bytes,
                AccountJsonContext.Default.BravelyAccount) is
                { BravelyAccountId.Length: > 0 },
            SessionMetaKey => JsonSerializer.Deserialize(
                bytes,
                AccountJsonContext.Default.SessionMeta) != null,
            _ => true,
        };
        // Absent records pass; unknown keys are never checked.
        if (!valid) throw new JsonException("Unreadable session record.");
    }

    // Best-effort cache write: a failure must never break the entitlement read.
    private async Task TryCacheSnapshotAsync(
        long epoch,
        long answer,
        string accountId,
        IReadOnlyList<Entitlement> list,
        CancellationToken ct)
    {
        // Skipped once the session changed or when there is no account id, so a late reply never
        // writes under another account.
        if (epoch != CurrentEpoch || string.IsNullOrEmpty(accountId)) return;
        try
        {
            string? jkt = await DpopJktAsync(ct).ConfigureAwait(false);
            if (jkt != null)
            {
                string edge = await entitlementCache.UpdateSnapshotAsync(
                    list,
                    jkt,
                    Trial,
                    OnboardingPass,
                    accountId,
                    ct).ConfigureAwait(false);
                NoteLiveEnvelope(epoch, answer, edge);
            }
        }
        catch (Exception e)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info, "entitlement.cache_write_refused", "entitlement-cache", e, "live_answer_retained");
        }
    }

    private async Task ApplyEntitlementsFromBasAsync(
        long epoch,
        BasResponse bas,
        CancellationToken ct,
        bool treatEmptyAsAuthoritative = true)
    {
        if (epoch != CurrentEpoch) return;
        long answerGeneration = 0;
        // An empty list from the BAS response is applied only when marked authoritative; otherwise
        // the read is left unresolved and nothing is cached.
        if (bas.ActiveEntitlements.Count > 0 || treatEmptyAsAuthoritative)
        {
            await ObserveCachedIntroEligibilityAsync(bas.ActiveEntitlements, ct).ConfigureAwait(false);
            ApplyValidatedEvidence(
                epoch,
                bas.ActiveEntitlements,
                Trial,
                OnboardingPass,
                HasPaidMarker(bas.ActiveEntitlements),
                HasTrialMirror(bas.ActiveEntitlements, Trial),
                evaluatedAt: AccessClock.GetUtcNow(),
                previousGeneration: null,
                out answerGeneration);
        }
        else
        {
            // Forgetting evidence here keeps a non-authoritative empty list from being taken as
            // proof of no access.
            ForgetEvidence();
            lastReadHadPaidMarker = false;
            lastReadSawTheTrialsMirror = false;
            LastEntitlementReadResolved = false;
            Entitlements = bas.ActiveEntitlements;
        }
        if (bas.ActiveEntitlements.Count > 0 || treatEmptyAsAuthoritative)
        {
            await TryCacheSnapshotAsync(
                epoch,
                answerGeneration,
                bas.BravelyAccountId,
                bas.ActiveEntitlements,
                ct).ConfigureAwait(false);
        }
    }

    private async Task TryServeCachedEntitlementsAsync(CancellationToken ct)
    {
        try
        {
            // The epoch is captured before the awaits so ApplyCacheEvidence can refuse a snapshot
            // read across a session change.
            long epoch = CurrentEpoch;
            string? jkt = await DpopJktAsync(ct).ConfigureAwait(false);
            var cached = jkt != null
                ? await entitlementCache.GetCachedForAccountAsync(
                    jkt,
                    Account?.BravelyAccountId,
                    ct).ConfigureAwait(false)
                : null;
            if (cached == null) return;
            switch (StandingOf(cached, AccessClock.GetUtcNow()))
            {
                case CacheStanding.NotEvidence:
                    return;
                case CacheStanding.Aged:
                    // Aged cache is noted but never applied.
                    NoteAgedCacheEvidence(cached.CachedAt);
                    return;
                default:
                    await ObserveCachedIntroEligibilityAsync(
                        cached.Entitlements,
                        ct).ConfigureAwait(false);
                    if (!ApplyCacheEvidence(epoch, cached)) return;
                    // A cache serve is not activation: it is marked as
                    // cached-valid, never fresh.
                    ActivationState = ActivationState.EntitlementCachedValid;
                    return;
            }
        }
        catch (Exception e)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Warning, "entitlement.cache_read_failed", "entitlement-cache", e, "best_effort");
        }
    }

    /// <summary>
    /// Post-restore resolution: serves the cached snapshot immediately and
    /// confirms fresh in the background; refreshes blocking when there is
    /// nothing cached to serve.
    /// </summary>
    private async Task ResolveEntitlementsForRestoreAsync(
        CancellationToken ct)
    {
        await introEligibilityHistory.LoadAsync(
            Account?.BravelyAccountId,
            ct).ConfigureAwait(false);
        await TryServeCachedEntitlementsAsync(ct).ConfigureAwait(false);
        // With something cached the user gets it at once and confirmation runs unawaited; with
        // nothing cached the refresh blocks below.
        if (entitlements.Count > 0)
        {
            // Discarded — the result arrives through change events.
            _ = RefreshEntitlementsInBackgroundAsync();
            return;
        }
        if (cachedBas == null)
        {
            // Cold-storage hold: no session to confirm.
            return;
        }
        try
        {
            await FetchAndApplyEntitlementsAsync(
                ct,
                IdentityRequestClass.Confirmation).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // A failed blocking refresh leaves the restore marked unresolved rather than failing
            // the restore.
            LastEntitlementReadResolved = false;
            BravelyLog.Handled(logger, BravelyLogLevel.Warning, "entitlement.restore_refresh_failed", "/api/entitlements", e, "restore_blocking");
        }
    }

    private async Task RefreshEntitlementsInBackgroundAsync()
    {
        try
        {
            // Uses no token, so only disposal-side mechanisms stop it; every failure, cancellation
            // included, is logged.
            await GetEntitlementsAsync(
                forceRefresh: true,
                default,
                false).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Warning, "entitlement.background_refresh_failed", "/api/entitlements", e, "background");
        }
    }

    // A deprecation notice updates the version policy and raises the event
    // so the app can react.
    private void OnDeprecationPolicy(LibVersionPolicy policy)
    {
        // Once disposed, policy notices are dropped and no event is raised.
        if (IsDisposed)
        {
            return;
        }
        LibVersionPolicy = policy;
        DeprecationNoticeReceived?.Invoke(this, policy);
    }

    // Known provider values only; anything else maps to null.
    private static string? JourneyProviderValue(OAuthClient.ProviderHint? provider)
        => provider switch
        {
            OAuthClient.ProviderHint.Apple => "apple",
            OAuthClient.ProviderHint.Google => "google",
            OAuthClient.ProviderHint.Email => "email",
            _ => null,
        };

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false once disposed, so no change events reach handlers during shutdown.
        if (IsDisposed || EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (propertyName == nameof(CurrentState))
        {
            // A state change may change whether a diagnostic report is available.
            PublishDiagnosticReportAvailability();
        }
        return true;
    }

    /// <summary>Waits, bounded, for in-flight work to finish, then releases the
    /// HTTP client (when owned) and the signer.</summary>
    public async ValueTask DisposeAsync()
    {
        // The dispose flag is set first so SetField and OnDeprecationPolicy stop raising events
        // while the waits below run.
        Volatile.Write(ref disposeState, 1);
        // Advance the epoch before waiting, so late writers do nothing.
        lock (sessionStateLock)
        {
            // Bumping the epoch under the session lock makes every in-flight request fail its
            // CurrentEpoch check, so a reply that lands during shutdown cannot publish state or
            // write the cache.
            sessionEpoch++;
        }
        // Cancelling disposing ends any activation poll through its linked token;
        // WaitForActivationAsync turns that into false unless the caller's own token fired.
        disposing.Cancel();
        Task chain;
        lock (journeyChainLock) chain = journeyChain;
        // Each wait is bounded by DisposeWait on StorageClock; a timeout is swallowed so a hung
        // task delays shutdown by at most that span per stage instead of blocking it.
        try { await chain.WaitAsync(DisposeWait, StorageClock).ConfigureAwait(false); }
        catch (TimeoutException) { }
        CloseJourneyChain();
        Task? signOutDurable;
        lock (sessionStateLock)
        {
            // The sign-out and rotation tasks are read under the lock because they are published
            // under it; the wait happens outside so the lock is never held across an await.
            signOutDurable = signOutDurableTask;
        }
        if (signOutDurable != null)
        {
            try { await signOutDurable.WaitAsync(DisposeWait, StorageClock).ConfigureAwait(false); }
            catch (TimeoutException) { }
        }
        Task? rotation;
        lock (sessionStateLock) rotation = rotationInFlight;
        if (rotation != null)
        {
            try { await rotation.WaitAsync(DisposeWait, StorageClock).ConfigureAwait(false); }
            catch (TimeoutException) { }
        }
        // Wait, bounded, for the storage lane to go idle.
        try { await ((BoundedStorage)storage).Lane.WhenKeptIdle.WaitAsync(DisposeWait, StorageClock).ConfigureAwait(false); }
        catch (TimeoutException) { }
        // The lifetime token, HTTP client and signer are released only after the waits, so work
        // still finishing can use them; the client is disposed only when this manager owns it.
        lifetime.Cancel();
        if (ownsHttp) http.Dispose();
        signer.Dispose();
    }
}
