namespace Privabex.App.ViewModels;

using BravelyAccount;
using BravelyAccount.Onboarding;
using Privabex.App.Logging;
using Privabex.App.Models;
using Privabex.App.Onboarding;
using Privabex.App.Services;
using Privabex.App.Services.Updates;
using Privabex.App.Utilities;
using Privabex.Sync.Models;
using Privabex.Sync.Parsing;

/// <summary>
/// The shell's composition: the start, the account stack, the launch and post-auth routing, and
/// the data session the main screen runs on, from sign-in to sign-out.
/// </summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>Raised after the theme, appearance mode or app icon changed under the window
    /// (roamed from another computer, reset with a deleted account, or chosen in Settings).</summary>
    public event Action? ThemeRoamed;

    /// <summary>
    /// The start, called once by the host after the window is up: the saved preferences,
    /// analytics, updates and error reporting, then the account stack (whose silent restore
    /// decides the launch), then the first screen.
    /// </summary>
    public async Task InitializeAsync()
    {
        _settings = AppSettings.Load();
        if (_settings.VerboseDiagnosticsEnabled)
            AppLog.SetVerbose(true, _settings.VerboseDiagnosticsEnabledUntil);
        // The launch opens on the section the last run left, read by name.
        _selectedSection = ParseSection(_settings.SelectedSidebarItem);
        UpdateSelection();
        OnPropertyChanged(nameof(SectionTitle));
        OnPropertyChanged(nameof(SelectedSection));

        _analytics = new AnalyticsService(Constants.Analytics.PostHogApiKey, Constants.Analytics.PostHogHost, _platform.PlatformName);
        _lastInstallId = _analytics.DeviceId;
        try
        {
            _updater = UpdateProviderRegistry.Create(_platform, _settings);
            _updater.TrackInstalledUpdateIfNeeded(_analytics);
            _updater.StartPeriodicChecks();
        }
        catch (Exception ex)
        {
            // The app starts without updates rather than not at all.
            AppLog.Warn("updates", "The update provider did not start.", ex);
        }
        _ = StartErrorReportingAsync(_lastInstallId);

        await RebuildAccountStackAsync().ConfigureAwait(false);

        // A first-wall purchase that was bought but not yet bound to the account is redeemed
        // with the server before the launch decides; access then comes from the server's answer.
        if (_pendingPurchase.HasPendingPurchase && _account is { IsSignedIn: true } account
            && await account.ConsumeClaimAsync(_pendingPurchase.PendingClaimToken!).ConfigureAwait(false))
        {
            _pendingPurchase.ClearPendingPurchase();
        }

        await ResolveStartScreenAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds (or rebuilds) the account and the services that hang off it. A failure leaves no
    /// account, which the launch rule turns into the "account unavailable" hold.
    /// </summary>
    private async Task RebuildAccountStackAsync()
    {
        var old = _account;
        if (old != null)
        {
            old.AccountChanged -= OnAccountChanged;
            old.EntitlementsChanged -= OnEntitlementsChanged;
        }
        BravelyAccountService? account;
        try
        {
            account = await _accountStack.RebuildAsync(
                () => _account,
                a => a.DisposeAsync(),
                () => BravelyAccountService.CreateAsync(_platform, _lastInstallId)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("account", "The account could not be set up; the launch holds on it.", ex);
            account = null;
        }

        // A rebuild shared with another caller is wired by that caller.
        if (account != null && ReferenceEquals(_account, account)) return;
        _account = account;
        _entitlements = account == null ? null : new EntitlementService(account);
        _subscription = account == null ? null : new SubscriptionService(account, _entitlements);
        _shares = account == null ? null : new EntitlementShareService(() => account.GetBasAsync());
        _diagnostics = account == null ? null : new DiagnosticUploader(_platform, () => account.GetBasAsync());
        if (account != null)
        {
            account.AccountChanged += OnAccountChanged;
            account.EntitlementsChanged += OnEntitlementsChanged;
            // A restored session is the same person the last sign-in named.
            if (account.IsSignedIn && account.BravelyAccountId is { } id)
            {
                _analytics?.Identify(id);
                await _entitlements.LogInAsync(id, CancellationToken.None).ConfigureAwait(false);
                try { _analytics?.SetAppSessionToken(await account.GetBasAsync().ConfigureAwait(false)); }
                catch (Exception ex) { AppLog.Warn("account", "The session token for analytics could not be read.", ex); }
            }
        }

        await InitializeOnboardingAsync().ConfigureAwait(false);
        await BindOnboardingAccountAsync().ConfigureAwait(false);
        // A sign-in page that asked for the rebuild gets the new account to sign in with.
        if (account != null)
            await UiDispatcher.InvokeAsync(() => (OverlayViewModel as SignInViewModel)?.AttachAccount(account)).ConfigureAwait(false);
    }

    /// <summary>A new principal or entitlement is a landed (or lost) grant: the landing check reads it.</summary>
    private void OnAccountChanged() => UiDispatcher.Post(() => _ = OnAccessStateChangedAsync());

    private void OnEntitlementsChanged(object? sender, EntitlementsChangedEventArgs e) => OnAccountChanged();

    private async Task ResolveStartScreenAsync()
    {
        _onboardingState = await LoadOnboardingStateAsync().ConfigureAwait(false);
        await RouteLaunchAsync(_account?.LastRestore).ConfigureAwait(false);
    }

    /// <summary>
    /// The launch's one decision (<see cref="LaunchRouteRule"/>), taken one at a time. The
    /// post-auth route runs after the gate is let go, since it may hold for access a long while.
    /// </summary>
    private async Task RouteLaunchAsync(RestoreResult? result)
    {
        LaunchDecision decision;
        await _launchRouteGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var account = _account;
            decision = LaunchRouteRule.For(
                account != null,
                result?.Outcome,
                result?.StorageUnreadable ?? false,
                account?.SessionStorageStatus ?? default,
                account?.IsSessionStorageHolding ?? false,
                _onboardingState,
                account?.IsSignedIn ?? false,
                account?.AccessState ?? AccessState.Unknown);
            switch (decision.Step)
            {
                case LaunchStep.Hold:
                    await ShowLaunchHoldAsync(decision.Hold).ConfigureAwait(false);
                    return;
                case LaunchStep.Welcome:
                    await UiDispatcher.InvokeAsync(() => { CancelLaunchHold(); ShowWelcome(); }).ConfigureAwait(false);
                    return;
                case LaunchStep.SignIn:
                    await UiDispatcher.InvokeAsync(() => { CancelLaunchHold(); ShowSignIn(false); }).ConfigureAwait(false);
                    return;
                default:
                    await UiDispatcher.InvokeAsync(CancelLaunchHold).ConfigureAwait(false);
                    break;
            }
        }
        finally
        {
            _launchRouteGate.Release();
        }
        await RouteAfterAuthAsync(false).ConfigureAwait(false);
    }

    private Task RouteAfterAuthAsync(bool freshSignIn) => CommitPostAuthAsync(() => RouteAfterAuthV2Async(freshSignIn));

    /// <summary>
    /// A post-auth commit (the route after sign-in, or a purchase's), counted in
    /// <see cref="_postAuthRoutes"/> while it runs so a landing that arrives meanwhile waits for
    /// it, and runs once it has finished.
    /// </summary>
    private async Task CommitPostAuthAsync(Func<Task> route)
    {
        lock (_postAuthRouteGate) _postAuthRoutes++;
        try
        {
            await route().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("shell", "The route after sign-in faulted.", ex);
        }
        finally
        {
            bool deferred;
            lock (_postAuthRouteGate)
            {
                _postAuthRoutes--;
                deferred = _postAuthRoutes == 0 && _landingDeferredByRoute;
                if (deferred) _landingDeferredByRoute = false;
            }
            if (deferred) await UiDispatcher.InvokeAsync(OnAccessStateChangedAsync).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Claims the one entry into Main a landed grant makes. Only a plan screen is left this way:
    /// sign-in, Welcome and the launch screens go on through the post-auth route, which reads the
    /// access itself. While a post-auth route runs, the landing waits for its end.
    /// </summary>
    private bool TryClaimLandingEntry()
    {
        if (Screen != ShellScreen.Paywall) return false;
        lock (_postAuthRouteGate)
        {
            if (_postAuthRoutes > 0)
            {
                _landingDeferredByRoute = true;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A plan screen reported a purchase or a started trial: the access is re-read until the
    /// server confirms it (a few tries), then routed as after the experience, which enters Main
    /// only for access that allows it.
    /// </summary>
    private Task OnUnlockedAsync() => CommitPostAuthAsync(async () =>
    {
        var access = await ResolveAccessAsync().ConfigureAwait(false);
        for (var attempt = 1; attempt < EntitlementConfirmAttempts
            && PostExperienceRoute.For(access, false) != PostExperienceStep.App; attempt++)
        {
            await Task.Delay(EntitlementConfirmRetryDelay).ConfigureAwait(false);
            access = await ResolveAccessAsync().ConfigureAwait(false);
        }
        if (PostExperienceRoute.For(access, false) == PostExperienceStep.App)
            _pendingPurchase.ClearPendingPurchase();
        else
            _pendingActivationStatus = "We can't confirm your purchases right now. Try again in a moment.";
        await RouteAfterExperienceAsync(false).ConfigureAwait(false);
    });

    /// <summary>Main, on the UI thread: the data session for the signed-in account, then the screen.</summary>
    private async Task EnterMainAsync()
    {
        CancelAccessHold();
        ApplyDataSession();
        Screen = ShellScreen.Main;
        OverlayViewModel = null;
        StatusBanner = "";
        _money = null;
        OnPropertyChanged(nameof(Money));
        RefreshTaskList();
        RaiseProState();
        _ = EmitAppLandedOnceAsync();
        if (!_experiencePending) _ = TryShowTrialNudgeAsync();
        var kind = _account?.AccessState.Kind ?? default;
        if (_account?.AccessState.IsUsable == true && await RefreshEntitlementSessionAsync())
            _sessionMintedFor = kind;
    }

    /// <summary>
    /// Starts the data session for the signed-in account unless it already runs: the data
    /// service and the services and panels over it, wired to the shell, reminders bound.
    /// </summary>
    private void ApplyDataSession()
    {
        var account = _account;
        if (account?.BravelyAccountId is not { Length: > 0 } id) return;
        if (_data != null && _data.IsCallerUid(id)) return;
        EndDataSession();

        var data = new PrivabexDataService(AppPaths.ConfigDir, id, account.SignedInEmail, account.GetAppDataTokenAsync);
        Func<string> actorId = () => id;
        Func<string> actorName = () => data.DisplayNames.Name;
        _data = data;
        _tasksSvc = new TaskService(data, actorId, actorName);
        _projectsSvc = new ProjectService(data);
        _notesSvc = new NoteService(data);
        _templatesSvc = new TemplateService(data);
        _activitySvc = new ActivityService(data, actorId, actorName);
        WireSharing(data, _tasksSvc, _notesSvc, _templatesSvc);
        WireViews(data, _tasksSvc);
        data.SyncStatusChanged += OnSyncStatusChanged;
        data.ChangesRefused += OnChangesRefused;
        data.SnapshotUpdated += () => UiDispatcher.Post(() =>
        {
            // A session replaced meanwhile no longer speaks for the shell.
            if (!ReferenceEquals(_data, data)) return;
            ReconcileRoamingSettings();
            RevalidateQuickAddBar();
            RefreshEditorSharing();
            RefreshTaskList();
        });

        ProjectsVm = new ProjectsViewModel(data, _projectsSvc);
        NotesVm = new NotesViewModel(data, _notesSvc);
        TemplatesVm = new TemplatesViewModel(data, _templatesSvc);
        FriendsVm = new FriendsViewModel(data);
        RaiseSectionPanels();
        BindReminders();
        NewTaskCommand.RaiseCanExecuteChanged();
        QuickAddCommand.RaiseCanExecuteChanged();
        _ = StartDataAsync(data);
    }

    private static async Task StartDataAsync(PrivabexDataService data)
    {
        try { await data.StartAsync().ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Warn("sync", "The data session did not start syncing; the local copy stays.", ex); }
    }

    /// <summary>
    /// Ends the data session when its account leaves (sign-out, switch, deletion; each has
    /// stopped the data service already): reminders unbound, panels disposed, the services dropped.
    /// </summary>
    private void EndDataSession()
    {
        var data = _data;
        if (data == null) return;
        UnbindReminders();
        DisposeSectionPanels();
        RaiseSectionPanels();
        data.SyncStatusChanged -= OnSyncStatusChanged;
        data.ChangesRefused -= OnChangesRefused;
        _data = null;
        _tasksSvc = null;
        _projectsSvc = null;
        _notesSvc = null;
        _templatesSvc = null;
        _activitySvc = null;
        ActiveTaskEditor = null;
        Tasks.Clear();
        NewTaskCommand.RaiseCanExecuteChanged();
        QuickAddCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(Rows));
    }

    private void RaiseSectionPanels()
    {
        OnPropertyChanged(nameof(ProjectsVm));
        OnPropertyChanged(nameof(NotesVm));
        OnPropertyChanged(nameof(TemplatesVm));
        OnPropertyChanged(nameof(FriendsVm));
    }

    private void ShowSignIn(bool accountAware)
    {
        CancelAccessHold();
        // The signed-in card keeps the account, and its session, on the way to the plans.
        if (!accountAware) EndDataSession();
        var signIn = new SignInViewModel(_account, _entitlements, _analytics, _platform) { IsAccountAware = accountAware };
        signIn.SignedIn += () => _ = RouteAfterAuthAsync(true);
        signIn.AccountStackRebuildRequested += RebuildAccountStackAsync;
        // The signed-in card's Continue goes on to the plans the access calls for (not the fresh
        // sign-in step again, which is this page).
        signIn.ContinueToPlansRequested += () => _ = RouteAfterExperienceAsync(false);
        _money = null;
        OnPropertyChanged(nameof(Money));
        Screen = ShellScreen.SignIn;
        StatusBanner = "";
        OverlayViewModel = signIn;
    }

    /// <summary>The signed-in card's "use a different account": the same sign-out as the plans' switch.</summary>
    public Task SignOutAndReturnToSignInAsync() => OnSwitchAccountAsync();

    private async Task OpenSettings()
    {
        if (_account == null || _data == null) return;
        var reports = await ReadLibraryReportsEnabledAsync();
        var settings = new SettingsViewModel(_account, _entitlements, _subscription, _analytics, _diagnostics, _shares,
            _data, _settings, _platform,
            () => _updater = UpdateProviderRegistry.Create(_platform, _settings),
            () => _updater,
            reports);
        settings.CloseRequested += () => UiDispatcher.Post(() =>
        {
            if (!ReferenceEquals(OverlayViewModel, settings)) return;
            Screen = ShellScreen.Main;
            OverlayViewModel = null;
        });
        settings.SignedOut += () => UiDispatcher.Post(() =>
        {
            EndRemindersForAccount();
            _analytics?.SetAppSessionToken(null);
            _ = BindOnboardingAccountAsync();
            ShowSignIn(false);
        });
        settings.ThemeChanged += () => ThemeRoamed?.Invoke();
        AttachNotificationSettings(settings);
        Screen = ShellScreen.Settings;
        OverlayViewModel = settings;
    }

    /// <summary>The sidebar's choice: an item (the GTK sidebar) or a section.</summary>
    private void SelectSection(object? parameter)
    {
        SidebarSection? section = parameter switch
        {
            SidebarItem item => item.Section,
            SidebarSection s => s,
            _ => null,
        };
        if (section is not { } chosen) return;
        if (chosen == SidebarSection.Settings)
        {
            OpenSettingsCommand.Execute(null);
            return;
        }
        // Each visit to a section draws a fresh empty-state message.
        _emptyStateIndex = EmptyStates.Draw(null);
        ShowSection(chosen);
    }

    /// <summary>
    /// Marks the sidebar item the section belongs to: Upcoming and Inbox are Today's
    /// subsections, My notes is Notes; Search has none.
    /// </summary>
    private void UpdateSelection()
    {
        var shown = _selectedSection switch
        {
            SidebarSection.Upcoming or SidebarSection.Inbox => SidebarSection.Today,
            SidebarSection.MyNotes => SidebarSection.Notes,
            var s => s,
        };
        foreach (var item in Sidebar) item.IsSelected = item.Section == shown;
        OnTaskSectionChanged();
        OnPropertyChanged(nameof(IsInboxMode));
        OnPropertyChanged(nameof(IsTodayRow));
    }

    /// <summary>Called by the host on exit: a staged update is applied as the app closes.</summary>
    public void ApplyPendingUpdateOnExit() => _updater?.ApplyStagedUpdateOnExit();

    /// <summary>A reminder saved in the editor: the list's row for that task is redrawn from the data.</summary>
    private void RepaintSavedRow(TLTask task, int minutes, bool timed)
    {
        if (Tasks.Any(row => row.Id == task.Id)) UiDispatcher.Post(RefreshTaskList);
    }

    // ---- quick-add project pin and the #tag picker ----

    public void ClearQuickAddProject()
    {
        if (_quickAddProjectId is null && _quickAddProjectName is null) return;
        _quickAddProjectId = null;
        _quickAddProjectName = null;
        RaiseQuickAddPin();
    }

    private void PinQuickAddProject(string id, string name)
    {
        _quickAddProjectId = id;
        _quickAddProjectName = name;
        RaiseQuickAddPin();
    }

    private void RaiseQuickAddPin()
    {
        OnPropertyChanged(nameof(QuickAddProjectName));
        OnPropertyChanged(nameof(HasQuickAddProject));
        OnQuickAddPinChanged();
    }

    private void SetProjectTagSuggestions(IReadOnlyList<ProjectTagSuggestion> suggestions)
    {
        if (suggestions.SequenceEqual(_projectTagSuggestions)) return;
        var wasOpen = IsProjectTagPickerOpen;
        _projectTagSuggestions = suggestions;
        _projectTagHighlight = 0;
        OnPropertyChanged(nameof(ProjectTagSuggestions));
        OnPropertyChanged(nameof(ProjectTagHighlight));
        if (wasOpen != IsProjectTagPickerOpen) OnPropertyChanged(nameof(IsProjectTagPickerOpen));
    }

    /// <summary>
    /// Takes a picker row: the project it names (created first for a "Create" row) becomes the
    /// quick add's pin and the typed #tag leaves the text. <paramref name="viaReturn"/> says
    /// whether Return or a click chose it; both take the same path.
    /// </summary>
    public bool AcceptProjectTag(ProjectTagSuggestion suggestion, bool viaReturn = true)
    {
        _acceptingProjectTag = true;
        try
        {
            var id = suggestion.IsCreate ? CreateQuickAddProject(suggestion.Name) : suggestion.Id;
            if (id is null) return false;
            QuickAddText = WithoutProjectTag(_quickAddText);
            PinQuickAddProject(id, suggestion.Name);
            CloseProjectTagPicker();
            return true;
        }
        finally
        {
            _acceptingProjectTag = false;
        }
    }

    private string WithoutProjectTag(string text)
    {
        string? query;
        try { query = NLParser.Parse(text, null, QuickAddSkipping).ProjectQuery; }
        catch { return text; }
        if (query is null) return text;
        var tag = "#" + query;
        var at = text.LastIndexOf(tag, StringComparison.Ordinal);
        if (at < 0) return text;
        return (text[..at].TrimEnd() + " " + text[(at + tag.Length)..].TrimStart()).Trim();
    }

    /// <summary>Closes the picker for the text as it stands; false when it was not open.</summary>
    private bool CloseProjectTagPicker()
    {
        var wasOpen = IsProjectTagPickerOpen;
        _projectTagDismissedFor = _quickAddText;
        SetProjectTagSuggestions(Array.Empty<ProjectTagSuggestion>());
        return wasOpen;
    }
}
