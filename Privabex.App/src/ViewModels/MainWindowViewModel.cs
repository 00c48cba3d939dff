using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Privabex.App.Models;
using Privabex.App.Onboarding;
using Privabex.App.Services;
using Privabex.App.Services.Updates;
using Privabex.App.Services.Reminders;
using Privabex.App.Utilities;
using Privabex.App.Logging;
using BravelyAccount.Diagnostics;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, ITaskRowHost
{
    private bool _diagnosticsChoiceNeeded;

    /// <summary>
    /// How many times access is re-read after a confirmed purchase before we give up.
    /// </summary>
    private const int EntitlementConfirmAttempts = 3;

    private readonly IPlatform _platform;
    private BravelyAccountService _account;
    private EntitlementService _entitlements;
    private SubscriptionService _subscription;
    private AnalyticsService _analytics;
    private PrivabexDataService _data;
    private TaskService _tasksSvc;
    private ProjectService _projectsSvc;
    private NoteService _notesSvc;
    private TemplateService _templatesSvc;
    private ActivityService _activitySvc;
    private DiagnosticUploader _diagnostics;
    private EntitlementShareService _shares;
    private VelopackUpdateProvider _updater;
    private AppSettings _settings = new();
    private readonly PayFirstOnboardingState _pendingPurchase;

    private readonly AccountStackLatch<BravelyAccountService> _accountStack = new();
    private string _lastInstallId = "";

    private ShellScreen _screen = ShellScreen.Loading;
    private object _overlayViewModel;
    private string _statusBanner = "Starting up…";
    private SidebarSection _selectedSection = SidebarSection.Today;
    private SyncStatus _syncStatus = SyncStatus.Initial;

    public string AllTasksCountLine { get; private set; } = "";

    public TaskSelection Selection { get; } = new();

    private readonly ProjectTabMemory _projectTabs = new();

    private string _quickAddText = "";
    private IReadOnlyList<ProjectTagSuggestion> _projectTagSuggestions = Array.Empty<ProjectTagSuggestion>();
    private int _projectTagHighlight;
    private string _projectTagDismissedFor;
    private bool _acceptingProjectTag;
    private string _quickAddProjectId;
    private string _quickAddProjectName;
    private readonly KeywordTracker _quickAddTracker = new();
    private readonly HashSet<string> _quickAddDismissed = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<QuickAddChip> _quickAddChips = Array.Empty<QuickAddChip>();
    private bool _smartInputWasEnabled = true;
    private readonly TaskFilter _filter = new();
    private object _activeTaskEditor;
    private DateTimeOffset? _settingsApplied;
    private string _taskNotice;
    private CancellationTokenSource _taskNoticeTimer;

    /// <summary>
    /// Post-auth navigation, which gets committed by more than one caller: the access
    /// poll, every write's own trial-expiry probe, a purchase, and the on-disk resume. Two
    /// committing at once each fetch the shared blob, so the second assembles from state
    /// the first has already emptied -- its budget is zero, it resolves to Welcome, and
    /// it writes that back over the step the first one just committed. The member is the
    /// exclusion, so every caller is covered rather than only the ones that remember.
    /// </summary>
    private int _postAuthRoutes;
    /// <summary>
    /// Capacity one means launch routing runs one at a time. A semaphore can be held across awaits,
    /// which a lock statement cannot.
    /// </summary>
    private readonly SemaphoreSlim _launchRouteGate = new(1, 1);
    /// <summary>
    /// This is a plain monitor, so it guards synchronous sections only.
    /// </summary>
    private readonly object _postAuthRouteGate = new();
    private bool _landingDeferredByRoute;
    private LaunchRequest _pendingLaunch;
    private bool _watchingForLaunch;
    private string _quickAddSource;
    private bool _hotkeyStatusSent;
    private CancellationTokenSource _launchHoldCts;
    private bool _holdOffersSignIn;
    private bool _holdOffersRetry;
    private int _holdRetrying;
    private RelayCommand _holdSignInCommand;
    private RelayCommand _holdRetryCommand;

    private OnboardingFlow _flow;
    private OnboardingAccountBinding _onboardingBinding;
    private readonly DeferredOnboardingHost _onboardingHost = new();
    private readonly OnboardingSignals _signals = new();
    private OnboardingState _onboardingState = OnboardingState.Empty;
    private AccessState _access = AccessState.Unknown;
    private bool _experiencePending;
    private bool _experienceRunning;
    private bool _nudgeShownThisSession;
    private CancellationTokenSource _experienceCts;
    private bool _firstValueWritePathReady;
    private bool _preparingFirstValueAccess;
    private PaywallViewModel _money;

    /// <summary>
    /// The status line the access wait shows while the entitlement is read.
    /// </summary>
    private string _pendingActivationStatus;
    private System.Timers.Timer _chipTimer;

    /// <summary>
    /// The stamp the watch last read, which is what the next check is ordered after
    /// rather than wall time -- a backwards clock must not stop it firing. Null until
    /// the first read.
    /// </summary>
    private DateTimeOffset? _trialWatchReadAt;

    /// <summary>One watch read at a time: the timer and a returning page both ask.</summary>
    private bool _trialWatchReading;

    /// <summary>
    /// The short follow-ups after a write, cancelled again each time one is scheduled so
    /// there is only ever one pending.
    /// </summary>
    private CancellationTokenSource _trialWatchFollowUps;

    /// <summary>Which access the committed screens were minted for.</summary>
    private AccessStateKind _sessionMintedFor;

    private CancellationTokenSource _accessHoldCts;
    private bool _accessHoldRunning;
    private NotificationSwitch _notificationSwitch;
    private ReminderCoordinator _reminders;
    private NotificationSettingsViewModel _notificationSettings;
    private TaskEditViewModel _reminderEditor;
    private bool _remindersNeedAppRunning;
    private bool? _paintedNoDate;
    private bool _accountLoadedThisSession;
    private string _permissionNotice;
    private RelayCommand _dismissPermissionNotice;
    private bool _quickAddHasContent;
    private bool _inboxToastVisible;
    private CancellationTokenSource _inboxToastTimer;
    private bool _syncRetrying;
    private RelayCommand _syncRetryCommand;
    private SyncStripState _strip = SyncStripState.Hidden;
    private TaskRowController _rows;
    private PrivabexDataService _rowsFor;
    private UndoService _undoWatched;
    private bool _emptyStateWasEmpty;
    private int _emptyStateIndex = EmptyStates.Draw(null);
    private bool _selectionWired;
    private CalendarPage _calendar;
    private bool _statsFromFlame;
    private DateTimeOffset _streakCheckedAt = DateTimeOffset.MinValue;
    private string _historyProjectFilter;

    public const string FriendRequestBannerAction = "View";

    /// <summary>
    /// Data for the delete-account prompt. Null without an account to authenticate the
    /// request with -- there is no one to delete and nothing to delete with.
    /// </summary>
    public DeleteAccountViewModel CreateDeleteAccount()
    {
        // Both the account and the data service are needed: one to authenticate the request, the
        // other for its data token.
        if (_account == null || _data == null) return null;
        return new DeleteAccountViewModel(() => DeleteAccountAsync());
    }

    /// <summary>
    /// The whole of deleting an account: close with BAS, clear the synced rows, then wipe
    /// the local copy and every credential the app holds. One method so the view model and
    /// the app agree on what happened, and so the ordering -- close, purge, tear down,
    /// sign out, go home -- is decided once rather than at whichever call site ran last.
    /// </summary>
    internal async Task<AccountDeletionOutcome> DeleteAccountAsync(CancellationToken ct = default)
    {
        // Refused is returned without touching anything. This is the same guard the prompt applies
        // before it is created.
        if (_account == null || _data == null) return AccountDeletionOutcome.Refused;

        // The account and data service are captured once. Every step of the flow, the teardown
        // included, then acts on the same account even if the fields are replaced while the awaits
        // run.
        var account = _account;
        var data = _data;
        var client = new AccountDeletionClient(() => account.GetBasAsync(), null);
        // The delegates are handed over in the order the deletion takes: take the data token,
        // close the account, purge the synced app data, tear down locally, then record the event.
        var flow = new AccountDeletionFlow(
            data.TakeDataTokenAsync,
            client.CloseAccountAsync,
            client.PurgeAppDataAsync,
            () => TearDownDeletedAccountAsync(account, data),
            () => _analytics?.Track("account_deleted", null));

        var outcome = await flow.RunAsync(ct).ConfigureAwait(false);

        // Any outcome but Deleted returns here with the screen left as it was. Welcome is only
        // shown once the account is really gone.
        if (outcome != AccountDeletionOutcome.Deleted)
        {
            _analytics?.Track("account_delete_failed", new Dictionary<string, object>
            {
                ["reason"] = AccountCopy.DeleteFailureReason(outcome),
            });
            return outcome;
        }

        // Welcome, not the sign-in page: the account is gone, so there is nothing to
        // sign back into and Settings' General section is no longer reachable.
        await UiDispatcher.InvokeAsync(() => ShowWelcome()).ConfigureAwait(false);
        return outcome;
    }

    /// <summary>
    /// Everything local that the signed-in account owned: the synced copy, its credentials,
    /// the licence, the preferences, and the analytics identity. Runs only after the synced
    /// rows were cleared, so a teardown that stops early still leaves the server empty.
    /// </summary>
    private async Task TearDownDeletedAccountAsync(BravelyAccountService account, PrivabexDataService data)
    {
        // Reminders follow the account. Stop and clear before the local copy goes, because
        // "data and reminders are inseparable" and the reminder store is per-account: without
        // this the gone account's reminders outlive it and can pop on the next run.
        EndRemindersForAccount();

        // A fault here is logged and the teardown carries on. The credentials, licence and
        // analytics identity below are still cleared even when the local copy could not be
        // stopped.
        try { await data.StopAndDeleteLocalCopyAsync().ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Warn("account", "Stopping sync for the deleted account faulted.", ex); }

        await UiDispatcher.InvokeAsync(() =>
        {
            // The toggle's own rollback flag must not rewrite the status line on the way to
            // the default -- the rows are gone, so a stale "Enabled" has nothing to show it.
            HeadNotifications?.TurnOffForDeletedAccount();

            // The quick-add buffer is not in the profile, so it does not go with the profile
            // load below and would otherwise open the next account's session with the
            // previous one's unsaved task still in it.
            QuickAddText = "";
            // The #tag project resolved from that text goes with it. Otherwise the next session's
            // first quick add would land in the old account's project.
            ClearQuickAddProject();

            // The task editor is per-session and held onto, so it closes here explicitly. Left
            // open it would draw the old account's task over the new account's first run.
            ActiveTaskEditor = null;
            // A fresh AppSettings serves only as the source of defaults. Just the theme,
            // appearance mode and app icon are reset, and every other local setting is kept.
            var defaults = new AppSettings();
            _settings.ThemeId = defaults.ThemeId;
            _settings.AppearanceMode = defaults.AppearanceMode;
            _settings.AppIconId = defaults.AppIconId;
            _settings.Save();
            // Raised after the save, so listeners read the reset theme. A listener fault must not
            // stop the sign-out below.
            try { ThemeRoamed?.Invoke(); } catch { /* best effort */ }
        }).ConfigureAwait(false);

        // Each step from here on has its own try. A fault in one is logged and never skips the
        // ones after it.
        try { await account.SignOutAsync().ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Warn("account", "Signing out after the account deletion faulted.", ex); }

        try { if (_entitlements != null) await _entitlements.LogOutAsync().ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Warn("account", "Clearing the purchase record after the account deletion faulted.", ex); }

        // A null token clears the analytics session identity tied to the deleted account.
        _analytics?.SetAppSessionToken(null);

        // This runs last, after sign-out, so the onboarding record is bound against the signed-out
        // state.
        try { await BindOnboardingAccountAsync().ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Warn("account", "Unbinding the onboarding record after the account deletion faulted.", ex); }
    }

    /// <summary>
    /// Whether to ask for the diagnostics choice: set when the stored preference cannot
    /// be read, cleared once the user chooses.
    /// </summary>
    public bool DiagnosticsChoiceNeeded
    {
        get => _diagnosticsChoiceNeeded;
        private set
        {
            // SetField reports only a real change, so the event never fires for a repeated value.
            if (SetField(ref _diagnosticsChoiceNeeded, value))
                DiagnosticsChoiceChanged?.Invoke();
        }
    }

    public string DiagnosticsChoiceMessage =>
        "We couldn't read your choice about sending diagnostic reports on this " +
        "computer. Send them when something goes wrong?";

    public string DiagnosticsChoiceSendLabel => "Send reports";
    public string DiagnosticsChoiceDontSendLabel => "Don't send";

    /// <summary>Raised when the diagnostics choice changes, so a dialog triggered
    /// only here -- not when the main window itself opens -- can appear over it.</summary>
    public event Action DiagnosticsChoiceChanged;

    /// <summary>
    /// Starts the error-reporting firehose and asks, when it must, for the
    /// diagnostics choice. Both concern what BravelyAccount sends, so they
    /// run together. A failure to start reporting is noted, not surfaced:
    /// the app must still start without it.
    /// </summary>
    private async Task StartErrorReportingAsync(string installId)
    {
        try
        {
            await ErrorFirehoseClient.InitializeSharedAsync(
                _platform.CreateSecretStorage(),
                installId,
                product: "privabex",
                platform: _platform.PlatformName,
                appVersion: Constants.Version,
                osVersion: DiagnosticUploader.ResolveOsVersion()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("diagnostics", "Error reporting did not finish starting.", ex);
        }

        var firehose = ErrorFirehoseClient.Shared;
        // Without a started client there is no consent record to ask about, so no prompt is
        // raised.
        if (firehose is null) return;

        var consent = firehose.Consent;
        // This defaults to readable. A faulted query therefore never raises the prompt on its own.
        var unreadable = false;
        try { unreadable = await consent.IsUnreadableAsync(); }
        catch (Exception ex) { AppLog.Warn("diagnostics", "Could not ask whether the reports preference can be read.", ex); }

        // The rule combines the library's readability with the local setting. Any step not listed
        // below does nothing at launch.
        switch (DiagnosticsConsentRule.AtLaunch(unreadable, _settings.DiagnosticsEnabled))
        {
            case DiagnosticsConsentStep.RecordOptOut:
                // An opt-out must mean the same thing to the library as it does
                // toward this product's own uploader. A failure to record it is
                // noted and changes nothing else: the app still starts.
                try { await consent.ConfirmOptOutAsync(); }
                catch (Exception ex) { AppLog.Warn("diagnostics", "Recording the stored reports opt-out faulted.", ex); }
                break;

            case DiagnosticsConsentStep.AskAgain:
                AppLog.Info("diagnostics", "The reports preference can never be read; asking for the choice again.");
                // The property is set on the UI thread because it raises a property change and
                // DiagnosticsChoiceChanged.
                await UiDispatcher.InvokeAsync(() => DiagnosticsChoiceNeeded = true);
                break;
        }
    }

    /// <summary>
    /// Records the user's choice about sending diagnostic reports, in the
    /// local setting and with BravelyAccount's own consent record.
    /// </summary>
    public async Task ChooseDiagnosticsAsync(bool send)
    {
        // The local setting is saved first. It holds the user's choice even if the library write
        // below faults.
        _settings.DiagnosticsEnabled = send;
        _settings.Save();

        // The prompt is cleared before the library write, so the dialog closes whether or not that
        // write succeeds.
        await UiDispatcher.InvokeAsync(() => DiagnosticsChoiceNeeded = false);

        var firehose = ErrorFirehoseClient.Shared;
        // Without a started client only the local setting records the choice.
        if (firehose is null) return;

        var consent = firehose.Consent;
        try
        {
            if (send) await consent.EnableAsync();
            else await consent.ConfirmOptOutAsync();
        }
        catch (Exception ex)
        {
            // Put the question back, so a choice that was not written down is
            // asked again instead of being missing.
            AppLog.Warn("diagnostics", "Recording the reports choice faulted.", ex);
            if (send) await UiDispatcher.InvokeAsync(() => DiagnosticsChoiceNeeded = true);
        }
    }

    /// <summary>
    /// Whether the library will send error reports.
    /// Null while it cannot be asked (no started client, or the read faulted), rather
    /// than a guess either way.
    /// </summary>
    private static async Task<bool?> ReadLibraryReportsEnabledAsync()
    {
        var firehose = ErrorFirehoseClient.Shared;
        if (firehose is null) return null;
        try { return await firehose.Consent.IsEnabledAsync(); }
        catch (Exception ex)
        {
            AppLog.Warn("diagnostics", "Could not read the reports preference for Settings.", ex);
            return null;
        }
    }

    public MainWindowViewModel(IPlatform platform)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        // Paths are configured from the platform before anything else in the constructor, ahead of
        // the record read below.
        AppPaths.Configure(platform);

        // Read here, before anything writes it. The shell decides which step comes first from
        // the access that arrives later, and this record is how a choice taken before that
        // status read is not relitigated after it.
        _pendingPurchase = PayFirstOnboardingState.Load();


        // The list is in display order. Upcoming, Inbox and Search are not sidebar entries; they
        // are reached through SelectTaskSubsectionCommand and ShowSearchCommand.
        Sidebar = new ObservableCollection<SidebarItem>
        {
            new(SidebarSection.Today, "Today", "📅"),
            new(SidebarSection.AllTasks, "Tasks", "🗂"),
            new(SidebarSection.Projects, "Projects", "📁"),
            new(SidebarSection.Calendar, "Calendar", "🗓"),
            new(SidebarSection.Notes, "Notes", "📝"),
            new(SidebarSection.Templates, "Templates", "📋"),
            new(SidebarSection.Friends, "Friends", "👥"),
            new(SidebarSection.Stats, "Stats", "🔥"),
            new(SidebarSection.Completed, "History", "🕘"),
            new(SidebarSection.Trash, "Trash", "🗑"),
            new(SidebarSection.Settings, "Settings", "⚙"),
        };

        Tasks = new ObservableCollection<TaskItemViewModel>();
        // Any change to the collection also raises Tasks itself, so bindings on the collection as
        // a whole re-evaluate.
        Tasks.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Tasks));

        SelectSectionCommand = new RelayCommand(SelectSection);
        // CanQuickAdd is re-queried whenever QuickAddText changes, because the setter raises
        // CanExecuteChanged.
        QuickAddCommand = new RelayCommand(QuickAddAsync, () => CanQuickAdd);
        OpenSettingsCommand = new RelayCommand(OpenSettings, () => Screen == ShellScreen.Main);
        // The command stays disabled until a task service exists, so no blank task is opened
        // without one.
        NewTaskCommand = new RelayCommand(() => OpenTaskEditor(NewBlankTask(), isNew: true), () => _tasksSvc != null);
        SelectTaskSubsectionCommand = new RelayCommand(p =>
        {
            // Only the three task subsections are accepted. Any other parameter is ignored and the
            // selection is left as it was.
            if (p is SidebarSection s && s is SidebarSection.Today or SidebarSection.Upcoming or SidebarSection.Inbox)
            {
                _selectedSection = s;
                // The section is stored by its enum name, so renaming a member loses a saved
                // choice.
                _settings.SelectedSidebarItem = s.ToString();
                _settings.Save();
                // The selection is updated before the title and section notifications, so
                // listeners see one consistent state.
                UpdateSelection();
                OnPropertyChanged(nameof(SectionTitle));
                OnPropertyChanged(nameof(SelectedSection));
                RefreshTaskList();
            }
        });
        ShowSearchCommand = new RelayCommand(_ =>
        {
            _selectedSection = SidebarSection.Search;
            _settings.SelectedSidebarItem = SidebarSection.Search.ToString();
            _settings.Save();
            UpdateSelection();
            OnPropertyChanged(nameof(SectionTitle));
            OnPropertyChanged(nameof(SelectedSection));
            RefreshTaskList();
        });

        // Sidebar + Today subsection wired from the start — the sections are searchable /
        // filterable before any account or sync exists.
        UpdateSelection();

        // The strip follows every change in the access refresh state.
        AccessRefreshStateChanged += UpdateSyncStrip;
    }

    public ShellScreen Screen
    {
        get => _screen;
        private set
        {
            // Dependents are only raised on a real change. OpenSettingsCommand depends on Screen
            // being Main, so it is re-queried here too.
            if (SetField(ref _screen, value))
            {
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(IsWelcome));
                OnPropertyChanged(nameof(IsSignIn));
                OnPropertyChanged(nameof(IsPaywall));
                OnPropertyChanged(nameof(IsMain));
                OnPropertyChanged(nameof(IsStepSurface));
                OnPropertyChanged(nameof(IsSettings));
                OnPropertyChanged(nameof(IsOverlayVisible));
                OpenSettingsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsLoading => Screen == ShellScreen.Loading;
    public bool IsWelcome => Screen == ShellScreen.Welcome;
    public bool IsSignIn => Screen == ShellScreen.SignIn;
    public bool IsPaywall => Screen == ShellScreen.Paywall;
    public bool IsMain => Screen == ShellScreen.Main;
    public bool IsStepSurface => Screen is ShellScreen.Welcome or ShellScreen.SignIn or ShellScreen.Paywall;
    public bool IsSettings => Screen == ShellScreen.Settings;

    /// <summary>
    /// True on every screen but <see cref="ShellScreen.Main"/>.
    /// </summary>
    public bool IsOverlayVisible => Screen != ShellScreen.Main;

    /// <summary>
    /// The full-overlay surface content. null = not shown.
    /// </summary>
    public object OverlayViewModel
    {
        get => _overlayViewModel;
        private set => SetField(ref _overlayViewModel, value);
    }

    public string StatusBanner { get => _statusBanner; private set => SetField(ref _statusBanner, value); }

    /// <summary>Heading the pane shows while an empty list is explained by a sync state.</summary>
    public string TaskListEmptyTitle => SyncStatusCopy.EmptyListTitle(_syncStatus);

    /// <summary>Words under <see cref="TaskListEmptyTitle"/>, or null to show no line at all.</summary>
    public string TaskListEmptyDetail => SyncStatusCopy.EmptyListDetail(_syncStatus);

    public string TaskNotice { get => _taskNotice; private set => SetField(ref _taskNotice, value); }

    /// <summary>
    /// Shows a transient line above the task list and clears it after a few seconds.
    /// </summary>
    public void ShowTaskNotice(string message)
    {
        var timer = new CancellationTokenSource();
        // Swapping in the new source and cancelling the old one stops an earlier notice's delay
        // from clearing this one. Each call therefore restarts the full five seconds.
        Interlocked.Exchange(ref _taskNoticeTimer, timer)?.Cancel();
        UiDispatcher.Post(() => TaskNotice = message);

        Task.Delay(TimeSpan.FromSeconds(5), timer.Token).ContinueWith(t =>
        {
            // A cancelled delay means a newer notice replaced this one, so there is nothing to
            // clear.
            if (t.IsCanceled) return;
            UiDispatcher.Post(() =>
            {
                // A delay can finish just before it is cancelled. The reference check lets only
                // the latest notice's timer clear the line, so a newer message stays up.
                if (ReferenceEquals(Volatile.Read(ref _taskNoticeTimer), timer)) TaskNotice = null;
            });
        }, TaskScheduler.Default);
    }

    private void OnSyncStatusChanged(SyncStatus status)
    {
        UiDispatcher.Post(() =>
        {
            _syncStatus = status;
            OnPropertyChanged(nameof(TaskListEmptyTitle));
            OnPropertyChanged(nameof(TaskListEmptyDetail));
            UpdateSyncStrip();
        });
    }

    public ObservableCollection<SidebarItem> Sidebar { get; }
    public ObservableCollection<TaskItemViewModel> Tasks { get; }

    public RelayCommand SelectSectionCommand { get; }
    public RelayCommand QuickAddCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand NewTaskCommand { get; }
    public RelayCommand SelectTaskSubsectionCommand { get; }
    public RelayCommand ShowSearchCommand { get; }

    public ProjectsViewModel ProjectsVm { get; private set; }
    public NotesViewModel NotesVm { get; private set; }
    public TemplatesViewModel TemplatesVm { get; private set; }
    public FriendsViewModel FriendsVm { get; private set; }

    public object ActiveTaskEditor
    {
        get => _activeTaskEditor;
        private set
        {
            if (SetField(ref _activeTaskEditor, value))
                OnPropertyChanged(nameof(IsTaskEditorOpen));
        }
    }

    public bool IsTaskEditorOpen => _activeTaskEditor != null;

    public string SearchText
    {
        // Null and empty are the same search. Assigning "" over a null search neither notifies nor
        // refreshes.
        get => _filter.Search ?? "";
        set
        {
            if ((_filter.Search ?? "") == value) return;
            _filter.Search = value;
            OnPropertyChanged(nameof(SearchText));
            RefreshTaskList();
        }
    }

    public TaskSort SortMode
    {
        get => _filter.Sort;
        set
        {
            if (_filter.Sort == value) return;
            _filter.Sort = value;
            OnPropertyChanged(nameof(SortMode));
            RefreshTaskList();
        }
    }

    public TaskPriority? PriorityFilter
    {
        get => _filter.Priority;
        set
        {
            if (_filter.Priority == value) return;
            _filter.Priority = value;
            OnPropertyChanged(nameof(PriorityFilter));
            RefreshTaskList();
        }
    }

    /// <summary>Whether the Inbox lists tasks without a date. The roamed setting wins over
    /// the local one when it is known.</summary>
    public bool InboxShowNoDate
    {
        // The setter compares against this combined value, not only the local field.
        get => _data?.SyncedSettings?.ShowNoDateTasks ?? _settings.InboxShowNoDate;
        set
        {
            if (InboxShowNoDate == value) return;
            // Both the local and the roamed copy are written, so the getter agrees whichever
            // source it reads. The roamed write is started without being awaited.
            _settings.InboxShowNoDate = value;
            _settings.Save();
            _data?.UpdateRoamingSettingsAsync(s => s.ShowNoDateTasks = value);
            OnPropertyChanged(nameof(InboxShowNoDate));
            RefreshTaskList();
        }
    }

    /// <summary>
    /// This is false without an account.
    /// </summary>
    public bool IsTrial => _account?.AccessState.Kind == AccessStateKind.TrialActive;

    /// <summary>
    /// It is zero without an account. The value is worked out from the current UTC time on every
    /// read, so it only moves when someone raises a change.
    /// </summary>
    public TimeSpan TrialRemaining => _account?.AccessState.Remaining(DateTimeOffset.UtcNow) ?? TimeSpan.Zero;

    public string TrialChipLabel => OnboardingCopy.ChipText(TrialRemaining);

    public ResolvedOfferScreens TrialChipScreens => _account?.OfferScreensNow();

    public string SectionTitle => _selectedSection switch
    {
        SidebarSection.Today => "Today",
        SidebarSection.Upcoming => "Upcoming",
        SidebarSection.Inbox => "Inbox",
        SidebarSection.AllTasks => "Tasks",
        SidebarSection.Completed => "History",
        SidebarSection.Projects => "Projects",
        SidebarSection.Calendar => "Calendar",
        SidebarSection.Notes => "Notes",
        SidebarSection.Templates => "Templates",
        SidebarSection.Friends => "Friends",
        SidebarSection.Stats => "Stats",
        SidebarSection.Search => "Search",
        SidebarSection.Trash => "Trash",
        _ => "Todoing.ly",
    };

    public string QuickAddText
    {
        get => _quickAddText;
        set
        {
            var previous = _quickAddText;
            if (SetField(ref _quickAddText, value))
            {
                OnQuickAddEdited(previous, _quickAddText);
                UpdateQuickAddPreview();
                QuickAddCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Quick add needs text, a configured data service and a ready write path: on expiry
    /// the pay-first app must not keep writing as if a trial still ran.
    /// </summary>
    private bool CanQuickAdd =>
        !string.IsNullOrWhiteSpace(_quickAddText) && _data?.IsConfigured == true && FirstValueWritePathReady;

    /// <summary>Suggestions for the open `#tag` query. Empty when not tagging.</summary>
    public IReadOnlyList<ProjectTagSuggestion> ProjectTagSuggestions => _projectTagSuggestions;

    /// <summary>True while the picker is open — the view keys its arrow / Enter interception off this.</summary>
    public bool IsProjectTagPickerOpen => _projectTagSuggestions.Count > 0;

    /// <summary>Index of the arrow-highlighted suggestion. Invariantly inside the list, or 0 when
    /// the list is empty — the same clamp <see cref="ProjectTagAutocomplete.NormalizeHighlight"/>
    /// enforces, kept in one place rather than re-derived per read.</summary>
    public int ProjectTagHighlight
    {
        // The highlight is clamped on every read because the suggestions can shrink after it was
        // set. With 2 suggestions, a stored 4 reads as a valid index, and an empty list reads as
        // 0.
        get => ProjectTagAutocomplete.NormalizeHighlight(_projectTagHighlight, _projectTagSuggestions.Count);
        set
        {
            var clamped = ProjectTagAutocomplete.NormalizeHighlight(value, _projectTagSuggestions.Count);
            // The clamped value is what gets stored and compared, so an out-of-range assignment
            // that clamps to the current index raises nothing.
            if (clamped != _projectTagHighlight)
            {
                _projectTagHighlight = clamped;
                OnPropertyChanged(nameof(ProjectTagHighlight));
            }
        }
    }

    /// <summary>The resolved tag project's name, or null for the default Tasks/Inbox.</summary>
    public string QuickAddProjectName => _quickAddProjectName;

    /// <summary>True when the quick add is placed on a project by a resolved #tag.</summary>
    public bool HasQuickAddProject => !string.IsNullOrEmpty(_quickAddProjectId);

    /// <summary>Moves the picker's highlight by one in the arrow's direction, wrapping at
    /// each end. Reports whether the picker consumed the key — false when it was closed
    /// and the buffer keeps the press.</summary>
    public bool MoveProjectTagHighlight(int delta)
    {
        var count = _projectTagSuggestions.Count;
        // With the picker closed, the arrow key stays with the text box.
        if (count == 0) return false;

        ProjectTagHighlight = ProjectTagAutocomplete.MoveHighlight(_projectTagHighlight, delta, count);
        return true;
    }

    /// <summary>Accepts the highlighted suggestion — the view's Enter-while-open. False when
    /// there was nothing to accept, so Enter falls through to the quick add submit.</summary>
    public bool AcceptHighlightedProjectTag()
    {
        if (_projectTagSuggestions.Count == 0) return false;
        // Indexing through the clamped getter keeps the index inside the list.
        return AcceptProjectTag(_projectTagSuggestions[ProjectTagHighlight]);
    }

    /// <summary>Applies one key press the way the view's interception decides it.</summary>
    public ProjectTagKeyResult HandleProjectTagKey(ProjectTagKey key) => key switch
    {
        ProjectTagKey.Down => MoveProjectTagHighlight(1) ? ProjectTagKeyResult.Handled : ProjectTagKeyResult.NotHandled,
        ProjectTagKey.Up => MoveProjectTagHighlight(-1) ? ProjectTagKeyResult.Handled : ProjectTagKeyResult.NotHandled,

        // Suggestion acceptance wins over Enter-to-add, so a query that merely
        // prefixes a known project tags it rather than creating a separate one.
        ProjectTagKey.Accept => AcceptHighlightedProjectTag() ? ProjectTagKeyResult.Accepted : ProjectTagKeyResult.NotHandled,

        // Closing the picker keeps the text already typed; the tag simply stays
        // literal task text until it is edited again.
        ProjectTagKey.Dismiss => CloseProjectTagPicker() ? ProjectTagKeyResult.Handled : ProjectTagKeyResult.NotHandled,

        _ => ProjectTagKeyResult.NotHandled,
    };

}
