namespace Privabex.App.ViewModels;

using BravelyAccount;
using BravelyAccount.Onboarding;
using Privabex.App.Logging;
using Privabex.App.Services;


public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Runs the first-run experience at most once at a time. A null flow or a run already in
    /// progress returns at once, and the pending flag is cleared before the run so the shell stops
    /// offering to start it again.
    /// </summary>
    private async Task RunExperienceAsync()
    {
        var flow = _flow;
        if (flow == null || _experienceRunning)
        {
            return;
        }

        // The running flag is set before any await, so a second call that arrives while this one
        // awaits sees it and returns.
        _experienceRunning = true;
        _experiencePending = false;
        OnPropertyChanged(nameof(ExperiencePending));
        OnPropertyChanged(nameof(ExperienceRunning));
        try
        {
            // Preparing before the reveal runs while the cards stand and the reveal is still
            // blocked — not during it: the reveal's window
            // title names the app, a panel's does not, and the hold verdict reads the app
            // name out of that title.
            await PrepareFirstValueAccessAsync().ConfigureAwait(false);
            // Any earlier run's token is cancelled and disposed before a new one replaces it, so
            // only the newest run can still be cancelled through the field.
            _experienceCts?.Cancel();
            _experienceCts?.Dispose();
            var cts = new CancellationTokenSource();
            _experienceCts = cts;
            var result = await flow.RunAsync(cts.Token).ConfigureAwait(false);
            // A cancelled run returns here, and the finally block below still clears the running
            // flag. Routing and the state reload are skipped, because whatever cancelled the run
            // owns what happens next.
            if (result.Outcome == OnboardingRunOutcome.Aborted)
            {
                return;
            }
        }
        catch (Exception ex)
        {
            // Any other fault is logged and falls through to routing, so a failed experience still
            // lands the person somewhere instead of stranding the shell.
            AppLog.Warn("onboarding", "The first-run experience did not finish.", ex);
        }
        finally
        {
            // The running flag is cleared before the property is raised, so
            // FirstValueWritePathReady re-reads a false reveal flag when the UI asks.
            _experienceRunning = false;
            await UiDispatcher.InvokeAsync(() =>
            {
                // The reveal-terminal session write and its enter this computer run inside
                // the flow's run, before this method can drop the gate — without this, Add
                // task stayed disabled all session for a real first-open reveal acceptance. The
                // write gate and the quick-add command read the reveal flag too.
                OnPropertyChanged(nameof(ExperienceRunning));
                RaiseFirstValueReadiness();
            });
        }

        // The onboarding state is reloaded after the run, because the flow has written to it and
        // routing must see the settled value.
        _onboardingState = await LoadOnboardingStateAsync().ConfigureAwait(false);
        await RouteAfterExperienceAsync(true).ConfigureAwait(false);
    }

    // The reveal runs before access resolves, so acting during
    // it is only worth allowing once this computer can truly write tasks for the account. The
    // entitlement read rides the launch anonymous writes — without
    // a pass in the session it is an anonymous read and cannot fail while offline, so this
    // computer is asked for its pass first, the same one hold-on-unresolved
    // already asks for, and the derived session write then runs: this computer is the one that
    // re-activates the trial the sign-in refresh benched, and a new computer's first real write
    // against an expired trial is the start — tasks already written are never
    // taken back.
    private async Task PrepareFirstValueAccessAsync()
    {
        // This returns at once once the write path is ready or a preparation is already in flight,
        // so repeated calls from the experience, the auth route and Retry never stack.
        if (_firstValueWritePathReady || _preparingFirstValueAccess)
        {
            return;
        }
        var account = _account;
        if (account == null)
        {
            return;
        }

        _preparingFirstValueAccess = true;
        // Raised on the UI thread so the empty page shows preparing and disables Add before the
        // first network await.
        await UiDispatcher.InvokeAsync(RaiseFirstValueReadiness).ConfigureAwait(false);
        try
        {
            var state = account.AccessState.Kind;
            // The pass is requested only while access is unresolved. A resolved state skips
            // straight to the session refresh.
            if (state is AccessStateKind.Unknown or AccessStateKind.Unentitled
                or AccessStateKind.ReconnectRequired)
            {
                try
                {
                    var pass = await account.RequestOnboardingPassAsync().ConfigureAwait(false);
                    // The seating refresh writes app_meta.entitlement through the pass — this
                    // gesture's write authority — and leaves that row proven-and-absent by
                    // construction on EVERY failure (the sync-level
                    // tombstone guard hides it locally, it is never re-persisted as a clear —
                    // still shutting down the last-write-loss gamble it once encoded) —
                    // conveying, never resting. This computer's own seating still ends honestly
                    // non-writable below: the session write re-reads and holds if the grant
                    // cannot settle. A winning grant ends with exactly this seating refresh
                    // (Session.seat is the whole pass side of a grant), so AFTER it the access
                    // sense is re-read: the first refresh has just written the warm row, and
                    // re-stainting it here is what replaced a warm row meaning "mistrust and
                    // re-read" with one converged gateway answer (IncidentRead).
                    if (pass != null && pass.Active)
                    {
                        // Access is re-read only when the pass came back active, so an inactive or
                        // null pass keeps the earlier state, and the check below then decides.
                        await account.GetAccessStateAsync(
                            BravelyEntitlementReadKind.Confirmation).ConfigureAwait(false);
                        await UiDispatcher.InvokeAsync(RaiseProState).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // A settled failure still leaves a live path out in real use: once the
                    // reveal ends, the session write below re-reads and the hold window opens
                    // when access does not resolve — honest disability, never a frozen shell.
                    AppLog.Warn("onboarding",
                        "Could not obtain the onboarding pass; the first task cannot be saved yet.", ex);
                }
            }

            // The state is read again here, because the pass request above may have changed it.
            var afterSignIn = account.AccessState.Kind;
            if (afterSignIn is AccessStateKind.Unknown or AccessStateKind.Unentitled
                or AccessStateKind.ReconnectRequired)
            {
                // Unresolved access must leave an operative failure path on the shell,
                // and Retry must arm a refresh that can
                // actually run — the reveal is still
                // blocked here, and its end re-reads this access and holds when unresolved.
                SetAccessRefreshFailed(true);
                // Returning leaves _firstValueWritePathReady unchanged, so the gate stays shut.
                // The failure flag gives the shell its Try again path.
                return;
            }

            var held = await RefreshEntitlementSessionAsync().ConfigureAwait(false);
            // The gate opens only when the session refresh returns true. A false result keeps Add
            // disabled until a later preparation succeeds.
            _firstValueWritePathReady = held;
        }
        finally
        {
            // The finally block always clears the preparing flag and raises readiness, even on an
            // early return or a fault, so the page never stays stuck on preparing.
            _preparingFirstValueAccess = false;
            await UiDispatcher.InvokeAsync(RaiseFirstValueReadiness).ConfigureAwait(false);
        }
    }

    // One shared counter: any settlement of an accepted reveal — app, plans, or the no-offers
    // keep — means this person saw the app, so the expiry chooser can no longer be their first
    // look.
    private void FireFirstTaskSignal()
    {
        _signals.Fire("first_task");
    }

    /// <summary>
    /// Routes a signed-in person after authentication. With no account the sign-in screen shows,
    /// and otherwise the onboarding flow, access and onboarding state are resolved in that order
    /// before the router decides.
    /// </summary>
    private async Task RouteAfterAuthV2Async(bool freshSignIn)
    {
        if (_account == null)
        {
            await UiDispatcher.InvokeAsync(() => ShowSignIn(false));
            return;
        }

        await EnsureOnboardingFlowAsync().ConfigureAwait(false);
        var access = await ResolveAccessAsync().ConfigureAwait(false);
        _onboardingState = await LoadOnboardingStateAsync().ConfigureAwait(false);
        var route = BravelyLaunchRouter.RouteAfterAuth(access, _onboardingState, true);

        if (BravelyLaunchRouter.IsHold(route))
        {
            await HoldForUnresolvedAccessAsync(freshSignIn).ConfigureAwait(false);
            return;
        }

        // Loading is shown first, so the paywall overlay and the old screen go away while
        // preparation awaits the network.
        if (route == LaunchRoute.Experience)
        {
            await UiDispatcher.InvokeAsync(() =>
            {
                Screen = ShellScreen.Loading;
                OverlayViewModel = null;
                StatusBanner = "Getting your account ready…";
            }).ConfigureAwait(false);
            // The reveal is itself a potential first write: it runs over gated cards, and
            // settling it actions first (seats Walk-through + the single action result) while
            // the session's completion write follows its settlement. The first-value gate opens only after this
            // preparation succeeds; an unreachable gateway leaves the gate shut AND — the
            // reveal being blocked — holds the app open as Loading with a Try again path
            // rather than letting the reveal's own expiry self-release.
            await PrepareFirstValueAccessAsync().ConfigureAwait(false);
            // The app is entered on the UI thread, and the experience itself starts later from the
            // pending flag set there.
            await UiDispatcher.InvokeAsync(async () =>
            {
                await EnterAppWithExperienceAsync();
            });
            return;
        }

        if (route == LaunchRoute.App)
        {
            await UiDispatcher.InvokeAsync(async () => await EnterMainAsync());
            return;
        }

        // Any other route falls through to the post-experience routing, which also covers the plan
        // screens.
        await RouteAfterExperienceAsync(freshSignIn).ConfigureAwait(false);
    }

    // Opens the app with the runner welcoming over it. The experience is never given the shell
    // to drive: EnterMainAsync does its part and the runner overlays, so the list is real and
    // present the whole time.
    internal async Task EnterAppWithExperienceAsync()
    {
        _experiencePending = true;
        OnPropertyChanged(nameof(ExperiencePending));
        await EnterMainAsync();
    }

    private async Task RouteAfterExperienceAsync(bool freshSignIn)
    {
        // A None step means access is unresolved, so the app holds on Loading instead of guessing
        // a screen.
        var access = await ResolveAccessAsync().ConfigureAwait(false);
        var step = Privabex.App.Onboarding.PostExperienceRoute.For(access, freshSignIn);
        if (step == Privabex.App.Onboarding.PostExperienceStep.Hold)
        {
            await HoldForUnresolvedAccessAsync(freshSignIn).ConfigureAwait(false);
            return;
        }

        // Any running hold loop is cancelled before a real screen shows, so the loop cannot route
        // over it later.
        CancelAccessHold();
        if (step is Privabex.App.Onboarding.PostExperienceStep.Chooser
            or Privabex.App.Onboarding.PostExperienceStep.ExpiryChooser
            or Privabex.App.Onboarding.PostExperienceStep.FinalWall)
        {
            // Offer content is refreshed before any plan screen opens, so it reads the latest set.
            // A failed refresh leaves the last one in force.
            await PrepareOfferScreensAsync().ConfigureAwait(false);
        }

        await UiDispatcher.InvokeAsync(async () =>
        {
            switch (step)
            {
                case Privabex.App.Onboarding.PostExperienceStep.App:
                    await EnterMainAsync();
                    break;
                case Privabex.App.Onboarding.PostExperienceStep.AccountAwareSignIn:
                    ShowSignIn(true);
                    break;
                case Privabex.App.Onboarding.PostExperienceStep.Chooser:
                    ShowMoney(MoneySurfaceKind.Chooser);
                    break;
                case Privabex.App.Onboarding.PostExperienceStep.ExpiryChooser:
                    ShowMoney(MoneySurfaceKind.ExpiryChooser);
                    break;
                case Privabex.App.Onboarding.PostExperienceStep.FinalWall:
                    // The full plans surface at its forced reading, with both routes offered —
                    // extend here is the same managed call as ever.
                    ShowMoney(MoneySurfaceKind.FinalWall);
                    break;
                default:
                    await HoldForUnresolvedAccessAsync(freshSignIn);
                    break;
            }
        });
    }

    // Unresolved access holds the app open as Loading with a bounded Try again path.
    // The button takes the guarded refresh; the loop
    // below reuses the flow's own RunRefreshAsync, so it can never overlap a user-initiated
    // refresh and never flaps a resolved state into an error path.
    private async Task HoldForUnresolvedAccessAsync(bool freshSignIn)
    {
        await UiDispatcher.InvokeAsync(() =>
        {
            Screen = ShellScreen.Loading;
            OverlayViewModel = null;
            _money = null;
            OnPropertyChanged(nameof(Money));
            StatusBanner = "Checking your account…";
            ClearHoldActions();
        }).ConfigureAwait(false);

        if (_accessHoldRunning)
        {
            return;
        }

        // The flag is set before the first await, so a concurrent call sees it at once.
        _accessHoldRunning = true;
        _accessHoldCts?.Cancel();
        var cts = new CancellationTokenSource();
        _accessHoldCts = cts;
        try
        {
            var attempt = 0;
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // The wait grows with the attempt count through AccessHoldPolicy.RetryDelay.
                    // Cancelling the token ends the loop quietly.
                    await Task.Delay(Privabex.App.Onboarding.AccessHoldPolicy.RetryDelay(attempt), cts.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (cts.IsCancellationRequested)
                {
                    break;
                }

                var access = await ResolveAccessAsync().ConfigureAwait(false);
                if (Privabex.App.Onboarding.AccessHoldPolicy.ShouldHold(access))
                {
                    // While access still should hold, the attempt count goes up, so the next wait
                    // uses the following delay.
                    attempt++;
                    continue;
                }

                // The flag is cleared before routing, because RouteAfterExperienceAsync may call
                // back into this method, and a still-set flag would make that call return without
                // holding.
                _accessHoldRunning = false;
                await RouteAfterExperienceAsync(freshSignIn).ConfigureAwait(false);
                break;
            }
        }
        finally
        {
            _accessHoldRunning = false;
        }
    }

    private void CancelAccessHold()
    {
        _accessHoldCts?.Cancel();
        _accessHoldCts = null;
        // Cancelling the access hold also ends the launch hold, so no hold of either kind can
        // outlive a shown screen.
        CancelLaunchHold();
    }

    // SENSE (startup, auth, resume, manual refresh, and the
    // after-a-grant re-reads choreographed by the seating refresh's sequel) routes on SENSE: the
    // instant gateway answer first (proven now), so sign-in, the consent shortcut, and the
    // unreachable screen never wait behind the StoreKit run; Launch only ever routes on what
    // StoreKit itself confirms.
    private async Task<AccessState> ResolveAccessAsync()
    {
        // With no account this returns Unknown without touching _access.
        var account = _account;
        if (account == null)
        {
            return AccessState.Unknown;
        }

        try
        {
            _access = await account.GetAccessStateAsync(BravelyEntitlementReadKind.Confirmation)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed read may not downgrade the last resolved verdict — the gateway's own
            // answering envelope: a storekit_unavailable error
            // carries entitled:false while the account is genuinely paid, and blindly adopting it
            // dropped Pro to Free mid-session. Routing holds on whatever the service last resolved.
            AppLog.Warn("shell", "Entitlement read did not resolve; routing on the last resolved verdict.", ex);
            // On a failed read the account's last resolved state is kept instead of the failed
            // answer.
            _access = account.AccessState;
        }

        await UiDispatcher.InvokeAsync(RaiseProState);
        return _access;
    }

    private void ShowMoney(
        MoneySurfaceKind surface,
        OffersOrigin? origin = null,
        string? initialStatus = null)
    {
        // A plan screen needs every service. If any is missing, nothing opens and the current
        // screen stays.
        if (_account == null || _entitlements == null || _subscription == null || _analytics == null)
        {
            return;
        }

        CancelAccessHold();
        // A landing banner queued by the return routing
        // rides whatever surface opens next, once — so "downgrade to Free anyway" under Manage
        // reads as actioned instead of cancelling to nothing, and the restored expiry surface
        // keeps the voice that opened it.
        initialStatus ??= _pendingActivationStatus;
        // The pending status is consumed once: whichever surface opens next takes it, and it is
        // cleared.
        _pendingActivationStatus = null;
        // The shortcut: never eligible, free-for-life, or
        // permanent-admin accounts short-cut to the three plans — the destination the "Compare all
        // plans" link would have reached — with the screen-impression defenses untouched.
        if (surface == MoneySurfaceKind.Chooser
            && Privabex.App.Onboarding.PrivabexOffers.OpensOffersDirectly(_account.OfferScreensNow()))
        {
            surface = MoneySurfaceKind.Offers;
            origin = OffersOrigin.Direct;
        }

        var money = new PaywallViewModel(
            _account,
            _entitlements,
            _subscription,
            _analytics,
            _flow,
            surface,
            origin,
            initialStatus,
            RefreshEntitlementSessionAsync);
        money.Unlocked += () => _ = OnUnlockedAsync();
        money.SwitchAccountRequested += () => _ = OnSwitchAccountAsync();
        money.QuitRequested += () => QuitRequested?.Invoke();
        _money = money;
        OnPropertyChanged(nameof(Money));
        Screen = ShellScreen.Paywall;
        StatusBanner = "";
        OverlayViewModel = money;
        // The confirm is started without awaiting, so the screen shows at once while the confirm
        // runs.
        _ = money.ConfirmOnOpenAsync();
    }

    // A wall already up confirms at this
    // activation instead of waiting for another expiry-sensitive write, and a Main that resumes
    // reads the access again.
    public void NotifyWindowActivated()
    {
        // A plan screen that is already open confirms again on activation, and the resume read is
        // skipped for that activation.
        if (Privabex.App.Onboarding.MoneySurfaceResumePolicy.ShouldConfirm(
            Screen, _money != null))
        {
            _ = _money!.ConfirmOnOpenAsync();
            return;
        }

        // Main only: the resume read closes the no-input gap (the 60-second tick
        // is the other part), never raced against a first-open launch read still in flight.
        if (!Privabex.App.Onboarding.TrialAccessWatch.ShouldReadOnResume(
            _trialWatchReadAt, DateTimeOffset.UtcNow))
        {
            return;
        }

        // A follow-up is scheduled only when this activation actually started a read.
        if (WatchTrialAccess(BravelyEntitlementReadKind.Confirmation))
        {
            FollowUpTheResume();
        }
    }

    // An honest resume read only: the focus-loss and suspend reads
    // are swept asynchronously and their landing emits a
    // fresh read event through ResolveAsync, which lands here after the moment this window came back.
    private void FollowUpTheResume()
    {
        // A new resume cancels the previous follow-ups, so only one schedule runs at a time.
        _trialWatchFollowUps?.Cancel();
        var cts = new CancellationTokenSource();
        _trialWatchFollowUps = cts;
        _ = FollowUpTheResumeAsync(DateTimeOffset.UtcNow, cts.Token);
    }

    private async Task FollowUpTheResumeAsync(DateTimeOffset resumedAt, CancellationToken ct)
    {
        try
        {
            foreach (var gap in Privabex.App.Onboarding.TrialAccessWatch.ResumeFollowUps)
            {
                // Each wait is measured from the resume moment, not from the last wait. For
                // follow-up gaps of 5s and 30s, the second read lands 30s after the resume, not
                // 35s. A gap already past runs at once.
                var wait = resumedAt + gap - DateTimeOffset.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                }

                var watching = false;
                await UiDispatcher.InvokeAsync(() =>
                {
                    if (ct.IsCancellationRequested || _account is not { } account)
                    {
                        return;
                    }

                    watching = Privabex.App.Onboarding.TrialAccessWatch.ShouldWatch(
                        Screen, account.AccessState.Kind);
                    if (watching)
                    {
                        WatchTrialAccess(BravelyEntitlementReadKind.Confirmation);
                    }
                });
                // The follow-ups stop at the first moment watching no longer applies, such as a
                // screen change or resolved access.
                if (!watching)
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // Raised when the person carried the full surface's close link: the app closes, exactly as the
    // destructive exit does.
    public event Action? QuitRequested;

    public void ContinueToPlans()
    {
        // Reachable from Loading (unresolved access) or from the secondary nudge screen.
        _ = RouteAfterExperienceAsync(true);
    }

    // Gated on the same trial timeline as the in-app overlay: at most one show ever;
    // the shell decides whether the day falls on a launch number.
    private async Task<bool> TryShowTrialNudgeAsync()
    {
        // Nudges are only for a signed-in account with a flow, in an active trial. At most one
        // shows per session.
        if (_flow is not { } flow || _account is not { } account)
        {
            return false;
        }

        if (_nudgeShownThisSession || account.AccessState.Kind != AccessStateKind.TrialActive)
        {
            return false;
        }

        // Refreshed content is what decides the day's launch route; a failed refresh leaves
        // the last resolved set in effect.
        await PrepareOfferScreensAsync().ConfigureAwait(false);

        try
        {
            // The plan owns the day's gate and its record: its throttle rides the launches > N axis.
            var cadence = Privabex.App.Onboarding.PrivabexOffers.NudgeCadence(account.OfferScreensNow());
            var eligible = await flow.ShouldShowTrialNudgeAsync(
                account.Trial?.StartedAt, cadence).ConfigureAwait(false);
            if (!eligible)
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            // Never block the app on a nudge gate failure.
            AppLog.Info("onboarding", "Nudge policy check failed, skipping it: " + ex.Message);
            return false;
        }

        // The flag is set before showing, so a second call arriving during the show is refused.
        _nudgeShownThisSession = true;
        await UiDispatcher.InvokeAsync(() => ShowMoney(MoneySurfaceKind.Nudge));
        return true;
    }

    // Real plans exist only with a real account: read them, cache only problem-free sets,
    // and adopt whatever is usable; otherwise built-in
    // fallbacks remain in force.
    private async Task PrepareOfferScreensAsync()
    {
        // Offer content is read only for a signed-in account. Otherwise the built-in set stays.
        if (_account is not { } account || !account.IsSignedIn)
        {
            return;
        }

        await account.OfferScreensAsync().ConfigureAwait(false);
    }

    // A wall already up when the clock passes the
    // expiry confirms immediately because clock movement is expiry-sensitive, but its still-false
    // result means the access read can be stale — a trial that began elsewhere while this window
    // slept — so the egress that acts on it refreshes once before believing it; the base
    // progression rides the same once-per-minute pass.
    private void StartChipTimer()
    {
        // This is idempotent: a second start keeps the existing timer instead of adding another.
        if (_chipTimer != null)
        {
            return;
        }

        // Per-minute freshness only: coarser than an hour, so the expiry chooser's countdown
        // wording is never more than a minute stale.
        _chipTimer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds) { AutoReset = true };
        // Timer ticks arrive on a thread-pool thread and are posted to the UI thread before
        // touching shell state.
        _chipTimer.Elapsed += (_, _) => UiDispatcher.Post(() =>
        {
            // Every pass displaces the coalesced refresh grid (the AccessState doc).
            RaiseProState();
            ReWallIfTheTrialJustEnded();
            WatchTrialAccessOnTick();
        });
        _chipTimer.Start();
    }

    // The always-posture's backstop: the trial's expiry verdict can arrive
    // behaviorally, between observable entitlement changes — window still open, IAP still
    // installed, no purchase to confirm — so nothing else would ever flip the screen.
    private void ReWallIfTheTrialJustEnded()
    {
        // The re-wall check acts only from Main, so an open plan screen or Settings is never
        // replaced by it.
        if (Screen != ShellScreen.Main)
        {
            return;
        }

        if (_account is not { } account || !Privabex.App.Onboarding.ReWallRule.ShouldReWall(account.AccessState))
        {
            return;
        }

        // The timer is stopped before the wall shows. Once walled, ticks have nothing left to
        // re-check.
        StopChipTimer();
        ShowMoney(_account.AccessState.ExtensionAvailable
            ? MoneySurfaceKind.ExpiryChooser
            : MoneySurfaceKind.FinalWall);
    }

    private void StopChipTimer()
    {
        _chipTimer?.Stop();
        _chipTimer?.Dispose();
        _chipTimer = null;
    }

    private void WatchTrialAccessOnTick()
    {
        // Ticks are throttled by the time of the last watch read, so the 60-second timer does not
        // issue a read on every tick.
        if (!Privabex.App.Onboarding.TrialAccessWatch.ShouldTick(_trialWatchReadAt, DateTimeOffset.UtcNow))
        {
            return;
        }

        _ = WatchTrialAccess(BravelyEntitlementReadKind.Foreground);
    }

    // Returns whether a watch read actually started: the resume path only follows up on reads it
    // started, since a refused launch is already accounted to the in-flight one.
    private bool WatchTrialAccess(BravelyEntitlementReadKind kind)
    {
        // At most one watch read is in flight at a time. The read time is stamped when the read
        // starts, which also throttles resume reads.
        if (_trialWatchReading || _account is not { } account
            || !Privabex.App.Onboarding.TrialAccessWatch.ShouldWatch(Screen, account.AccessState.Kind))
        {
            return false;
        }

        _trialWatchReading = true;
        _trialWatchReadAt = DateTimeOffset.UtcNow;
        _ = WatchTrialAccessAsync(account, kind);
        return true;
    }

    private async Task WatchTrialAccessAsync(BravelyAccountService account, BravelyEntitlementReadKind kind)
    {
        try
        {
            var before = account.AccessState.Kind;
            _access = await account.GetAccessStateAsync(kind).ConfigureAwait(false);
            // The Trial-to-Pro change is only logged here. The redraw below is what takes the chip
            // down.
            if (before == AccessStateKind.TrialActive && _access.Kind == AccessStateKind.Entitled)
            {
                // A purchase that landed while no offers window was open: the gate closes here
                // rather than at this screen — no blocker stands for it.
                AppLog.Info("commerce", "Trial access watch: a purchase landed; taking the chip down without an offers open.");
            }

            await UiDispatcher.InvokeAsync(() =>
            {
                // Every completed read redraws the grid, written or not
                // (the AccessState doc).
                RaiseProState();
                ReWallIfTheTrialJustEnded();
            });
        }
        catch (Exception ex)
        {
            // A failed read is a couldn't-read: the wall stays up and the next gesture asks again.
            AppLog.Info("commerce", "Trial access watch read did not resolve: " + ex.Message);
        }
        finally
        {
            // The in-flight flag is always cleared, even after a failed read, so the next tick or
            // resume can read again.
            _trialWatchReading = false;
        }
    }

    // From the balance chip during the trial: the plans screen with our own voice.
    public void ShowOffersFromChip()
    {
        // The chip opens plans only during an active trial. In any other state the click does
        // nothing.
        if (_account is not { AccessState.Kind: AccessStateKind.TrialActive })
        {
            return;
        }

        ShowMoney(MoneySurfaceKind.Offers, OffersOrigin.Chip);
    }

    // Fired once per launch from every route that shows the app:
    // the app_landed counter. Best-effort — the flow asks the gateway before sending; a failure
    // sends it on the next launch.
    private Task EmitAppLandedOnceAsync()
    {
        if (_flow is not { } flow)
        {
            return Task.CompletedTask;
        }

        // With no account, the counter reports Unknown access.
        return flow.TryEmitAppLandedAsync(_account?.AccessState ?? AccessState.Unknown);
    }
}
