/*
 * Runs the desktop side of the main window: how a launch or a handed-over second launch begins,
 * whether a background start stays hidden, the one-time open-at-login default, saving window
 * state, the global quick-add hotkey, a tray badge recount at midnight, and in-app key shortcuts
 * with their overview dialog. Events from the view model, the tray and the hotkey are posted
 * through UiDispatcher before they touch widgets. OnScreenChangedForDesktop is the shared re-check
 * point: each screen or experience change re-evaluates the login default, a pending background
 * start and the hotkey report.
 */
using Gtk;
using Privabex.App.Models;
using Privabex.App.Services;
using Privabex.App.Services.Reminders;
using Privabex.App.Utilities;
using Privabex.App.ViewModels;
using Privabex.App.Logging;
using Privabex.Linux.Gtk.Views;

namespace Privabex.Linux.Gtk;

internal sealed partial class MainShellWindow
{
    /// <summary>
    /// Starts as the state passed to BeginLaunch and is replaced with an applied state once the
    /// default has been written.
    /// </summary>
    private OpenAtLoginDefault.State _openAtLogin;
    /// <summary>
    /// True from a background launch until FinishBackgroundStart runs; every background check
    /// returns early once it is false.
    /// </summary>
    private bool _backgroundPending;
    /// <summary>
    /// Set the first time the no-tray grace timeout is scheduled, so later screen changes don't
    /// stack more timeouts.
    /// </summary>
    private bool _backgroundTimerArmed;
    /// <summary>
    /// Bumped by each ArmMidnightRecount; a timeout whose captured value no longer matches returns
    /// without doing anything.
    /// </summary>
    private uint _midnightGeneration;

    // Called once at startup with the launch request and the
    // open-at-login default state.
    public void BeginLaunch(
        LaunchRequest request,
        OpenAtLoginDefault.State openAtLogin)
    {
        // Stored first, so any screen change after this can evaluate the login default.
        _openAtLogin = openAtLogin;

        // The window is raised before the entry is focused, and both run through a posted
        // callback; the entry is absent until the task pane exists, so the call is null-guarded.
        _vm.QuickAddFocusRequested += () =>
            UiDispatcher.Post(() =>
            {
                PresentFromTray();
                _taskListPane?.FocusQuickAdd();
            });
        WireDesktopKeys();
        // Maximizing or restoring changes the stored state without any close, so it is written as
        // soon as the property flips.
        OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "maximized")
                SaveWindowState();
        };

        // A background start keeps the window hidden until
        // ResolveBackgroundStart decides.
        if (request.Background)
            _backgroundPending = true;
        else
            Present();
        // A background start with an action still hands the action to the view model while the
        // window stays hidden.
        if (request.Action != LaunchAction.None)
            _vm.HandleLaunchRequest(request);
    }

    // A second launch handed over to this instance: its request runs
    // here and the window comes forward. A background handover with
    // nothing to do is ignored.
    public void HandleForwardedLaunch(string[] args)
    {
        // The handed-over arguments go through the same parser as a normal launch.
        LaunchRequest request =
            LaunchRequests.Parse(args, "desktop_action");
        // Logged only when the request carries something to do.
        if (request.HasWork)
        {
            AppLog.Info(
                "launch",
                $"A second launch handed over: {request.Action}"
                + $"{(request.Background ? " (background)" : "")}.");
        }
        if (request.Action == LaunchAction.None && request.Background)
            return;

        // Ends a still-pending background start and shows the window; PresentFromTray then raises
        // it either way, so the request's result is on screen.
        FinishBackgroundStart(showIfHeld: true);
        PresentFromTray();
        _vm.HandleLaunchRequest(request);
    }

    // Runs on every Screen change and experience state change.
    private void OnScreenChangedForDesktop()
    {
        ApplyOpenAtLoginDefaultIfDue();
        ResolveBackgroundStart();

        if (_vm.Screen == ShellScreen.Main)
            SendHotkeyStatusIfSettled();
    }

    // A background start stays hidden only on the settled shell with no
    // experience pending or running, and only when a tray can bring the
    // window back. Without a registered tray, it waits a short grace
    // for registration and then shows the window.
    private void ResolveBackgroundStart()
    {
        if (!_backgroundPending)
            return;
        // While loading, the final screen isn't known yet; the next screen change calls back here.
        if (_vm.Screen == ShellScreen.Loading)
            return;
        bool quietShell =
            _vm.Screen is ShellScreen.Main or ShellScreen.Settings
            && !_vm.ExperiencePending && !_vm.ExperienceRunning;
        // Any other screen, such as welcome, sign-in or paywall, or an experience pending or
        // running, needs the user, so the window shows.
        if (!quietShell)
        {
            FinishBackgroundStart(showIfHeld: true);
            return;
        }
        // A registered tray can bring the window back, so it may stay hidden.
        if (_trayAvailable)
        {
            FinishBackgroundStart(showIfHeld: false);
            return;
        }
        if (_backgroundTimerArmed)
            return;
        _backgroundTimerArmed = true;
        // After 5000 ms the start ends, showing the window only if no tray registered meanwhile.
        // If the tray registers first, OnTrayRegistered finishes the start and this call finds
        // nothing pending. Returning false runs the timeout once.
        GLib.Functions.TimeoutAdd(0, 5000, () =>
        {
            FinishBackgroundStart(showIfHeld: !_trayAvailable);
            return false;
        });
    }

    private void FinishBackgroundStart(bool showIfHeld)
    {
        // Keeps the start from being finished twice, for example by both tray registration and the
        // grace timeout.
        if (!_backgroundPending)
            return;
        _backgroundPending = false;
        if (showIfHeld)
            PresentFromTray();
    }

    private void OnTrayRegistered()
    {
        // Set before resolving so ResolveBackgroundStart takes the tray branch.
        _trayAvailable = true;
        ResolveBackgroundStart();
    }

    // Switches open-at-login on once for a new install, on the settled
    // shell and outside the first-run experience.
    private void ApplyOpenAtLoginDefaultIfDue()
    {
        if (!OpenAtLoginDefault.ShouldEnableNow(_openAtLogin))
            return;
        if (_vm.Screen != ShellScreen.Main || _vm.ExperiencePending
            || _vm.ExperienceRunning)
            return;
        // Without a launcher, nothing is written and the default stays due for a later check.
        if (LinuxDesktopIntegration.Launcher is null)
            return;

        bool done = LinuxDesktopIntegration.SetOpenAtLogin(true);
        // Marked applied in memory and in stored preferences even when the write failed, so a
        // failed attempt isn't retried on every screen change.
        _openAtLogin = new OpenAtLoginDefault.State(PendingDefault: false,
                                                    DefaultApplied: true);
        LinuxPrefs.SetOpenAtLoginDefault(pending: false, applied: true);
        // Only a successful switch is reported to the view model.
        if (done)
            _vm.LaunchAtLoginAutoEnabled();
        AppLog.Info("login-item",
            done ? "Open at login switched on for a new install."
                 : "Open at login could not be switched on.");
    }

    // The settings pane's Open at login row -- reports back what the
    // desktop actually did, so a failed write shows as off.
    public bool SetOpenAtLogin(bool on)
    {
        bool result = LinuxDesktopIntegration.SetOpenAtLogin(on);
        // Reported only when the outcome matches the request: asking for on and getting false
        // reports nothing and returns false, so the row can show off.
        if (result == on)
            _vm.DesktopSettingChanged("open_at_login", result);
        return result;
    }

    // The first close to the tray shows one notification pointing at
    // the tray; the flag stays spent after that.
    private void ShowCloseToTrayHintOnce()
    {
        if (LinuxPrefs.CloseToTrayHintShown)
            return;
        // The flag is written before sending, so a send that throws still counts as shown.
        LinuxPrefs.CloseToTrayHintShown = true;
        try
        {
            var notification = Gio.Notification.New(
                "Still running");
            notification.SetBody(
                "Todoing.ly is in the tray. Use its menu to quit.");
            _app.SendNotification("privabex-still-running", notification);
        }
        catch (Exception ex)
        {
            AppLog.Warn("tray", "The one-time tray hint could not be shown.", ex);
        }
    }

    // Saves the settled shell's size and maximized state.
    private void SaveWindowState()
    {
        // Settings shares the Main size class, so it saves too; the welcome, sign-in and paywall
        // sizes never overwrite the stored shell size.
        if (_appliedSizeClass != ShellScreen.Main)
            return;
        try
        {
            // The default size is the unmaximized size the window returns to; when GTK reports 0
            // or less, the current width and height are used.
            GetDefaultSize(out int defaultWidth, out int defaultHeight);
            if (defaultWidth <= 0 || defaultHeight <= 0)
            {
                defaultWidth = GetWidth();
                defaultHeight = GetHeight();
            }
            WindowStateStore.Save(defaultWidth, defaultHeight, IsMaximized());
        }
        catch
        {
            // best-effort
        }
    }

    // -- the global quick-add hotkey -----------------------------------

    // Raised whenever the hotkey's status line may have changed.
    public event Action? HotkeyStatusChanged;

    /// <summary>
    /// Built from the effective state and the shortcut's trigger; the trigger is null while no
    /// hotkey object exists.
    /// </summary>
    public string HotkeyStatusLine =>
        Privabex.App.Services.HotkeyStatusCopy.Linux(
            CurrentHotkeyState, _hotkey?.Trigger);

    /// <summary>
    /// Reads Off whenever the preference is off or no hotkey is running, whatever its last live
    /// state was.
    /// </summary>
    private LinuxHotkeyState CurrentHotkeyState =>
        LinuxPrefs.GlobalQuickAddHotkey && _hotkey is not null
            ? _hotkey.State
            : LinuxHotkeyState.Off;

    // The settings pane's hotkey switch.
    public void ApplyGlobalHotkey(bool on)
    {
        bool before = LinuxPrefs.GlobalQuickAddHotkey;
        LinuxPrefs.GlobalQuickAddHotkey = on;
        if (on)
            StartHotkey();
        else
            StopHotkey();
        // The view model hears only of a real flip of the stored preference, while status
        // listeners are told on every call.
        if (before != on)
            _vm.DesktopSettingChanged("global_hotkey", on);
        HotkeyStatusChanged?.Invoke();
    }

    private void StartHotkey()
    {
        // A running hotkey is kept, so starting twice doesn't register a second one.
        if (_hotkey is not null)
            return;
        var shortcut = GlobalQuickAddShortcut.Start(
            () => { });
        _hotkey = shortcut;
        // Activation and state events are posted to the UI thread before they touch the window or
        // the view model.
        shortcut.Activated += (_, _) =>
            UiDispatcher.Post(() => OpenQuickAdd("hotkey"));
        shortcut.StateChanged += () =>
            UiDispatcher.Post(OnHotkeyStateChanged);
        // Called once directly so the status line and any settled report reflect the initial
        // state.
        OnHotkeyStateChanged();
    }

    private void StopHotkey()
    {
        try { _hotkey?.Dispose(); } catch { /* best-effort */ }
        // Cleared after disposal so CurrentHotkeyState reads Off and a later StartHotkey makes a
        // fresh one.
        _hotkey = null;
    }

    private void OnHotkeyStateChanged()
    {
        HotkeyStatusChanged?.Invoke();
        SendHotkeyStatusIfSettled();
    }

    // Reports the hotkey's outcome only once it has settled and the
    // hotkey is still wanted.
    private void SendHotkeyStatusIfSettled()
    {
        GlobalQuickAddShortcut? shortcut = _hotkey;
        // Needs both a settled shortcut and the preference still on; the report is also
        // re-attempted on each arrival at the Main screen.
        if (shortcut is { Settled: true }
            && LinuxPrefs.GlobalQuickAddHotkey)
        {
            _vm.GlobalHotkeyStatus(
                HotkeyStatusCopy.AnalyticsStatus(
                    shortcut.State, shortcut.Trigger));
        }
    }

    // Recounts the tray's due-today badge just after each midnight.
    // The generation guard drops a timeout that a newer arming replaced.
    private void ArmMidnightRecount()
    {
        // One second past midnight keeps the recount from landing just before the date turns: at
        // 23:59:30 the delay is 30 s + 1 s = 31000 ms.
        TimeSpan untilMidnight =
            DueTodayCounter.UntilNextMidnight(
                DateTimeOffset.Now,
                null)
            + TimeSpan.FromSeconds(1);
        uint generation = ++_midnightGeneration;
        // The delay is clamped to uint.MaxValue before the cast so a long span can't overflow the
        // millisecond argument.
        GLib.Functions.TimeoutAdd(
            0,
            (uint)Math.Min(
                untilMidnight.TotalMilliseconds,
                uint.MaxValue),
            () =>
            {
                if (generation != _midnightGeneration)
                    return false;
                _tray?.RefreshDueTodayCount();
                // Each run re-arms for the following midnight; returning false ends this timeout
                // so only the new one remains.
                ArmMidnightRecount();
                return false;
            });
    }

    // In-app shortcuts, resolved through KeyboardShortcuts.Resolve.
    // Presses with Control, Alt or Super are left alone.
    private void WireDesktopKeys()
    {
        var controller = EventControllerKey.New();
        controller.OnKeyPressed += (_, e) =>
        {
            // Shortcuts act only on the settled shell.
            if (_vm.Screen != ShellScreen.Main)
                return false;
            if ((e.State & (Gdk.ModifierType.ControlMask
                            | Gdk.ModifierType.AltMask
                            | Gdk.ModifierType.SuperMask)) != 0)
                return false;
            // Whether a text field has focus goes to the resolver, which decides whether the key
            // counts as a shortcut in that context.
            bool editing = GetFocus() is Editable;
            // Escape cancels the open task editor only when the resolver maps it to Close and the
            // cancel command can run; otherwise it falls through to the next check and then to
            // normal handling.
            if (e.Keyval == Gdk.Constants.KEY_Escape
                && KeyboardShortcuts.Resolve(
                        new KeyChord("Escape", false, false),
                        new ShortcutContext(editing, false))
                    is { Id: ShortcutId.Close })
            {
                if (_vm.ActiveTaskEditor is TaskEditViewModel editor
                    && editor.CancelCommand.CanExecute(null))
                {
                    editor.CancelCommand.Execute(null);
                    // Returning true marks the key handled so it goes no further.
                    return true;
                }
            }
            if (e.Keyval == Gdk.Constants.KEY_question
                && KeyboardShortcuts.Resolve(
                        new KeyChord("?", false, false),
                        new ShortcutContext(editing, false))
                    is { Id: ShortcutId.ShowShortcuts })
            {
                ShowKeyboardShortcuts("key");
                return true;
            }
            return false;
        };
        AddController(controller);
    }

    private Window? _shortcutsWindow;

    // The keyboard shortcuts overview, grouped by section.
    public void ShowKeyboardShortcuts(string source)
    {
        // Already on screen: surface that one rather than stacking a
        // second copy behind it.
        if (_shortcutsWindow is not null)
        {
            _shortcutsWindow.Present();
            return;
        }

        // The opening is reported only when a new dialog is built, not when an open one is raised
        // again.
        _vm.ShortcutsOverlayOpened(source);

        var dialog = Window.New();
        // Modal and transient for the main window, so it stays above it and blocks input to it.
        dialog.SetModal(true);
        dialog.SetTransientFor(this);
        dialog.SetTitle("Keyboard Shortcuts");
        dialog.SetDefaultSize(460, 520);
        dialog.AddCssClass("bravely-root");
        dialog.AddCssClass("td-root");

        var root = GtkUi.Box(Orientation.Vertical, 6);
        root.MarginStart = 20;
        root.MarginEnd = 20;
        root.MarginTop = 18;
        root.MarginBottom = 16;

        var heading = Label.New("Keyboard Shortcuts");
        heading.AddCssClass("td-h2");
        heading.Halign = Align.Start;
        root.Append(heading);

        // One heading per group, then one row per shortcut from OverlayRows.
        foreach (var section in KeyboardShortcuts.Groups)
        {
            var sectionHeading = Label.New(section.ToUpperInvariant());
            sectionHeading.AddCssClass("td-section");
            sectionHeading.Halign = Align.Start;
            sectionHeading.MarginTop = 10;
            root.Append(sectionHeading);
            foreach (var shortcut
                in KeyboardShortcuts.OverlayRows(section))
            {
                var row = GtkUi.Box(Orientation.Horizontal, 12);
                var keys = Label.New(shortcut.KeysLabel);
                keys.AddCssClass("td-pill");
                keys.WidthRequest = 110;
                keys.Xalign = 0f;
                var description = Label.New(shortcut.Description);
                description.Wrap = true;
                description.Xalign = 0f;
                description.Halign = Align.Start;
                description.Hexpand = true;
                row.Append(keys);
                row.Append(description);
                // Each row gets a combined keys-and-description label for assistive tools.
                GtkA11y.SetLabel(
                    row,
                    $"{shortcut.KeysLabel}, {shortcut.Description}");
                root.Append(row);
            }
        }

        var done = Button.NewWithLabel("Done");
        done.AddCssClass("td-cta");
        done.Halign = Align.End;
        done.MarginTop = 14;
        done.OnClicked += (_, _) => dialog.Close();
        root.Append(done);

        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetChild(root);
        dialog.SetChild(scroller);

        // Escape closes the dialog from any widget inside it.
        var escapeKeys = EventControllerKey.New();
        escapeKeys.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != Gdk.Constants.KEY_Escape)
                return false;
            dialog.Close();
            return true;
        };
        dialog.AddController(escapeKeys);
        // Clearing the field lets the next call build a fresh dialog; returning false lets the
        // close proceed.
        dialog.OnCloseRequest += (_, _) =>
        {
            _shortcutsWindow = null;
            return false;
        };
        _shortcutsWindow = dialog;
        dialog.Present();
        // Focus starts on Done, so Enter or Space closes the dialog at once.
        done.GrabFocus();
    }
}
