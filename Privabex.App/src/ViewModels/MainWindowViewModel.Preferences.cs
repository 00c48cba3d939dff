namespace Privabex.App.ViewModels;

using BravelyAccount;
using Privabex.Sync.Models;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.App.Services.Reminders;


public sealed partial class MainWindowViewModel
{
    public bool AccessRefreshFailed { get; private set; }

    public string AccessRefreshMessage => "We could not finish setting up your plan on this computer. " +
        "Your work is safe here and nothing is lost.";

    public string AccessRefreshRetryLabel => "Try again";

    // True while PrepareFirstValueAccessAsync runs: the
    // empty-state page disables its write gesture and says preparing while this is up.
    public bool PreparingFirstValueAccess => _preparingFirstValueAccess;

    // The window's structural write gate, read by the empty
    // page's Add task: decided from whether the reveal is running and whether this computer's
    // write path is ready.
    public bool FirstValueWritePathReady =>
        Privabex.App.Onboarding.FirstValueGate.CanCreate(_experienceRunning, _firstValueWritePathReady);

    // Called after access resolves to Pro, since this device's
    // bootstrap with no entitlement (anonymous) is a no-op. No-op when signed-out or anonymous.
    public async Task<bool> RefreshEntitlementSessionAsync()
    {
        // With no data service there is no session to seat, so this counts as accepted and does
        // not raise the failure path.
        if (_data == null)
        {
            return true;
        }

        // Truth of this computer's seating — not an event outcome:
        // refreshed (for example when the confirm dialog's Recheck lands Pro after an
        // unreadable reason), still expired, or not signed in all hold the persistent error
        // path; the warm-process retry is rescheduled only when retryable (one settlement).
        // True exactly when the seating is accepted (including
        // the honest "no entitlement to write" outcome of a fresh Free or anonymous computer);
        // false holds the consent path and resolution's access-ensuring retry.
        bool refreshed;
        try
        {
            refreshed = await _data.RefreshEntitlementSessionAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A fault against the processed gesture must never strand the caller: the trial
            // bench's detach awaits this between its two writes.
            AppLog.Warn("shell", "Refreshing this computer's access after a grant faulted.", ex);
            refreshed = false;
        }

        // Every outcome updates the failure flag, so a success also clears a failure path that was
        // shown earlier.
        SetAccessRefreshFailed(!refreshed);
        return refreshed;
    }

    public async Task RetryAccessRefreshAsync()
    {
        // First-value gate preparation re-runs its acquire/compose/re-sense rather than the
        // seating-only refresh: the gate must reach the same truth a cold preparation would.
        if (_experienceRunning && !_firstValueWritePathReady)
        {
            await PrepareFirstValueAccessAsync().ConfigureAwait(false);
            return;
        }

        await RefreshEntitlementSessionAsync().ConfigureAwait(false);
    }

    private void SetAccessRefreshFailed(bool failed)
    {
        // Only real changes go out. Repeated values raise nothing.
        if (AccessRefreshFailed == failed)
        {
            return;
        }

        AccessRefreshFailed = failed;
        // Posted, because callers run on background continuations after ConfigureAwait(false).
        UiDispatcher.Post(() =>
        {
            OnPropertyChanged(nameof(AccessRefreshFailed));
            AccessRefreshStateChanged?.Invoke();
        });
    }

    public event Action? AccessRefreshStateChanged;

    // Every transition the empty page's Add gate reads: the reveal flag, the write-path flag,
    // and the preparing flag — repairing preparation raises the write-path's true-to-false edge
    // too, so the held empty page re-offers Add (Continue) the moment access prepares, while its
    // own consent lower-bound keeper stays armed.
    private void RaiseFirstValueReadiness()
    {
        OnPropertyChanged(nameof(PreparingFirstValueAccess));
        OnPropertyChanged(nameof(FirstValueWritePathReady));
        QuickAddCommand.RaiseCanExecuteChanged();
        AccessRefreshStateChanged?.Invoke();
    }

    // The page reads and flips these live; the write
    // lives in the view-model (Screens.cs), the arbiter, stores, and the gateway.
    public NotificationSwitch? HeadNotifications => _notificationSwitch;
    public ReminderCoordinator? HeadReminders => _reminders;

    // The notification's Open brought the window to the front.
    public event Action? WindowActivationRequested;

    public void AttachReminderHost(IReminderSink sink, INotificationDevice device, bool remindersNeedAppRunning)
    {
        // The host attaches once. Later calls keep the first coordinator and the first sink.
        if (_reminders != null)
        {
            return;
        }

        _remindersNeedAppRunning = remindersNeedAppRunning;
        _notificationSwitch = new NotificationSwitch(device, TrackReminderEvent);
        _reminders = new ReminderCoordinator(
            sink,
            _notificationSwitch,
            track: TrackReminderEvent,
            isStartingUp: () => Screen == ShellScreen.Loading);
        _reminders.OpenRequested += OnReminderOpenRequested;
        _reminders.ShowAppRequested += RaiseWindowActivation;

        // Already signed in when the host attaches? Start now; a later sign-in starts from
        // ApplyDataSession. (The session reference and the active gate are independent.)
        BindReminders();
    }

    // Window activeness leads notification delivery, so a click that clears the window's
    // Inactive state must ask again.
    public void RefreshNotificationPermission()
    {
        _notificationSwitch?.Refresh();
        _notificationSettings?.Refresh();
    }

    private void BindReminders()
    {
        _reminders?.Bind(_data, _tasksSvc);
    }

    private void UnbindReminders()
    {
        _reminders?.Bind(null, null);
    }

    // Signing out ends delivery on this device even though the window lives on
    // into the sign-in screen. Posted: SignedOut is raised on a background thread.
    private void EndRemindersForAccount()
    {
        var coordinator = _reminders;
        if (coordinator == null)
        {
            return;
        }

        UiDispatcher.Post(coordinator.AccountEnded);
    }

    // One editor's reminder control, re-pointed: a save of an open editor is allowed to hand
    // the editor on to the next one under it, so the old wiring never outlives its task.
    private void AttachReminderControl(TaskEditViewModel editor)
    {
        // The previous editor's control is detached first, so at most one editor stays wired to
        // the notification switch.
        _reminderEditor?.Reminder.Detach();
        _reminderEditor = editor;
        var data = _data;
        // The data service is captured at attach time, so a later change to _data does not switch
        // the risk source under an open editor.
        editor.Reminder.Attach(_notificationSwitch, () => data?.SettingsOrDefault.RiskTolerancePercent ?? UserSettings.DefaultRiskTolerancePercent);

        // A change on the open task repaints the list's bell: the edited task's own row may
        // not be on screen at all.
        editor.Reminder.ChangeSaved += (tenths, inFuture) => RepaintSavedRow(editor.Model, tenths, inFuture);

        // An editor that has let go of its task retires its control too, and detaches the
        // control's host wiring.
        Action release = () =>
        {
            editor.Reminder.Detach();
            // A release from an older editor leaves a newer current editor in place.
            if (ReferenceEquals(_reminderEditor, editor))
            {
                _reminderEditor = null;
            }
        };
        editor.Saved += release;
        editor.Deleted += release;
        editor.Cancelled += release;
    }

    private void AttachNotificationSettings(SettingsViewModel settings)
    {
        // Any previous panel is disposed even when no new one can be built, so stale subscriptions
        // never stay.
        _notificationSettings?.Dispose();
        _notificationSettings = null;
        if (_notificationSwitch == null || _data == null)
        {
            return;
        }

        // Entering Settings re-reads the live permission: the panel only shows State.Allowed
        // when this window's own grant is visibly true, and the label never shows "(off)" for
        // a toggle that is actually on.
        _notificationSwitch.Refresh();
        var panel = new NotificationSettingsViewModel(_notificationSwitch, _data, _remindersNeedAppRunning, TrackReminderEvent);
        _notificationSettings = panel;
        settings.Notifications = panel;

        // Any close path must release the panel's subscriptions (supervised handlers);
        // SignedOut covers the tear-down close
        // that fires on the background thread. Dispose marshals where needed.
        Action release = () =>
        {
            // A late release from an older panel leaves a newer current panel in place.
            if (ReferenceEquals(_notificationSettings, panel))
            {
                _notificationSettings = null;
            }

            panel.Dispose();
        };
        settings.CloseRequested += release;
        settings.SignedOut += release;
    }

    // Activation → main window; completed/missing states route plainly rather than vanishing.
    private void OnReminderOpenRequested(ReminderOpenRequest request)
    {
        UiDispatcher.Post(() =>
        {
            RaiseWindowActivation();
            // A notification opened from Settings returns to Main. Any other non-Main screen, such
            // as Loading or a plan screen, keeps its place and opens nothing.
            if (Screen == ShellScreen.Settings)
            {
                Screen = ShellScreen.Main;
            }

            if (Screen != ShellScreen.Main)
            {
                return;
            }

            if (request.Task is { } task)
            {
                ShowSection(SectionHolding(task));
                OpenTask(task);
            }
            else
            {
                ShowSection(SidebarSection.Today);
                if (request.TaskGone)
                {
                    ShowTaskNotice("This task isn't here anymore.");
                }
            }
        });
    }

    private static SidebarSection SectionHolding(Privabex.Sync.Models.TLTask task)
    {
        if (task.IsCompleted)
        {
            return SidebarSection.Completed;
        }

        // Local time is used, so Today follows the person's own day boundary.
        return TaskSections.IsTodayOrOverdue(task, DateTimeOffset.Now) ? SidebarSection.Today : SidebarSection.AllTasks;
    }

    private void RaiseWindowActivation()
    {
        try
        {
            // A failing window handler is logged and swallowed, so one notification cannot break
            // the reminder pipeline.
            WindowActivationRequested?.Invoke();
        }
        catch (Exception ex)
        {
            AppLog.Warn("reminders", "Bringing the window forward for a notification failed.", ex);
        }
    }

    private void TrackReminderEvent(string name, IDictionary<string, object?>? properties)
    {
        // No reminder text or account identity rides this.
        _analytics?.Track(name, properties);
    }

    public bool ShowInboxToast
    {
        get => _data?.SyncedSettings?.ShowInboxToast ?? _settings.ShowInboxToast;
        set => SetShowInboxToast(value);
    }

    // The account value wins when present; the local one stands in otherwise. Writing moves
    // the open screens live; the account write is skipped while signed out.
    public void SetShowInboxToast(bool value)
    {
        // Comparing with the effective value means setting what the account already holds writes
        // nothing.
        if (ShowInboxToast == value)
        {
            return;
        }

        _settings.ShowInboxToast = value;
        _settings.Save();
        // The account write is not awaited. The local file keeps the value either way.
        _data?.UpdateRoamingSettingsAsync(settings => settings.ShowInboxToast = value);
        OnPropertyChanged(nameof(ShowInboxToast));
        if (!value)
        {
            DismissInboxToast();
        }
    }

    // Account loads are deliberate: read roaming
    // settings only when the account is newly entered, once per account per session.
    // Online means a fetch finished; Offline is the retryable failure; sign-out
    // resets so the next sign-in gets its one read.
    private void NoteAccountLoaded(SyncStatus status)
    {
        // Sign-out resets the once-per-session read, so the next account gets its own.
        if (status.Connection == SyncConnection.SignedOut)
        {
            _accountLoadedThisSession = false;
            return;
        }

        // Only a finished online fetch counts. An offline status leaves the flag unset so a later
        // Online status still reconciles.
        if (status.Connection != SyncConnection.Online || _accountLoadedThisSession)
        {
            return;
        }

        _accountLoadedThisSession = true;
        ReconcileRoamingPreferences();
    }

    private void ReconcileRoamingPreferences()
    {
        var svc = _data;
        if (svc == null)
        {
            return;
        }

        var synced = svc.SyncedSettings;
        var localChanged = false;

        // A remote value, when present, overwrites the local no-date setting. A missing remote
        // value leaves the local one in force.
        if (synced?.ShowNoDateTasks is {} remote && remote != _settings.InboxShowNoDate)
        {
            _settings.InboxShowNoDate = remote;
            localChanged = true;
        }

        // Startup applied whatever the local store had already; the account adoption is
        // what raises the property when stored and roaming values differ.
        var adopted = InboxShowNoDate;
        // The property is raised only when the painted value is known and differs, so the first
        // reconcile just records the painted value.
        if (_paintedNoDate is { } painted && painted != adopted)
        {
            OnPropertyChanged(nameof(InboxShowNoDate));
        }

        _paintedNoDate = adopted;
        var plan = Privabex.App.Services.RoamingSettings.ReconcileTimeFormat(
            synced?.Use24HourTime,
            _settings.Use24HourTime,
            _settings.Use24HourTimeRoamed,
            _accountLoadedThisSession);
        if (plan.ApplyLocally is { } clock)
        {
            _settings.Use24HourTime = clock;
            TimeFormatting.Use24Hour = clock;
            localChanged = true;
        }

        if (plan.MarkRoamed)
        {
            _settings.Use24HourTimeRoamed = true;
            localChanged = true;
        }

        if (plan.WriteToAccount is { } pick)
        {
            svc.UpdateRoamingSettingsAsync(settings => settings.Use24HourTime = pick);
        }

        // The file is saved once for all local changes.
        if (localChanged)
        {
            _settings.Save();
        }

        // The painted toast verdict reads the effective value, which the adoption above may
        // have re-decided even when no file write was needed.
        OnPropertyChanged(nameof(ShowInboxToast));
    }

    // The view shows its own persistent "Permission Denied" heading; the legacy shell guarded it on
    // `SelectedList != MyDay`, which Avalonia's single Today screen never equals, so the title is
    // static here and the guard's render consequence lives in the view.
    public string PermissionNoticeTitle => "Permission Denied";

    public string PermissionNotice
    {
        get => _permissionNotice;
        private set
        {
            if (SetField(ref _permissionNotice, value))
            {
                OnPropertyChanged(nameof(HasPermissionNotice));
            }
        }
    }
}
