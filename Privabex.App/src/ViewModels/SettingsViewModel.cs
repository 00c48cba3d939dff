namespace Privabex.App.ViewModels;

using Privabex.App.Models;
using Privabex.App.Services;
using Privabex.App.Services.Updates;
using Privabex.App.Logging;

using Privabex.App.Utilities;

using Privabex.Sync;

/// <summary>
/// Settings: account and plan, updates, theme, plan sharing, and the support and legal links,
/// which open through the platform.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    readonly BravelyAccountService account;
    readonly EntitlementService entitlements;
    readonly SubscriptionService subscription;
    readonly AnalyticsService analytics;
    readonly DiagnosticUploader diagnostics;
    readonly EntitlementShareService shares;
    readonly PrivabexDataService data;
    readonly AppSettings settings;
    readonly IPlatform platform;
    /// <summary>Guards the manual "Send Diagnostic Report" button against double-click — the
    /// upload is a network round-trip, so a second click while the first is still in flight
    /// would produce two server-side rows the user never asked for.</summary>
    bool _diagnosticUploadInFlight;
    /// <summary>
    /// Rebuilds the Velopack provider when the beta toggle changes the update channel, so the
    /// running manager follows the new channel without an app restart.
    /// </summary>
    readonly System.Func<VelopackUpdateProvider> recreateUpdateProvider;
    /// <summary>Returns the currently-installed update provider, so a check acts on the manager
    /// that is live now.</summary>
    readonly System.Func<VelopackUpdateProvider> currentUpdateProvider;

    public string SignedInAsLabel => "Signed in as";

    // Account rows: device management and data export open the account page.
    public RelayCommand? OpenManageDevicesCommand { get; private set; }
    public RelayCommand? OpenExportMyDataCommand { get; private set; }

    // ONE SUITE — accounts. The cross-app rows the account service supplies; a tap on an app
    // not owned opens its product page.
    public RelayCommand? OpenAccountAppCommand { get; private set; }

    void InitAccountRows()
    {
        OpenManageDevicesCommand = new RelayCommand(() =>
       platform.OpenUrl("https://studio.example/account"));
        OpenExportMyDataCommand = new RelayCommand(() =>
       platform.OpenUrl("https://studio.example/account"));
        OpenAccountAppCommand = new RelayCommand(p =>
        {
            // Rows for apps the account already owns do nothing when tapped.
            if (p is AccountAppItem app && !app.Owned)
            {
                platform.OpenUrl(app.ProductUrl);
            }
        });
        // ONE SUITE — accounts. The suite's apps come from the session, read once; until that
        // read lands (or when it returns nothing) the list holds this app alone.
        AccountApps.Add(new AccountAppItem("privabex", "Todoing.ly", OwnsThisApp));
        _ = LoadAccountAppsAsync();
    }

    /// <summary>Owning this app is the session's ACCESS STATE, which holds shared plans and trials
    /// — never a local flag. Read at the moment the row is built.</summary>
    bool OwnsThisApp => account.AccessState.Kind == BravelyAccount.Onboarding.AccessStateKind.Entitled;

    async System.Threading.Tasks.Task LoadAccountAppsAsync()
    {
        if (!account.IsSignedIn)
        {
            return;
        }

        AccountAppsSnapshot snapshot;
        try
        {
            // Passing default means no cancellation, so the read runs to the end even if the page
            // is closed.
            snapshot = await account.GetAccountAppsAsync(default).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed read leaves the local list — this app alone — which is the documented state,
            // not an error to the user. Logged so it is not invisible.
            AppLog.Warn("Settings", "The account's app list could not be read; showing this app only.", ex);
            return;
        }

        // An empty list keeps the single local row rather than clearing the section.
        if (snapshot.Apps.Count == 0)
        {
            return;
        }

        var items = AccountAppItem.FromSnapshot(snapshot.Apps, "privabex", OwnsThisApp);
        // The snapshot was awaited with ConfigureAwait(false), so the bound collection is changed
        // on the UI thread through the dispatcher.
        await UiDispatcher.InvokeAsync(() =>
        {
            AccountApps.Clear();
            foreach (var item in items)
            {
                AccountApps.Add(item);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes the plan-state-derived display properties, so the plan sentence re-reads the
    /// session.
    /// </summary>
    public void RefreshPlanStatus() => OnPropertyChanged(nameof(ProStatusLabel));

    public System.Collections.ObjectModel.ObservableCollection<AccountAppItem> AccountApps { get; } = new();

    public SettingsViewModel(BravelyAccountService account, EntitlementService entitlements,
        SubscriptionService subscription, AnalyticsService analytics, DiagnosticUploader diagnostics,
        EntitlementShareService shares, PrivabexDataService data, AppSettings settings, IPlatform platform,
        System.Func<VelopackUpdateProvider> recreateUpdateProvider,
        System.Func<VelopackUpdateProvider> currentUpdateProvider,
        bool? libraryReportsEnabled = null)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.subscription = subscription;
        this.analytics = analytics;
        this.diagnostics = diagnostics;
        this.shares = shares;
        this.data = data;
        this.settings = settings;
        this.platform = platform;
        this.recreateUpdateProvider = recreateUpdateProvider;
        this.currentUpdateProvider = currentUpdateProvider;

        // Taken from the live analytics service, so the toggle starts from what is actually in
        // effect.
        _telemetryEnabled = analytics.TelemetryEnabled;

        _betaUpdatesEnabled = settings.ResolveBetaUpdates(VelopackUpdateProvider.InstalledIsPrerelease(platform));
        // Reflect the effective diagnostic-report setting in the toggle; manual reports can still
        // go through either way.
        _diagnosticsEnabled = Privabex.App.Onboarding.DiagnosticsConsentRule.ShowsOn(settings.DiagnosticsEnabled, libraryReportsEnabled);
        // Honour the user's explicit setting, else follow the device's clock convention.
        _use24HourTime = settings.Use24HourTime ?? TimeFormatting.LocalePrefers24Hour;
        _verboseDiagnosticsEnabled = AppLog.IsVerboseActive();

        RestorePurchasesCommand = new RelayCommand(RestoreAsync, () => !_isBusy);
        ManageSubscriptionCommand = new RelayCommand(() => account.OpenManageSubscriptionAsync(), () => !_isBusy);
        // Also requires an active trial, so RaiseProState re-evaluates this command after each
        // plan change.
        UnlockProCommand = new RelayCommand(UnlockProAsync, () => !_isBusy && subscription.IsTrialActive);
        CheckForUpdatesCommand = new RelayCommand(CheckForUpdates);
        UpdateNowCommand = new RelayCommand(UpdateNow);
        UpdateLaterCommand = new RelayCommand(UpdateLater);
        SendDiagnosticReportCommand = new RelayCommand(SendDiagnosticReportAsync, () => !_isBusy && account.IsSignedIn);
        SignOutCommand = new RelayCommand(SignOutAsync, () => !_isBusy);
        OpenPrivacyCommand = new RelayCommand(() => platform.OpenUrl("https://studio.example/privacy/privabex"));
        OpenTermsCommand = new RelayCommand(() => platform.OpenUrl("https://studio.example/terms/privabex"));
        OpenSupportCommand = new RelayCommand(() => platform.OpenUrl(SettingsLinks.Contact(platform.PlatformName)));
        OpenFeedbackCommand = new RelayCommand(() => platform.OpenUrl(SettingsLinks.Contact(platform.PlatformName)));
        OpenWebsiteCommand = new RelayCommand(() => platform.OpenUrl("https://studio.example"));
        // Does nothing when no one subscribes to CloseRequested.
        BackCommand = new RelayCommand(() => CloseRequested?.Invoke());

        // Current appearance, then the full option sets per section.
        SelectedThemeId = CosmosThemes.NormalizeThemeId(settings.ThemeId);
        SelectedMode = CosmosThemes.NormalizeMode(settings.AppearanceMode);
        SelectedAppIconId = CosmosThemes.NormalizeAppIconId(settings.AppIconId);
        ThemeOptions = CosmosThemes.All
            .Select(t => new ThemeSwatch(t.Id, t.DisplayName, t.Accent, t.IsPremium))
            .ToList();
        ModeOptions = new List<AppearanceModeOption>
        {
            new("dark", "Dark"),
            new("medium", "Medium"),
            new("light", "Light"),
        };
        var icons = new List<AppIconSwatch>
        {
            new(string.Empty, "Default", CosmosThemes.ById("stellar").IconBackground),
        };
        icons.AddRange(CosmosThemes.All.Select(t => new AppIconSwatch(t.Id, t.DisplayName, t.IconBackground)));
        AppIconOptions = icons;

        SelectThemeCommand = new RelayCommand(p => SelectTheme(p as string));
        SelectModeCommand = new RelayCommand(p => SelectMode(p as string));
        SelectAppIconCommand = new RelayCommand(p => SelectAppIcon(p as string));

        // One connected person: the owner invites a partner by email.
        InvitePartnerCommand = new RelayCommand(InvitePartnerAsync, () => !_shareBusy && !string.IsNullOrWhiteSpace(_inviteEmail));
        EndShareCommand = new RelayCommand(EndShareAsync, () => !_shareBusy);

        // Runs after the three option lists exist, so the current selection gets marked on them.
        UpdateAppearanceSelection();
        InitAccountRows();
        // Started without awaiting: the section stays hidden until the read lands, and it is
        // skipped entirely when signed out.
        _ = LoadSharesAsync();
    }

    private void SelectTheme(string? id)
    {
        var normalized = CosmosThemes.NormalizeThemeId(id);
        // An unchanged pick returns before anything is saved, roamed or raised, so tapping the
        // current swatch costs nothing.
        if (normalized == SelectedThemeId)
        {
            return;
        }

        SelectedThemeId = normalized;
        settings.ThemeId = normalized;
        settings.Save();
        // Cross-device sync of the preference; best-effort.
        _ = data.UpdateRoamingSettingsAsync(s =>
        {
            s.Theme = normalized;
            s.LegacyAppTheme = normalized;
        });
        UpdateAppearanceSelection();
        OnPropertyChanged(nameof(SelectedThemeId));
        ThemeChanged?.Invoke();
    }

    private void SelectMode(string? mode)
    {
        var normalized = CosmosThemes.NormalizeMode(mode);
        if (normalized == SelectedMode)
        {
            return;
        }

        SelectedMode = normalized;
        settings.AppearanceMode = normalized;
        settings.Save();
        _ = data.UpdateRoamingSettingsAsync(s => s.AppearanceMode = normalized);
        UpdateAppearanceSelection();
        OnPropertyChanged(nameof(SelectedMode));
        ThemeChanged?.Invoke();
    }

    private void SelectAppIcon(string? id)
    {
        var normalized = CosmosThemes.NormalizeAppIconId(id);
        if (normalized == SelectedAppIconId)
        {
            return;
        }

        SelectedAppIconId = normalized;
        settings.AppIconId = normalized;
        // The result of Save is kept only for the log line below.
        var saved = settings.Save();
        _ = data.UpdateRoamingSettingsAsync(s => s.AppIcon = normalized);

        // Tray-icon color follows the EFFECTIVE app icon — an explicit "Default" selection
        // inherits the theme — so resolve the fallback through ThemeId and log both ids.
        var effective = CosmosThemes.EffectiveIconId(normalized, settings.ThemeId);
        const string log = "settings";
        AppLog.Info(log,
            $"App icon picked id='{(normalized.Length == 0 ? "(default)" : normalized)}' " +
            $"effective='{effective}' trayHex='{CosmosThemes.IconBackgroundHexFor(effective) ?? "(default/packaged)"}' saved={saved}.");

        UpdateAppearanceSelection();
        OnPropertyChanged(nameof(SelectedAppIconId));
        ThemeChanged?.Invoke();
    }

    private void UpdateAppearanceSelection()
    {
        foreach (var theme in ThemeOptions)
        {
            theme.IsSelected = theme.Id == SelectedThemeId;
        }

        foreach (var mode in ModeOptions)
        {
            mode.IsSelected = mode.Id == SelectedMode;
        }

        foreach (var icon in AppIconOptions)
        {
            icon.IsSelected = icon.Id == SelectedAppIconId;
        }
    }

    // App & version.

    public string AppName => "Todoing.ly";

    public string VersionLabel => $"Version {Constants.Version}";

    // Account.

    public string AccountLabel
    {
        get
        {
            if (!account.IsSignedIn)
            {
                // While the stored session is still being read, the label says it is checking
                // rather than claiming the user is signed out.
                return account.IsSessionStorageHolding ? "Checking your account…" : "Not signed in";
            }

            // A signed-in session with no email still reads as signed in.
            return account.SignedInEmail ?? "Signed in";
        }
    }

    public bool IsSignedIn => account.IsSignedIn;

    public bool ShowUpgrade => subscription.IsTrialActive;

    public string ProStatusLabel
    {
        get
        {
            if (!account.IsSignedIn)
            {
                return account.IsSessionStorageHolding ? "Checking your account…" : "Not signed in";
            }

            // The shared status sentence over the session's access state.
            var now = DateTimeOffset.UtcNow;
            return PlanStatusLabel.For(account.AccessState.Kind, account.AccessState.Remaining(now),
                account.Trial, now);
        }
    }

    public string ThemesLockLabel => "Premium themes and app icons are unlocked. Pick yours below.";

    /// <summary>The cosmos theme, mode, and app-icon option sets the markup binds to, with the
    /// current selection marked.</summary>
    public IReadOnlyList<ThemeSwatch> ThemeOptions { get; }
    public IReadOnlyList<AppearanceModeOption> ModeOptions { get; }
    public IReadOnlyList<AppIconSwatch> AppIconOptions { get; }

    /// <summary>Tap a theme swatch to apply it everywhere.</summary>
    public RelayCommand SelectThemeCommand { get; }
    public RelayCommand SelectModeCommand { get; }
    public RelayCommand SelectAppIconCommand { get; }

    public string SelectedThemeId { get; private set; }
    public string SelectedMode { get; private set; }
    public string SelectedAppIconId { get; private set; }

    /// <summary>Raised when the user changes the theme so every open page can apply it.</summary>
    public event Action? ThemeChanged;

    public string UpgradeLabel => "Choose a plan";

    // Actions & updates.

    public RelayCommand RestorePurchasesCommand { get; }
    public RelayCommand ManageSubscriptionCommand { get; }
    public RelayCommand UnlockProCommand { get; }
    public RelayCommand CheckForUpdatesCommand { get; }
    public RelayCommand UpdateNowCommand { get; }
    public RelayCommand UpdateLaterCommand { get; }
    public RelayCommand SendDiagnosticReportCommand { get; }
    /// <summary>Sign out: sync stops, the stored sign-in clears, and the entitlements return to
    /// the anonymous user.</summary>
    public RelayCommand SignOutCommand { get; }

    // Legal & support.

    public RelayCommand OpenPrivacyCommand { get; }
    public RelayCommand OpenTermsCommand { get; }
    public RelayCommand OpenSupportCommand { get; }
    public RelayCommand OpenFeedbackCommand { get; }
    public RelayCommand OpenWebsiteCommand { get; }
    public RelayCommand BackCommand { get; }

    // ONE SUITE — privacy. The global analytics opt-out: persisted here (its one home) and applied
    // to the live analytics service, so a switch takes effect without a restart.
    public bool TelemetryEnabled
    {
        get => _telemetryEnabled;
        set
        {
            if (SetField(ref _telemetryEnabled, value))
            {
                analytics.TelemetryEnabled = value;
                settings.AnalyticsOptOut = !value;          // AnalyticsOptOut is the PERSISTED inverse
                settings.Save();
            }
        }
    }
    private bool _telemetryEnabled;

    public string TelemetryDescription =>
        "Share anonymous usage analytics to help improve Todoing.ly. The contents of your tasks are never collected.";

    // Clock display: the user's explicit choice, applied to time formatting and roamed to the
    // account's other devices.
    public bool Use24HourTime
    {
        get => _use24HourTime;
        set
        {
            if (SetField(ref _use24HourTime, value))
            {
                TimeFormatting.Use24Hour = value;
                settings.Use24HourTime = value;
                settings.Use24HourTimeRoamed = true;
                settings.Save();
                _ = data.UpdateRoamingSettingsAsync(s => s.Use24HourTime = value);
            }
        }
    }
    private bool _use24HourTime;

    public string Use24HourTimeDescription => "Show times in 24-hour format (14:30) instead of 12-hour (2:30 PM).";

    // Per-category completion notification toggles.
    public NotificationSettingsViewModel Notifications
    {
        get => _notifications;
        set => SetField(ref _notifications, value);
    }
    private NotificationSettingsViewModel _notifications = null!;

    // Diagnostic-report opt-in.
    public string DiagnosticsToggleLabel =>
        "Send anonymous diagnostic reports when something goes wrong";

    // The description is the setting doing what the label promises — what travels, that tasks
    // never do, and that manual reports work either way.
    public string DiagnosticsDescription =>
        "Includes app version and OS version, plus recent app logs when available. Never includes the contents of your tasks. Manual reports always work either way.";

    public bool DiagnosticsEnabled
    {
        get => _diagnosticsEnabled;
        set
        {
            if (SetField(ref _diagnosticsEnabled, value))
            {
                settings.DiagnosticsEnabled = value;
                settings.Save();

                // The site-level consent is recorded too: turning on enables it, turning off
                // confirms the opt-out.
                _ = RecordDiagnosticsChoiceAsync(value);
            }
        }
    }
    private bool _diagnosticsEnabled;

    private async System.Threading.Tasks.Task RecordDiagnosticsChoiceAsync(bool enabled)
    {
        var client = BravelyAccount.Diagnostics.ErrorFirehoseClient.Shared;
        try
        {
            if (client == null)
            {
                if (enabled)
                {
                    // Nothing to record the choice on — snap the displayed toggle back rather than
                    // show a diagnostics-on state nothing backs.
                    await UiDispatcher.InvokeAsync(ShowDiagnosticsOff);
                }

                return;
            }

            if (enabled)
            {
                await client.Consent.EnableAsync();
            }
            else
            {
                // The property is already off, which is the user's intent regardless of the
                // network round-trip outcome.
                await client.Consent.ConfirmOptOutAsync();
            }
        }
        catch (Exception ex)
        {
            // The site-level half failed; roll the per-device toggle back too if it was the
            // switch that just flipped on, so the setting cannot show on while its account-level
            // half is off.
            AppLog.Warn("diagnostics", "Recording the reports choice from Settings faulted.", ex);
            if (enabled)
            {
                await UiDispatcher.InvokeAsync(ShowDiagnosticsOff);
            }
        }
    }

    /// <summary>
    /// Writes the backing field directly rather than the property, so no save and no second consent
    /// call follow, and the toggle only changes what is displayed.
    /// </summary>
    private void ShowDiagnosticsOff()
    {
        // Nothing to do if the toggle is already off, for example when the user switched it off
        // again before the consent call came back.
        if (!_diagnosticsEnabled)
        {
            return;
        }

        _diagnosticsEnabled = false;
        OnPropertyChanged(nameof(DiagnosticsEnabled));
    }

    // Verbose diagnostics toggle. When enabled, captures detailed logs and expires after 24 hours.
    public string VerboseDiagnosticsLabel => "Verbose diagnostics";

    public string VerboseDiagnosticsDescription =>
        "Captures detailed diagnostic logs for 24 hours to help investigate issues. Automatically turns off after 24 hours. Never includes the contents of your tasks.";

    public bool VerboseDiagnosticsEnabled
    {
        get => _verboseDiagnosticsEnabled;
        set
        {
            if (SetField(ref _verboseDiagnosticsEnabled, value))
            {
                AppLog.SetVerbose(value);
                settings.VerboseDiagnosticsEnabled = value;
                // The expiry is 24 hours from the moment of enabling, in UTC: on at 09:00 UTC
                // means off at 09:00 UTC the next day. Turning it off clears the expiry.
                settings.VerboseDiagnosticsEnabledUntil = value ? DateTime.UtcNow.AddHours(24.0) : null;
                settings.Save();
            }
        }
    }
    private bool _verboseDiagnosticsEnabled;

    public string SendDiagnosticReportLabel =>
        _diagnosticUploadInFlight ? "Sending…" : "Send Diagnostic Report";

    // Beta updates toggle. Turning it off defers rather than forces: an installed beta stays
    // until a stable release catches up.
    public string BetaUpdatesLabel => "Install beta updates";

    public string BetaUpdatesDescription =>
        "New features and changes land here first, and things may break occasionally. But if that's your jam, hop in. Turning this off keeps any beta you already have until a stable release catches up.";

    public bool BetaUpdatesEnabled
    {
        get => _betaUpdatesEnabled;
        set
        {
            if (SetField(ref _betaUpdatesEnabled, value))
            {
                // A toggle flip is a channel change — settle it the moment the user makes it,
                // with a check on a provider rebuilt for the new channel.
                OnBetaUpdatesToggledAsync(value);
            }
        }
    }
    private bool _betaUpdatesEnabled;

    private async System.Threading.Tasks.Task OnBetaUpdatesToggledAsync(bool beta)
    {
        DismissUpdatePrompt();

        // Persist the decided flag BEFORE the network call: the beta opt-in is stored intent,
        // not tied to the check's result.
        settings.BetaUpdatesEnabled = beta;
        // Stored with the value, marking the channel as the user's own choice.
        settings.BetaUpdatesDecided = true;
        settings.Save();

        analytics.Track("beta_updates_setting_changed", new Dictionary<string, object?> { ["enabled"] = beta });

        try
        {
            var result = await recreateUpdateProvider().CheckInteractiveAsync();
            await UiDispatcher.InvokeAsync(() =>
            {
                // Dismissed again after the check, clearing any prompt raised while it ran. This
                // path only shows the result's message and never opens the install prompt, even
                // when the result reports an update.
                DismissUpdatePrompt();

                UpdateStatusMessage = result.Message;
            });
        }
        catch (Exception ex)
        {
            // The stored flag is the decision — log and move on.
            AppLog.Warn("Settings", "Beta channel switch failed.", ex);
        }
    }

    public bool HasAvailableUpdate => _promptedUpdateProvider is not null;

    public string AvailableUpdateLabel => _availableUpdateVersion is null
        ? "A new version of Todoing.ly is ready to install."
        : $"Todoing.ly {_availableUpdateVersion} is ready to install.";

    private string? _availableUpdateVersion;
    private VelopackUpdateProvider? _promptedUpdateProvider;
    /// <summary>Latches the last version we fired the update_available funnel event for so a
    /// double-tap Check for Updates doesn't double-count.</summary>
    string? _lastNotifiedUpdateVersion;

    // ONE SUITE — plan sharing: the session's shares state (the server computes eligibility).
    EntitlementSharesState? _shares;
    bool _shareBusy;
    string? _shareNotice;
    string? _shareError;

    // Status messages.

    private string? _statusMessage;
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    /// <summary>Update status is shown independently of the account/restore status so a
    /// background check result can never overwrite a restore confirmation.</summary>
    private string? _updateStatusMessage;
    public string? UpdateStatusMessage
    {
        get => _updateStatusMessage;
        private set => SetField(ref _updateStatusMessage, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Only the commands whose CanExecute reads _isBusy are re-evaluated; the update
            // commands do not depend on it. Sign-in changes for SendDiagnosticReportCommand are
            // also picked up only when this flips.
            if (SetField(ref _isBusy, value))
            {
                RestorePurchasesCommand.RaiseCanExecuteChanged();
                ManageSubscriptionCommand.RaiseCanExecuteChanged();
                UnlockProCommand.RaiseCanExecuteChanged();
                SendDiagnosticReportCommand.RaiseCanExecuteChanged();
                SignOutCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public event Action? SignedOut;
    public event Action? CloseRequested;

    // Actions.

    /// <summary>
    /// Syncs purchases: refreshes the account and entitlements, then re-reads the account on
    /// <see cref="SyncPurchasesResult"/>'s backoff until the plan unlocks.
    /// </summary>
    private async Task RestoreAsync()
    {
        // Set before the first await so the five commands bound to IsBusy are disabled at once;
        // the finally clears it on every path, the sign-in early return included.
        IsBusy = true;
        StatusMessage = "Syncing…";

        try
        {
            // Sync purchases reads the session, like Unlock Pro — sign-in first (settings is
            // reachable without an account, so the intercept lives here too).
            if (!account.IsSignedIn)
            {
                StatusMessage = account.IsSessionStorageHolding
                    ? "Couldn't check your purchases just now. Please try again in a moment."
                    : "Sign in first to sync your purchases.";
                return;
            }

            // A state change arrives through account.PlanStateChanged.
            await account.RefreshIsProAsync();
            await entitlements.RefreshAsync();
            // Unlock is checked before each wait, so an already unlocked plan skips every delay.
            // After the last wait one more refresh runs, and its result is what the status line
            // reads.
            foreach (var wait in SyncPurchasesResult.Backoff)
            {
                if (subscription.IsUnlocked) { break; }
                await Task.Delay(wait);
                await account.RefreshIsProAsync();
            }

            await UiDispatcher.InvokeAsync(() =>
            {
                RaiseProState();
                // The line depends on both the unlock state and whether the last entitlement read
                // resolved, so a read that never resolved is reported differently from a plan that
                // is simply locked.
                StatusMessage = SyncPurchasesResult.Line(subscription.IsUnlocked, account.LastEntitlementReadResolved);

                // Restoring success counts too — a user whose subscription went missing should
                // be able to tell from the funnel that Restore fixed it, not just that they
                // clicked Unlock twice.
                if (subscription.IsUnlocked)
                {
                    analytics.Track("subscription_restored", new Dictionary<string, object?> { ["source"] = "settings" });
                }
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Settings", "Sync purchases could not check the account.", ex);
            await UiDispatcher.InvokeAsync(() => { StatusMessage = "Couldn't check your purchases just now. Please try again in a moment."; });
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task UnlockProAsync()
    {
        IsBusy = true;
        StatusMessage = "Opening checkout…";
        // Tracked before checkout is asked to open, so every attempt is counted, including ones
        // that later fail at 698.
        analytics.Track("checkout_started", new Dictionary<string, object?> { ["plan"] = "monthly", ["surface"] = "settings" });

        try
        {
            // The account mediates: checkout opens for the SESSION's account (never email-matched)
            // and waits through the SDK until the entitlement activates.
            var result = await account.StartCheckoutAsync("monthly");
            if (!result.DidOpen)
            {
                // The account's own error text is preferred when it gives one.
                StatusMessage = result.ErrorMessage ?? "Checkout is unavailable right now. Please try again.";
                analytics.Track("checkout_failed");
                return;
            }

            StatusMessage = "Activating your access…";
            // Returns false when activation is not confirmed in time, which selects the "being
            // processed" line below.
            var activated = await account.WaitForActivationAsync();

            // A state change arrives through account.PlanStateChanged.
            await UiDispatcher.InvokeAsync(() =>
            {
                RaiseProState();

                // Honest reporting: if activation times out we tell the user the purchase is being
                // processed rather than claiming a success the session doesn't confirm yet.
                if (activated)
                {
                    StatusMessage = "You're all set — thank you.";
                    analytics.Track("subscription_activated");
                }
                else
                {
                    StatusMessage = "Your purchase is being processed. We'll verify it shortly.";
                }
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    public event Func<DiagnosticReportModalRequest, Task>? DiagnosticReportReady;

    private async Task SendDiagnosticReportAsync()
    {
        if (_diagnosticUploadInFlight)
        {
            return;
        }

        _diagnosticUploadInFlight = true;
        OnPropertyChanged(nameof(SendDiagnosticReportLabel));
        IsBusy = true;
        // Clears any earlier status so a stale result is not shown during the upload.
        StatusMessage = null;

        try
        {
            // Round-trip the manual upload. The server hands back a short_code the user can quote
            // in a support email; we surface it in the success message so they don't have to hunt
            // for it. A failure leaves the status line empty and the modal reports it.
            string? shortCode = null;
            string? serverError = null;
            bool ok = false;
            try
            {
                shortCode = await diagnostics.UploadManualAsync();
                ok = true;
                analytics.Track("diagnostic_report_sent");
            }
            catch (InvalidOperationException ex)
            {
                // The server named the refusal — most commonly "site diagnostics are switched off"
                // (the account's own Library setting is off, so the per-device toggle this page can
                // show alone is not the whole story). Carried into the handler's modal so a report
                // that did not go out says WHY; an unnamed failure stays generic.
                serverError = ex.Message;
            }
            catch (System.Net.Http.HttpRequestException ex) when (ex.Data.Contains("server_error"))
            {
                // The server's named error, when it sent one, travels to the modal.
                serverError = ex.Data["server_error"] as string;
            }
            catch
            {
                // Network or auth-shaped failure — leave shortCode null and let the modal
                // surface the generic not-sent copy.
                serverError = null;
            }

            var capturedOk = ok;
            var codeForModal = shortCode;
            var errorForModal = serverError;

            // The status line is the modal-less fallback surface; the success moment itself is a
            // modal owned by the Settings page.
            await UiDispatcher.InvokeAsync(async () =>
            {
                // Success with a code reads "Report sent. Reference <code>.", success without one
                // reads the thank-you line, and a failure leaves the line empty for the modal.
                StatusMessage = capturedOk
                    ? codeForModal is { } code
                        ? $"Report sent. Reference {code}."
                        : "Report sent. Thank you."
                    : null;

                // Copied to a local so an unsubscribe between the null check and the call cannot
                // leave a null handler.
                var handler = DiagnosticReportReady;
                if (handler is not null)
                {
                    // The retry callback re-enters this method, so it gets past the in-flight
                    // guard only after this call's finally has cleared the flag; a retry started
                    // while the handler is still awaited returns at once.
                    await handler(new DiagnosticReportModalRequest(
                        capturedOk, codeForModal, errorForModal, SendDiagnosticReportAsync));
                }
            });
        }
        finally
        {
            // Runs even if the modal handler throws, so the button never stays stuck on
            // "Sending…".
            _diagnosticUploadInFlight = false;
            OnPropertyChanged(nameof(SendDiagnosticReportLabel));
            IsBusy = false;
        }
    }

    // Updates.

    private async Task CheckForUpdates()
    {
        DismissUpdatePrompt();
        UpdateStatusMessage = "Checking for updates…";

        try
        {
            // Use the Velopack manager this page owns (not a fresh instance) so the
            // Update-now prompt acts on the very update this check found.
            var provider = currentUpdateProvider();
            var result = await provider.CheckInteractiveAsync();

            await UiDispatcher.InvokeAsync(() =>
            {
                // Ready and available are handled alike: either one opens the install prompt bound
                // to this provider.
                if (result.Status is UpdateCheckStatus.UpdateReady or UpdateCheckStatus.UpdateAvailable)
                {
                    // Offer install in place; the manual message below is never shown for
                    // these, so clear it rather than leaving a stale "no updates" line.
                    UpdateStatusMessage = null;
                    ShowUpdatePrompt(result.Version, provider);
                }
                else
                {
                    UpdateStatusMessage = result.Message;

                    // Not an installed build, so point to the website.
                    if (result.Status == UpdateCheckStatus.NotInstalled)
                    {
                        // A build that was not installed through the updater shows the message and
                        // also opens the download page.
                        platform.OpenUrl("https://studio.example/privabex");
                    }
                }
            });
        }
        catch
        {
            await UiDispatcher.InvokeAsync(() => { UpdateStatusMessage = "Couldn't check for updates right now. Please try again later."; });
        }
    }

    private void UpdateNow()
    {
        var provider = _promptedUpdateProvider;
        if (provider is null)
        {
            return;
        }

        // On success the app restarts and nothing below runs; only a false result reaches the
        // dismissal and the retry message.
        if (!provider.ApplyPendingUpdateAndRestart(_availableUpdateVersion))
        {
            DismissUpdatePrompt();
            UpdateStatusMessage = "Couldn't finish the update right now. Please try again later.";
        }
    }

    private void UpdateLater()
    {
        if (_promptedUpdateProvider is null)
        {
            return;
        }

        // Read before DismissUpdatePrompt, which nulls the field the message needs.
        var version = _availableUpdateVersion;
        DismissUpdatePrompt();
        UpdateStatusMessage = version is null
            ? "Okay — the update will finish installing next time you open Todoing.ly."
            : $"Update {version} will finish installing next time you open Todoing.ly.";
    }

    private void ShowUpdatePrompt(string? version, VelopackUpdateProvider provider)
    {
        _availableUpdateVersion = version;
        _promptedUpdateProvider = provider;

        // Re-raise HasAvailableUpdate on EVERY reveal, not only when it was previously false,
        // so the panel shows for a freshly found update even when a prompt was already up.
        OnPropertyChanged(nameof(HasAvailableUpdate));
        OnPropertyChanged(nameof(AvailableUpdateLabel));

        // Funnel event fires once per distinct version we surface — keeps a double-tap (which
        // hits the same release twice) from being counted as two separate offerings.
        if (version != _lastNotifiedUpdateVersion)
        {
            _lastNotifiedUpdateVersion = version;
            analytics.Track("update_available", new Dictionary<string, object?> { ["to_version"] = version ?? "" });
        }
    }

    private void DismissUpdatePrompt()
    {
        // Skips the property notifications when no prompt is up, so repeated dismissals do not
        // make the panel rebind.
        if (_promptedUpdateProvider is null && _availableUpdateVersion is null)
        {
            return;
        }

        _availableUpdateVersion = null;
        _promptedUpdateProvider = null;
        OnPropertyChanged(nameof(HasAvailableUpdate));
        OnPropertyChanged(nameof(AvailableUpdateLabel));
    }

    private async Task SignOutAsync()
    {
        IsBusy = true;
        analytics.Track("sign_out_confirmed", new Dictionary<string, object?> { ["surface"] = "settings" });
        // There is no catch here: a failure in any step skips the later steps and the UI refresh,
        // and IsBusy is still cleared.
        try
        {
            // Stop sync, then clear the SDK account; account.PlanStateChanged fires for the shell.
            await data.StopAsync();
            await account.SignOutAsync();
            await entitlements.LogOutAsync();   // reconcile subscriptions to the anonymous user
            await UiDispatcher.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(IsSignedIn));
                OnPropertyChanged(nameof(AccountLabel));
                RaiseProState();
                // Raised after the bound labels are refreshed, so listeners see the signed-out
                // state.
                SignedOut?.Invoke();
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    // --- ONE SUITE — plan sharing -------------------------------------------------------------

    /// <summary>Sends the partner invitation: the address the owner names only travels to the
    /// server, which is what emails them the code.</summary>
    public RelayCommand InvitePartnerCommand { get; }

    /// <summary>Ends the active share (either side): the partner loses the access at once, or
    /// keeps any plan of their own they bought since.</summary>
    public RelayCommand EndShareCommand { get; }

    /// <summary>Why sharing is not offered to this device, or null when it is.</summary>
    private string? ShareBlockedReason
    {
        get
        {
            var shares = _shares;
            if (shares is null)
            {
                return null;
            }

            // Any existing share, owned or received, counts as not blocked even when CanShare is
            // false, so the section keeps showing that share and the End button.
            if (shares.CanShare || shares.OwnerShare is not null || shares.PartnerShare is not null)
            {
                return null;
            }

            // A blocked state with no reason from the server still yields a non-null value, so the
            // blocked headline and message are used instead of the invite form.
            return string.IsNullOrWhiteSpace(shares.BlockedReason) ? "unknown" : shares.BlockedReason;
        }
    }

    /// <summary>Whether the section is worth showing at all: hidden until the state is read, and
    /// when the server has sharing switched off.</summary>
    public bool ShowPlanSharing => _shares is not null && !string.Equals(ShareBlockedReason, "shares_disabled", StringComparison.Ordinal);

    public string ShareHeadline
    {
        get
        {
            var shares = _shares;
            if (shares is null)
            {
                return string.Empty;
            }

            if (ShareBlockedReason is not null)
            {
                return "Share Todoing.ly with one person";
            }

            if (shares.PartnerShare is not null)
            {
                return "Someone shared Todoing.ly with you";
            }

            var share = shares.OwnerShare;
            if (share is not null)
            {
                return string.Equals(share.Status, "pending", StringComparison.Ordinal)
                    ? "Invitation sent"
                    : "Shared with one person";
            }

            return "Share Todoing.ly with one person";
        }
    }

    public string ShareDetail
    {
        get
        {
            var shares = _shares;
            if (shares is null)
            {
                return string.Empty;
            }

            var reason = ShareBlockedReason;
            if (reason is not null)
            {
                return EntitlementShareService.ShareBlockedMessage(reason);
            }

            if (shares.PartnerShare is not null)
            {
                return "Your access comes from their plan, so it lasts as long as theirs does. You can't share it on to anyone else.";
            }

            var share = shares.OwnerShare;
            if (share is not null)
            {
                if (string.Equals(share.Status, "pending", StringComparison.Ordinal))
                {
                    // Falls back to "them" when the invite carries no address.
                    var who = string.IsNullOrWhiteSpace(share.InvitedEmail) ? "them" : share.InvitedEmail!;
                    return share.InviteExpiresAt is { } expires
                        ? $"Waiting for {who} to accept. The invitation expires {FormatShareDate(expires)}."
                        : $"Waiting for {who} to accept.";
                }

                // A missing or non-positive acceptance time gives an empty date rather than an
                // epoch date.
                var since = FormatShareDate(share.AcceptedAt);
                return string.IsNullOrWhiteSpace(share.InvitedEmail)
                    ? $"They have had Todoing.ly since {since}. Their access ends if your plan does, or whenever you end it here."
                    : $"{share.InvitedEmail} has had Todoing.ly since {since}. Their access ends if your plan does, or whenever you end it here.";
            }

            return "Your plan can cover one other person, like a partner you plan with. They get their own Todoing.ly on every device, at no extra cost, for as long as your plan is active. They can't share it on.";
        }
    }

    public bool ShowInviteForm
    {
        get
        {
            var shares = _shares;
            return shares is not null && shares.OwnerShare is null && shares.PartnerShare is null && ShareBlockedReason is null;
        }
    }

    public bool ShowEndShare
    {
        get
        {
            var shares = _shares;
            return shares is not null && (shares.OwnerShare is not null || shares.PartnerShare is not null);
        }
    }

    public string InviteEmailPlaceholder => "their@email.com";

    public string InviteEmail
    {
        get => _inviteEmail;
        set
        {
            // A null from the binding is stored as an empty string, so _inviteEmail is never null
            // and the Trim in InvitePartnerAsync is always safe to call.
            if (SetField(ref _inviteEmail, value ?? string.Empty))
            {
                InvitePartnerCommand.RaiseCanExecuteChanged();
            }
        }
    }
    private string _inviteEmail = string.Empty;

    public bool IsShareInputEnabled => !_shareBusy;

    public string InviteButtonLabel => _shareBusy
        ? "Sending…"
        : "Send invitation";

    public string EndShareLabel
    {
        get
        {
            if (_shareBusy)
            {
                return "Working…";
            }

            var shares = _shares;
            // A received share takes precedence, so a partner always sees the stop-using label.
            if (shares?.PartnerShare is not null)
            {
                return "Stop using this shared access";
            }

            var pending = shares?.OwnerShare;
            return pending is not null && string.Equals(pending.Status, "pending", StringComparison.Ordinal)
                ? "Cancel invitation"
                : "End sharing";
        }
    }

    public string? ShareStatusMessage => _shareNotice;
    public bool HasShareStatusMessage => !string.IsNullOrEmpty(_shareNotice);
    public string? ShareErrorText => _shareError;
    public bool HasShareError => !string.IsNullOrEmpty(_shareError);

    async Task LoadSharesAsync()
    {
        // Signed out, there is no session to read.
        if (!account.IsSignedIn)
        {
            return;
        }

        EntitlementSharesState? next;
        try
        {
            next = await shares.FetchAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("shares", "Plan-sharing state could not be read; the section stays hidden this visit.", ex);
            next = null;
        }

        // An unread state stays invisible rather than showing an offer the server has not made.
        await UiDispatcher.InvokeAsync(() =>
        {
            // A failed read stores null, which hides the whole section (ShowPlanSharing is false)
            // until the next successful load.
            _shares = next;
            RaiseShareState();
        });
    }

    async Task InvitePartnerAsync()
    {
        // The address is trimmed before sending, so surrounding spaces never reach the server; an
        // empty result sends nothing and leaves the busy state untouched.
        var email = _inviteEmail.Trim();
        if (email.Length == 0)
        {
            return;
        }

        _shareBusy = true;
        _shareNotice = null;
        _shareError = null;
        RaiseShareState();

        string? notice = null;
        string? error = null;
        var invited = false;

        try
        {
            // ConfigureAwait(false) may resume off the UI thread, which is why the state below is
            // written through the dispatcher.
            var result = await shares.InvitePartnerAsync(email).ConfigureAwait(false);
            invited = true;

            // The share exists either way; say whether the email went out so an unsent one can be
            // retried.
            notice = result.InviteDelivered
                ? $"Invitation sent to {email}."
                : $"Invitation created for {email}, but the email could not be sent. End the share and try again.";
        }
        catch (EntitlementShareException ex)
        {
            error = EntitlementShareService.ShareErrorMessage(ex.Code);
        }
        catch (Exception ex)
        {
            AppLog.Warn("shares", "Sending the plan-sharing invitation failed.", ex);
            error = EntitlementShareService.ShareErrorMessage(null);
        }

        await UiDispatcher.InvokeAsync(() =>
        {
            if (invited)
            {
                // The field is cleared only after a successful invite, so a failed address stays
                // in the box for another try. It is set directly rather than through the setter,
                // which is why RaiseShareState raises InviteEmail.
                _inviteEmail = string.Empty;
            }

            _shareNotice = notice;
            _shareError = error;
            _shareBusy = false;
            RaiseShareState();
        });

        // Reconcile against the server's view after a successful invitation.
        if (invited)
        {
            // The fresh state replaces the local one; if this reload fails, _shares becomes null
            // and the section hides.
            await LoadSharesAsync().ConfigureAwait(false);
        }
    }

    async Task EndShareAsync()
    {
        var shares = _shares;
        if (shares is null)
        {
            return;
        }

        // The side to end is fixed from the state read at the start, before any reload can replace
        // _shares.
        var asPartner = shares.PartnerShare is not null;

        _shareBusy = true;
        _shareNotice = null;
        _shareError = null;
        RaiseShareState();

        string? error = null;
        var ended = false;
        try
        {
            await this.shares.EndShareAsync(asPartner).ConfigureAwait(false);
            ended = true;
        }
        catch (EntitlementShareException ex)
        {
            error = EntitlementShareService.ShareErrorMessage(ex.Code);
        }
        catch (Exception ex)
        {
            AppLog.Warn("shares", "Ending the plan share failed.", ex);
            error = EntitlementShareService.ShareErrorMessage(null);
        }

        await UiDispatcher.InvokeAsync(() =>
        {
            // The notice was already cleared when the call began; on success the reload that
            // follows rewrites the headline and detail.
            _shareError = error;
            _shareBusy = false;
            RaiseShareState();
        });

        if (ended)
        {
            await LoadSharesAsync().ConfigureAwait(false);
        }
    }

    static string FormatShareDate(long? epochMs)
    {
        // Null, zero and negative times all give an empty string.
        if (epochMs is not { } ms || ms <= 0)
        {
            return string.Empty;
        }

        return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()
            .ToString("MMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture);
    }

    void RaiseShareState()
    {
        OnPropertyChanged(nameof(ShowPlanSharing));
        OnPropertyChanged(nameof(ShareHeadline));
        OnPropertyChanged(nameof(ShareDetail));
        OnPropertyChanged(nameof(ShowInviteForm));
        OnPropertyChanged(nameof(ShowEndShare));
        // Raised here because InvitePartnerAsync clears _inviteEmail without going through the
        // setter.
        OnPropertyChanged(nameof(InviteEmail));
        OnPropertyChanged(nameof(IsShareInputEnabled));
        OnPropertyChanged(nameof(InviteButtonLabel));
        OnPropertyChanged(nameof(EndShareLabel));
        OnPropertyChanged(nameof(ShareStatusMessage));
        OnPropertyChanged(nameof(HasShareStatusMessage));
        OnPropertyChanged(nameof(ShareErrorText));
        OnPropertyChanged(nameof(HasShareError));
        InvitePartnerCommand.RaiseCanExecuteChanged();
        EndShareCommand.RaiseCanExecuteChanged();
    }

    void RaiseProState()
    {
        OnPropertyChanged(nameof(ShowUpgrade));
        OnPropertyChanged(nameof(ProStatusLabel));
        OnPropertyChanged(nameof(ThemesLockLabel));
        UnlockProCommand.RaiseCanExecuteChanged();
    }

    // MARK: - Inline string accessors for XAML bindings.

    public string VisitWebsiteLabel => "Visit Website";
    public string SendFeedbackLabel => "Send Feedback";
    public string ContactSupportLabel => "Contact Support";
    public string PrivacyPolicyLabel => "Privacy Policy";
    public string TermsOfServiceLabel => "Terms of Service";

    // ONE SUITE — the suite-wide data export, and the inbox-toast preference.

    /// <summary>Builds the tasks CSV export from the data service, stamped with the local
    /// time.</summary>
    public ExportFile CreateTasksCsvExport() => DataExport.TasksCsv(data, DateTime.Now);

    /// <summary>Builds the all-data JSON export from the data service, stamped with the local
    /// time.</summary>
    public ExportFile CreateAllDataJsonExport() => DataExport.AllDataJson(data, DateTimeOffset.Now);

    /// <summary>Fires the export-saved event after a save completed — ONLY then, per the suite
    /// contract, and never naming the target.</summary>
    public void ExportSaved(ExportFile file)
    {
        // Throws on null before anything is tracked; the event carries only the format and a count
        // bucket, never the saved path.
        ArgumentNullException.ThrowIfNull(file);
        analytics.Track(
            "tasks_exported",
            new Dictionary<string, object?>
            {
                ["format"] = file.Format,
                ["count_bucket"] = SyncStrip.CountBucket(file.TaskCount),
            });
    }

    /// <summary>
    /// The "tasks flow into Todoing.ly" transition toast — a preference on the account's synced
    /// settings.
    /// </summary>
    public bool ShowInboxToast
    {
        get => RoamingSettings.ShowInboxToast(data.SyncedSettings);
        set
        {
            // Comparing first avoids a roaming write and a notification when the value is
            // unchanged.
            if (ShowInboxToast == value)
            {
                return;
            }

            // Best-effort write to the synced settings.
            _ = data.UpdateRoamingSettingsAsync(s => s.ShowInboxToast = value);
            OnPropertyChanged(nameof(ShowInboxToast));
        }
    }

    /// <summary>
    /// Records one opened Settings section. The tab arrives by its stable wire name (see
    /// <see cref="TabNames"/>), so the event's values stay a closed set.
    /// </summary>
    public void TabViewed(string? tab)
    {
        // Null or blank tab names are dropped, so the event's tab value never arrives empty.
        if (string.IsNullOrWhiteSpace(tab))
        {
            return;
        }

        analytics.Track("settings_viewed", new Dictionary<string, object?> { ["tab"] = tab });
    }

    /// <summary>The wire names of the <c>settings_viewed</c> enumeration, in declaration order.
    /// Never reorder; extend by appending.</summary>
    public static readonly IReadOnlyList<string> TabNames =
        ["general", "appearance", "account", "updates", "help_diagnostics", "about"];
}
