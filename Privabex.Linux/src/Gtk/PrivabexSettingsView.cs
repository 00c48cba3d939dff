/*
 * Builds the Settings screen as a vertical stack of a header with a back button, a six-page
 * notebook and a footer status line. Every control takes its first value, caption or command from
 * SettingsViewModel; the controls that must change later are kept in fields. Once the tabs exist,
 * any view-model property change, or a change in whether the two share commands can run, is posted
 * to the UI dispatcher. That rerun of RefreshVmState or RefreshPlanSharing copies current values
 * back into those fields' widgets. The notification block and its daily slots keep their own
 * per-widget subscriptions, use a reentrancy flag and rebuild their dropdowns on idle.
 * Diagnostic-report results arrive through a view-model event and open a modal dialog.
 */
using System;
using System.Linq;
using LanvabexAccountGtk;
using Gio;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Linux.Gtk.Views;
using GLib;
using Action = System.Action;

namespace Privabex.Linux.Gtk;

/// <summary>
/// GTK4 port of the Settings screen. Bound to the shared <see cref="SettingsViewModel"/>
/// for its tabs, values, commands and the diagnostic-report modal.
/// </summary>
internal sealed class PrivabexSettingsView : Box
{
    /// <summary>
    /// Source of every caption, toggle value and command on the screen; its PropertyChanged event
    /// drives the full refresh.
    /// </summary>
    private readonly SettingsViewModel _vm;
    /// <summary>
    /// Shell view model, used for the roaming settings behind HeadData, for creating the
    /// delete-account flow and for telling the shell about desktop setting changes.
    /// </summary>
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Called each time a window is needed rather than read once; the result is checked for
    /// MainShellWindow to route login, hotkey and shortcut actions, and serves as the parent for
    /// dialogs.
    /// </summary>
    private readonly Func<Window> _windowAccessor;

    // Live controls refreshed from the view model.
    private readonly Label _accountLabel;
    private readonly Label _proStatusLabel;
    private readonly Label _statusLabel;
    /// <summary>
    /// Footer line for one-off outcomes such as exports; hidden until ShowAction first posts a
    /// message, after which it shows the latest message.
    /// </summary>
    private readonly Label _actionStatus;
    /// <summary>
    /// These stay null until the tab builders called from the constructor assign them, so each
    /// refresh step checks for null before touching its widget.
    /// </summary>
    private Button? _sendDiagnosticButton;
    private Button? _upgradeButton;
    private Box? _updatePromptBox;
    private Label? _updatePromptLabel;
    private Label? _updateStatusLabel;
    /// <summary>
    /// Whole plan-sharing container; RefreshPlanSharing does nothing while this is null and only
    /// hides the box while sharing is off.
    /// </summary>
    private Box? _shareBox;
    private Label? _shareHeadlineLabel;
    private Label? _shareDetailLabel;
    private Box? _shareInviteRow;
    private Entry? _shareEntry;
    private Button? _shareInviteButton;
    private Button? _shareEndButton;
    private Label? _shareNoticeLabel;
    private Label? _shareErrorLabel;
    /// <summary>
    /// Emptied and refilled by RebuildAccountApps whenever the AccountApps collection changes.
    /// </summary>
    private Box? _appsBox;
    private Box? _yourDataRow;

    /// <summary>
    /// Builds the full widget tree once, then wires events, then refreshes. The order matters
    /// because the tab builders assign the fields that RefreshVmState reads.
    /// </summary>
    public PrivabexSettingsView(
        SettingsViewModel vm, Func<Window> windowAccessor, MainWindowViewModel shell)
        : base(GtkUi.NoArgs)
    {
        // Stacks header, notebook and footer vertically with no spacing, in the order they are
        // appended below.
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        _shell = shell;
        _windowAccessor = windowAccessor;
        Hexpand = true;
        Vexpand = true;

        // Header: back button + title.
        var header = GtkUi.Box(Orientation.Horizontal, 8);
        header.MarginStart = 12; header.MarginEnd = 12; header.MarginTop = 8; header.MarginBottom = 8;
        var backButton = Button.NewFromIconName("go-previous-symbolic");
        backButton.AddCssClass("td-flat");
        GtkA11y.Name(backButton, "Back");
        // The back button only runs BackCommand; leaving the screen is up to the view model.
        backButton.OnClicked += (_, _) => _vm.BackCommand.Execute(null);
        var title = new Label(GtkUi.NoArgs) { Halign = Align.Start, Hexpand = true };
        title.AddCssClass("td-h2");
        title.SetText("Settings");
        header.Append(backButton); header.Append(title);
        Append(header);

        // Status labels (captions refreshed from the view model).
        _accountLabel = Lbl();
        _proStatusLabel = Lbl();
        _statusLabel = Lbl();
        _statusLabel.AddCssClass("td-muted");
        _actionStatus = Lbl();
        _actionStatus.AddCssClass("td-muted");
        _actionStatus.Visible = false;

        // Tabbed notebook; the page order matches the view model's tab names.
        var notebook = new Notebook(GtkUi.NoArgs) { Hexpand = true, Vexpand = true };
        // Page index maps straight into SettingsViewModel.TabNames, so switching to Updates (index
        // 3) reports TabNames[3]. Reordering pages here alone would report the wrong tab names.
        notebook.AppendPage(WrapTab(BuildGeneralTab()), Label.New("General"));
        notebook.AppendPage(WrapTab(BuildAppearanceTab()), Label.New("Appearance"));
        notebook.AppendPage(WrapTab(BuildAccountTab()), Label.New("Account"));
        notebook.AppendPage(WrapTab(BuildUpdatesTab()), Label.New("Updates"));
        notebook.AppendPage(WrapTab(BuildDiagnosticsTab()), Label.New("Help & Diagnostics"));
        notebook.AppendPage(WrapTab(BuildAboutTab()), Label.New("About"));

        // Page 0 (General) counts as viewed when the screen opens; every page
        // switch after that reports the tab it lands on.
        _vm.TabViewed(SettingsViewModel.TabNames[0]);
        notebook.OnSwitchPage += (_, e) =>
        {
            // GTK gives the page number unsigned; after the cast, the bounds check drops any page
            // without a matching name, for example a seventh page at index 6, instead of throwing.
            var index = (int)e.PageNum;
            if (index >= 0 && index < SettingsViewModel.TabNames.Count)
                _vm.TabViewed(SettingsViewModel.TabNames[index]);
        };
        Append(notebook);

        // Footer status line.
        var footer = GtkUi.Box(Orientation.Vertical, 2);
        footer.MarginStart = 16; footer.MarginEnd = 16; footer.MarginTop = 4; footer.MarginBottom = 10;
        footer.Append(_actionStatus);
        footer.Append(_statusLabel);
        Append(footer);

        // Any property change triggers the whole RefreshVmState, with no filtering by property
        // name.
        _vm.PropertyChanged += OnVmPropertyChanged;
        // Whether a command can run is not a property notification, so both share commands refresh
        // the plan-sharing block through their own event.
        _vm.InvitePartnerCommand.CanExecuteChanged += OnShareCommandCanExecuteChanged;
        _vm.EndShareCommand.CanExecuteChanged += OnShareCommandCanExecuteChanged;
        // The dialog is built inside UiDispatcher.InvokeAsync, so its widgets are created on the
        // dispatcher's loop wherever the event was raised.
        _vm.DiagnosticReportReady += async request =>
        {
            await Privabex.App.Services.UiDispatcher.InvokeAsync(() => PresentDiagnosticResult(request));
        };

        // Fills the account, Pro and status captions, which start empty, and applies the
        // visibility rules to every stored control.
        RefreshVmState();
    }

    /// <summary>
    /// Puts each tab inside its own scrolled window with 18 px side and 16 px vertical padding, so
    /// a long tab scrolls while the header and footer stay put.
    /// </summary>
    private static Widget WrapTab(Widget content)
    {
        var scroller = new ScrolledWindow(GtkUi.NoArgs) { Hexpand = true, Vexpand = true };
        var inner = GtkUi.Box(Orientation.Vertical, 12);
        inner.MarginStart = 18; inner.MarginEnd = 18; inner.MarginTop = 16; inner.MarginBottom = 16;
        inner.Append(content);
        scroller.SetChild(inner);
        return scroller;
    }

    // --- Tabs -------------------------------------------------------------

    private Widget BuildAccountTab()
    {
        var box = Box.New(Orientation.Vertical, 10);
        box.Append(SectionTitle("Account"));
        // Account tab leads with WHO is signed in and the Pro state — that is
        // what people look here for. The rest (plan sharing, then app links)
        // are orientation, and the destructive Delete sits alone at the bottom.
        box.Append(Muted(_vm.SignedInAsLabel));
        box.Append(_accountLabel);
        box.Append(_proStatusLabel);

        // Label and visibility set here are set again by RefreshVmState on every view-model
        // change, so both follow ShowUpgrade and UpgradeLabel.
        var upgradeButton = Button.NewWithLabel(_vm.UpgradeLabel);
        upgradeButton.AddCssClass("td-cta");
        upgradeButton.Halign = Align.Start;
        upgradeButton.Visible = _vm.ShowUpgrade;
        upgradeButton.OnClicked += (_, _) => _vm.UnlockProCommand.Execute(null);
        _upgradeButton = upgradeButton;
        box.Append(upgradeButton);

        var accountRow = GtkUi.Box(Orientation.Horizontal, 8);
        accountRow.Append(FlatBtn("Manage Subscription", () => _vm.ManageSubscriptionCommand.Execute(null)));
        accountRow.Append(Btn("Sync purchases", () => _vm.RestorePurchasesCommand.Execute(null)));
        // Sign-out runs only through the confirmation dialog's own button; dismissing it leaves
        // the command unrun.
        accountRow.Append(FlatBtn("Sign Out", () => ConfirmDialog.Show(
            this, "Sign Out", "Are you sure you want to sign out?", "Sign Out",
            () => _vm.SignOutCommand.Execute(null))));
        box.Append(accountRow);
        // The plan-sharing container starts hidden and appears only when RefreshPlanSharing sees
        // ShowPlanSharing.
        box.Append(BuildPlanSharing());

        box.Append(SectionTitle("Manage your account"));
        var manageRow = GtkUi.Box(Orientation.Horizontal, 8);
        manageRow.Append(FlatBtn("Manage devices ↗", () => _vm.OpenManageDevicesCommand.Execute(null)));
        manageRow.Append(FlatBtn("Export my data ↗", () => _vm.OpenExportMyDataCommand.Execute(null)));
        box.Append(manageRow);

        box.Append(SectionTitle("Your Lanvabex apps"));
        _appsBox = Box.New(Orientation.Vertical, 4);
        box.Append(_appsBox);
        // Any collection change, whether add, remove or reset, leads to one full rebuild, posted
        // to the dispatcher so widgets are touched on the UI loop.
        _vm.AccountApps.CollectionChanged += (_, _) => UiDispatcher.Post(RebuildAccountApps);
        // _appsBox is assigned just above, so this first fill passes the null guard and shows the
        // apps that already exist.
        RebuildAccountApps();

        // Local exports — machine-scoped tools, so they live on THIS machine's
        // Account tab, not in Help & Diagnostics alongside the send-report and
        // telemetry controls.
        box.Append(SectionTitle("Your data"));
        _yourDataRow = GtkUi.Box(Orientation.Horizontal, 8);
        // Each export button passes a builder delegate, so SaveExport creates the file only after
        // its sign-in and window checks pass.
        _yourDataRow.Append(FlatBtn("Export Tasks (CSV)…",
            () => SaveExport(vm => vm.CreateTasksCsvExport(), "Export Tasks (CSV)")));
        _yourDataRow.Append(FlatBtn("Export All Data (JSON)…",
            () => SaveExport(vm => vm.CreateAllDataJsonExport(), "Export All Data (JSON)")));
        box.Append(_yourDataRow);

        var deleteBorder = Button.NewWithLabel("Delete My Data & Account");
        deleteBorder.AddCssClass("destructive-action");
        deleteBorder.Halign = Align.Start;
        deleteBorder.MarginTop = 10;
        deleteBorder.OnClicked += (_, _) =>
        {
            // CreateDeleteAccount can return null, and the dialog opens only when a view model
            // comes back.
            var deleteVm = _shell.CreateDeleteAccount();
            if (deleteVm != null) DeleteAccountDialog.Show(this, deleteVm);
        };
        box.Append(deleteBorder);
        return box;
    }

    /// <summary>
    /// Clears and rebuilds every row instead of diffing, so after each call the box holds exactly
    /// one row per AccountApps item, in collection order.
    /// </summary>
    private void RebuildAccountApps()
    {
        if (_appsBox == null) return;
        // The next sibling is read before Remove because a removed child is detached and no longer
        // links to the rest of the box.
        Widget? next;
        for (var child = _appsBox.GetFirstChild(); child != null; child = next)
        {
            next = child.GetNextSibling();
            _appsBox.Remove(child);
        }
        foreach (var item in _vm.AccountApps)
        {
            var captured = item; // stable reference for the link callback
            var row = GtkUi.Box(Orientation.Horizontal, 8);
            var mark = Label.New(item.Mark);
            mark.WidthRequest = 18;
            mark.AddCssClass("td-accent");
            row.Append(mark);
            // Linkable items get a clickable button that runs OpenAccountAppCommand with that
            // item; others get a plain label. Both expand so the status text sits at the right
            // edge.
            if (item.IsLink)
            {
                var link = LinkButton(item.DisplayName, () => _vm.OpenAccountAppCommand.Execute(captured));
                link.Hexpand = true;
                row.Append(link);
            }
            else
            {
                var name = Label.New(item.DisplayName);
                name.Halign = Align.Start;
                name.Xalign = 0;
                name.Hexpand = true;
                row.Append(name);
            }

            var status = Label.New(item.StatusText);
            status.AddCssClass("td-muted");
            row.Append(status);
            _appsBox.Append(row);
        }
    }

    /// <summary>
    /// Creates every plan-sharing control once, hidden. RefreshPlanSharing later decides which of
    /// them show and what they say.
    /// </summary>
    private Widget BuildPlanSharing()
    {
        var container = Box.New(Orientation.Vertical, 8);
        container.Visible = false;
        container.Append(SectionTitle("Plan sharing"));

        _shareHeadlineLabel = Lbl();
        container.Append(_shareHeadlineLabel);
        _shareDetailLabel = Muted(string.Empty);
        container.Append(_shareDetailLabel);

        var inviteRow = Box.New(Orientation.Horizontal, 8);
        inviteRow.Visible = false;
        var emailEntry = new Entry(GtkUi.NoArgs) { Hexpand = true };
        emailEntry.AddCssClass("td-input");
        emailEntry.SetPlaceholderText(_vm.InviteEmailPlaceholder);
        emailEntry.SetInputPurpose(InputPurpose.Email);
        // Each change of the entry's text property copies the whole text into InviteEmail.
        // RefreshPlanSharing writes back only when the two differ, which stops a loop between
        // them.
        emailEntry.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "text") _vm.InviteEmail = emailEntry.GetText();
        };
        // Pressing Enter in the field runs the same invite command as the button.
        emailEntry.OnActivate += (_, _) => _vm.InvitePartnerCommand.Execute(null);
        _shareEntry = emailEntry;
        inviteRow.Append(emailEntry);

        var inviteButton = Button.NewWithLabel(_vm.InviteButtonLabel);
        inviteButton.AddCssClass("td-cta");
        inviteButton.Valign = Align.Center;
        inviteButton.OnClicked += (_, _) => _vm.InvitePartnerCommand.Execute(null);
        _shareInviteButton = inviteButton;
        inviteRow.Append(inviteButton);
        _shareInviteRow = inviteRow;
        container.Append(inviteRow);

        // The label and visibility given here are overwritten by RefreshPlanSharing from
        // EndShareLabel and ShowEndShare.
        var endButton = FlatBtn(_vm.EndShareLabel, () => _vm.EndShareCommand.Execute(null));
        endButton.Visible = false;
        _shareEndButton = endButton;
        container.Append(endButton);

        _shareNoticeLabel = Muted(string.Empty);
        _shareNoticeLabel.Visible = false;
        container.Append(_shareNoticeLabel);

        _shareErrorLabel = Lbl();
        _shareErrorLabel.AddCssClass("td-danger");
        _shareErrorLabel.Visible = false;
        container.Append(_shareErrorLabel);

        _shareBox = container;
        return container;
    }

    /// <summary>
    /// Mode chips and colour swatches each subscribe to their own option's PropertyChanged, so a
    /// selection change restyles just the affected widget instead of rebuilding the tab.
    /// </summary>
    private Widget BuildAppearanceTab()
    {
        var box = Box.New(Orientation.Vertical, 10);
        box.Append(SectionTitle("Appearance"));
        box.Append(Muted(_vm.ThemesLockLabel));

        box.Append(SectionTitle("Mode"));
        var modeRow = GtkUi.Box(Orientation.Horizontal, 8);
        foreach (var mode in _vm.ModeOptions)
        {
            var capturedMode = mode;
            var chip = Button.NewWithLabel(mode.DisplayName);
            // Initial style comes from the option's IsSelected: td-cta for the chosen mode,
            // td-ghost for the rest.
            UpdateChip(chip, mode.IsSelected);
            chip.OnClicked += (_, _) => _vm.SelectModeCommand.Execute(capturedMode.Id);
            // Only IsSelected changes matter here. Selecting one mode is expected to raise this on
            // both the old and the new option, so one chip darkens as the other lightens.
            mode.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppearanceModeOption.IsSelected))
                    UiDispatcher.Post(() => UpdateChip(chip, capturedMode.IsSelected));
            };
            modeRow.Append(chip);
        }
        box.Append(modeRow);

        box.Append(SectionTitle("Theme"));
        // Wraps after eight swatches per line; selection mode None keeps the FlowBox from taking
        // clicks as its own selection, so they reach the buttons.
        var themeFlow = new FlowBox(GtkUi.NoArgs)
        {
            SelectionMode = SelectionMode.None,
            MaxChildrenPerLine = 8,
            ColumnSpacing = 8,
            RowSpacing = 8,
            Homogeneous = false
        };
        themeFlow.AddCssClass("td-swatchflow");
        foreach (var swatch in _vm.ThemeOptions)
        {
            var captured = swatch;
            // Swatch returns the button and the inner coloured box, and only the inner box carries
            // the td-selected class.
            var (button, circle) = Swatch(swatch.AccentHex, "td-swatch", swatch.IsSelected, swatch.DisplayName);
            button.OnClicked += (_, _) => _vm.SelectThemeCommand.Execute(captured.Id);
            swatch.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ThemeSwatch.IsSelected))
                    UiDispatcher.Post(() => SetSelected(circle, captured.IsSelected));
            };
            themeFlow.Append(WithCaption(button, swatch.DisplayName));
        }
        box.Append(themeFlow);

        // The app-icon pick syncs to every device; here it only colors the
        // tray icon, while the installed launcher icon stays as it is.
        box.Append(SectionTitle("App icon"));
        box.Append(Muted("Your pick syncs to your other devices. Here it colors the tray icon (check the hidden-icons area if you don't see it). Linux docks and launchers use Todoing.ly's installed app icon, so they keep the classic blue look."));
        var iconFlow = new FlowBox(GtkUi.NoArgs)
        {
            SelectionMode = SelectionMode.None,
            MaxChildrenPerLine = 8,
            ColumnSpacing = 8,
            RowSpacing = 8,
            Homogeneous = false
        };
        iconFlow.AddCssClass("td-swatchflow");
        foreach (var swatch in _vm.AppIconOptions)
        {
            var captured = swatch;
            // The td-iconswatch class makes Swatch draw a 12 px rounded square instead of a
            // circle.
            var (button, square) = Swatch(swatch.IconBackgroundHex, "td-iconswatch", swatch.IsSelected, swatch.DisplayName);
            button.OnClicked += (_, _) => _vm.SelectAppIconCommand.Execute(captured.Id);
            swatch.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppIconSwatch.IsSelected))
                    UiDispatcher.Post(() => SetSelected(square, captured.IsSelected));
            };
            iconFlow.Append(WithCaption(button, swatch.DisplayName));
        }
        box.Append(iconFlow);
        return box;
    }

    private Widget BuildGeneralTab()
    {
        var box = Box.New(Orientation.Vertical, 10);
        box.Append(SectionTitle("Quick add"));

        // Smart input sits with the upcoming-window control under Quick add;
        // both roam with the synced settings.
        var synced = _shell.HeadData?.SyncedSettings;
        box.Append(MakeSwitchRow("Smart Input", synced?.SmartInputEnabled ?? true,
            v => _shell.HeadData?.UpdateRoamingSettingsAsync(s => s.SmartInputEnabled = v)));
        box.Append(Muted("Dates, times, repeats, priority and projects are read from what you type. Turn this off to keep titles exactly as typed."));

        var upcomingRow = GtkUi.Box(Orientation.Horizontal, 8);
        var upcomingLabel = Label.New("Upcoming window (days)");
        upcomingLabel.Halign = Align.Start;
        upcomingLabel.Hexpand = true;
        upcomingRow.Append(upcomingLabel);
        // Allows whole days from 1 to 100 in steps of 1.
        var upDays = SpinButton.NewWithRange(1, 100, 1);
        upDays.SetValue(synced?.UpcomingDays ?? 14);
        // Each change writes the integer value into the roaming settings; for example, one click
        // up from 14 stores 15.
        upDays.OnValueChanged += (_, _) => _shell.HeadData?.UpdateRoamingSettingsAsync(s => s.UpcomingDays = upDays.GetValueAsInt());
        upcomingRow.Append(upDays);
        box.Append(upcomingRow);

        // Adds the shared smart-input rows, built from the shell view model.
        box.Append(SmartInputViews.SettingsRows(_shell));

        // Notifications block from the shared view model. Lives under General.
        var notifications = _vm.Notifications;
        // The notification block appears only when the view model provides one.
        if (notifications != null) box.Append(BuildNotificationsSection(notifications));

        box.Append(SectionTitle("Display"));
        box.Append(MakeSwitchRow("Use 24-hour time", _vm.Use24HourTime,
            v => _vm.Use24HourTime = v));
        box.Append(Muted(_vm.Use24HourTimeDescription));

        box.Append(SectionTitle("Desktop"));
        // The switch starts from the desktop integration's current answer, read once when the tab
        // is built.
        box.Append(MakeSwitchRow("Open at login", LinuxDesktopIntegration.IsOpenAtLogin(), v =>
        {
            // Through the shell so the tray-icon checkbox tracks it too.
            if (_windowAccessor() is MainShellWindow shell)
                shell.SetOpenAtLogin(v);
            else
                LinuxDesktopIntegration.SetOpenAtLogin(v);
        }));
        // The preference is stored locally first, then the shell is told under the key
        // keep_in_tray.
        box.Append(MakeSwitchRow("Keep running in the tray when closed", LinuxPrefs.KeepRunningInTray, v =>
        {
            LinuxPrefs.KeepRunningInTray = v;
            // Tell the shell model so the tray-icon checkbox tracks it too.
            _shell.DesktopSettingChanged("keep_in_tray", v);
        }));
        box.Append(Muted("When your desktop shows a status-area icon, closing the window keeps Todoing.ly running there. Without a status area, closing quits."));
        // With a shell window, applying the hotkey goes through it; otherwise only the preference
        // is stored.
        box.Append(MakeSwitchRow("Global quick-add hotkey", LinuxPrefs.GlobalQuickAddHotkey, v =>
        {
            if (_windowAccessor() is MainShellWindow shell)
                shell.ApplyGlobalHotkey(v);
            else
                LinuxPrefs.GlobalQuickAddHotkey = v;
        }));
        box.Append(Muted("Opens a quick-add box from anywhere via your desktop's global shortcut. Availability depends on your desktop."));

        var hotkeyStatus = Muted(string.Empty);
        // The text comes from the shell window's HotkeyStatusLine when there is one, else from the
        // Off status copy with empty detail.
        void refreshHotkeyStatus() =>
            hotkeyStatus.SetText(_windowAccessor() is MainShellWindow shell
                ? shell.HotkeyStatusLine
                : HotkeyStatusCopy.Linux(LinuxHotkeyState.Off, ""));
        refreshHotkeyStatus();
        // Subscribes only when a shell window exists at build time, and unsubscribes on unrealize
        // so the shell stops calling into this label once the view leaves the screen.
        if (_windowAccessor() is MainShellWindow owner)
        {
            owner.HotkeyStatusChanged += refreshHotkeyStatus;
            OnUnrealize += (_, _) => owner.HotkeyStatusChanged -= refreshHotkeyStatus;
        }
        box.Append(hotkeyStatus);
        return box;
    }

    private Widget BuildDiagnosticsTab()
    {
        var box = Box.New(Orientation.Vertical, 10);
        // Privacy & Support leads this tab: these are the controls someone is
        // looking for when they want to know what is and is not collected, and
        // how to reach support. "Send a diagnostic report" (and its private
        // share code) is a support tool for a specific problem, so it comes
        // after that orientation rather than ahead of it.
        box.Append(SectionTitle("Privacy & Support"));
        box.Append(MakeSwitchRow("Share usage analytics", _vm.TelemetryEnabled, v => _vm.TelemetryEnabled = v));
        box.Append(Muted(_vm.TelemetryDescription));
        // Styled as a flat button (see LinkButton below) that runs OpenSupportCommand.
        box.Append(LinkButton(_vm.ContactSupportLabel, () => _vm.OpenSupportCommand.Execute(null)));

        box.Append(SectionTitle("Help & Diagnostics"));
        var diagButton = Button.NewWithLabel(_vm.SendDiagnosticReportLabel);
        diagButton.Halign = Align.Start;
        diagButton.OnClicked += (_, _) => _vm.SendDiagnosticReportCommand.Execute(null);
        // Stored so RefreshVmState can update its label and enable it only while
        // SendDiagnosticReportCommand can execute.
        _sendDiagnosticButton = diagButton;
        box.Append(diagButton);

        box.Append(MakeSwitchRow(_vm.DiagnosticsToggleLabel, _vm.DiagnosticsEnabled, v => _vm.DiagnosticsEnabled = v));
        box.Append(Muted(_vm.DiagnosticsDescription));
        box.Append(MakeSwitchRow(_vm.VerboseDiagnosticsLabel, _vm.VerboseDiagnosticsEnabled, v => _vm.VerboseDiagnosticsEnabled = v));
        box.Append(Muted(_vm.VerboseDiagnosticsDescription));
        // Without a shell window, the null-conditional call makes this click do nothing.
        box.Append(FlatBtn("Keyboard shortcuts", () =>
            (_windowAccessor() as MainShellWindow)?.ShowKeyboardShortcuts("settings")));
        return box;
    }

    private Widget BuildUpdatesTab()
    {
        var box = Box.New(Orientation.Vertical, 10);
        box.Append(SectionTitle("Updates"));
        box.Append(FlatBtn("Check for Updates…", () => _vm.CheckForUpdatesCommand.Execute(null)));
        // Stays hidden until UpdateStatusMessage is non-empty; RefreshVmState manages both its
        // text and visibility.
        _updateStatusLabel = Muted(string.Empty);
        _updateStatusLabel.Visible = false;
        box.Append(_updateStatusLabel);

        var prompt = Box.New(Orientation.Vertical, 8);
        _updatePromptLabel = Lbl();
        prompt.Append(_updatePromptLabel);
        var promptButtons = Box.New(Orientation.Horizontal, 8);
        promptButtons.Append(Btn("Update now", () => _vm.UpdateNowCommand.Execute(null)));
        promptButtons.Append(FlatBtn("Not now", () => _vm.UpdateLaterCommand.Execute(null)));
        prompt.Append(promptButtons);
        // Shown only while an update is available; RefreshVmState keeps visibility and text in
        // step with HasAvailableUpdate and AvailableUpdateLabel.
        prompt.Visible = _vm.HasAvailableUpdate;
        _updatePromptLabel.SetText(_vm.AvailableUpdateLabel);
        _updatePromptBox = prompt;
        box.Append(prompt);

        box.Append(SectionTitle("Early access"));
        box.Append(MakeSwitchRow(_vm.BetaUpdatesLabel, _vm.BetaUpdatesEnabled, v => _vm.BetaUpdatesEnabled = v));
        box.Append(Muted(_vm.BetaUpdatesDescription));
        return box;
    }

    private Widget BuildAboutTab()
    {
        // Every caption on this tab is read once at build time and not refreshed afterwards.
        var box = Box.New(Orientation.Vertical, 10);
        box.Append(SectionTitle("About"));
        var name = new Label(GtkUi.NoArgs) { Halign = Align.Start };
        name.AddCssClass("td-h2");
        name.SetText(_vm.AppName);
        box.Append(name);
        var version = new Label(GtkUi.NoArgs) { Halign = Align.Start };
        version.SetText(_vm.VersionLabel);
        box.Append(version);
        var company = new Label(GtkUi.NoArgs) { Halign = Align.Start };
        company.AddCssClass("td-muted");
        company.SetText("Lanvabex Studios LLC");
        box.Append(company);
        box.Append(LinkButton(_vm.VisitWebsiteLabel, () => _vm.OpenWebsiteCommand.Execute(null)));
        box.Append(LinkButton(_vm.SendFeedbackLabel, () => _vm.OpenFeedbackCommand.Execute(null)));
        box.Append(LinkButton(_vm.PrivacyPolicyLabel, () => _vm.OpenPrivacyCommand.Execute(null)));
        box.Append(LinkButton(_vm.TermsOfServiceLabel, () => _vm.OpenTermsCommand.Execute(null)));
        return box;
    }

    /// <summary>
    /// Builds the export through the shared view model and writes it where the
    /// user picks via the GTK save dialog. Cancel is a no-op.
    /// </summary>
    private async void SaveExport(
        Func<SettingsViewModel, Privabex.App.Services.ExportFile> build, string title)
    {
        // The method is async void, so this outer catch is what keeps a failed build, dialog or
        // write from escaping; it logs and shows a retry message instead.
        try
        {
            // Without signed-in data, the user gets a footer message and no dialog opens.
            if (_shell.HeadData == null)
            {
                ShowAction("Sign in to export your data.");
                return;
            }
            // Prefers the accessor's window and falls back to this widget's root if that is a
            // Window; with neither, the export stops silently.
            var window = _windowAccessor() ?? GetRoot() as Window;
            if (window == null) return;

            // The export is built before the dialog opens so its FileName can prefill the
            // suggested name.
            var file = build(_vm);
            global::Gio.File? chosen;
            // Only the minor version is compared, so this branch is taken for any GTK 4 runtime
            // below 4.10.
            if (global::Gtk.Functions.GetMinorVersion() < 10)
            {
                // Gtk.FileDialog is GTK 4.10; an older runtime (Debian's 4.8) asks through the
                // native chooser, kept referenced until it answers.
                var chooser = FileChooserNative.New(title, window, FileChooserAction.Save, "Save", "Cancel");
                chooser.SetCurrentName(file.FileName);
                chooser.SetModal(true);
                // Turns the chooser's response signal into an awaitable: Accept yields the chosen
                // file, and any other response (cancel, close) yields null.
                var answer = new TaskCompletionSource<global::Gio.File?>();
                chooser.OnResponse += (_, e) => answer.TrySetResult(
                    e.ResponseId == (int)ResponseType.Accept ? chooser.GetFile() : null);
                chooser.Show();
                chosen = await answer.Task;
                // The chooser is destroyed only after the answer arrives, once its file has been
                // read.
                chooser.Destroy();
            }
            else
            {
                var dialog = FileDialog.New();
                dialog.SetTitle(title);
                dialog.SetInitialName(file.FileName);

                try { chosen = await dialog.SaveAsync(window); }
                catch (Exception) { return; } // dismissing the dialog surfaces as a GTK error — treat as cancel
            }
            // GetPath gives null for a file with no local path; that case, and cancel, end here
            // without writing.
            var path = chosen?.GetPath();
            if (string.IsNullOrEmpty(path)) return;

            // Creates the file or overwrites it with the export bytes.
            System.IO.File.WriteAllBytes(path, file.Bytes);
            // The view model hears about the export only after the bytes were written.
            _vm.ExportSaved(file);
            ShowAction("Exported to " + path);
        }
        catch (Exception ex)
        {
            Privabex.App.Logging.AppLog.Warn("export", "Data export failed.", ex);
            ShowAction("Couldn't export your data. Please try again.");
        }
    }

    /// <summary>
    /// Posted to the dispatcher so any async continuation can call it; each call replaces the
    /// previous footer message.
    /// </summary>
    private void ShowAction(string msg)
    {
        UiDispatcher.Post(() =>
        {
            _actionStatus.SetText(msg);
            _actionStatus.Visible = true;
        });
    }

    // --- Swatch helpers -----------------------------------------------------

    private static System.ValueTuple<Button, Box> Swatch(string colorHex, string shapeClass, bool selected, string tooltip)
    {
        var button = Button.New();
        button.AddCssClass("td-flat");
        button.TooltipText = tooltip;
        var circle = GtkUi.Box(Orientation.Vertical, 0);
        circle.AddCssClass(shapeClass);
        // The 40×40 size request is repeated as min-width and min-height in the inline CSS, so the
        // swatch keeps its size even with no content.
        circle.WidthRequest = 40;
        circle.HeightRequest = 40;
        // Theme swatches are circles, app-icon swatches rounded squares, so
        // the two pickers read differently.
        var radius = shapeClass == "td-iconswatch" ? "12px" : "999px";
        // Doubled braces produce literal CSS braces inside the interpolated string; ToCss turns
        // the stored hex into a CSS colour value.
        GtkUi.AddInlineCss(circle, $"* {{ background-color: {ToCss(colorHex)}; border-radius: {radius}; " +
                            "min-width: 40px; min-height: 40px; }");
        if (selected)
            circle.AddCssClass("td-selected");
        button.SetChild(circle);
        return (button, circle);
    }

    /// <summary>
    /// Stacks the swatch over a centred caption limited to about eight characters, with longer
    /// names ending in an ellipsis.
    /// </summary>
    private static Widget WithCaption(Widget swatch, string caption)
    {
        var column = GtkUi.Box(Orientation.Vertical, 2);
        column.Append(swatch);
        var label = Label.New(caption);
        label.AddCssClass("td-muted");
        label.Halign = Align.Center;
        label.Ellipsize = Pango.EllipsizeMode.End;
        label.MaxWidthChars = 8;
        column.Append(label);
        return column;
    }

    private static void SetSelected(Box circle, bool selected)
    {
        // Adds or removes td-selected on the inner swatch box to match the option's current state.
        if (selected) circle.AddCssClass("td-selected");
        else circle.RemoveCssClass("td-selected");
    }

    /// <summary>
    /// Hex-to-CSS conversion is left to PrivabexTheme.Css.
    /// </summary>
    private static string ToCss(string hex) => PrivabexTheme.Css(hex);

    /// <summary>
    /// Both classes are removed first, so repeated calls always leave exactly one of td-cta or
    /// td-ghost on the chip.
    /// </summary>
    private static void UpdateChip(Button chip, bool selected)
    {
        chip.RemoveCssClass("td-cta");
        chip.RemoveCssClass("td-ghost");
        chip.AddCssClass(selected ? "td-cta" : "td-ghost");
    }

    // --- VM → widgets -------------------------------------------------------

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => UiDispatcher.Post(RefreshVmState);

    /// <summary>
    /// Only the plan-sharing block depends on these commands, so only it is refreshed.
    /// </summary>
    private void OnShareCommandCanExecuteChanged(object? sender, System.EventArgs e)
        => UiDispatcher.Post(RefreshPlanSharing);

    // Refreshes every bound control from the view model, plan sharing included.
    private void RefreshVmState()
    {
        _accountLabel.SetText(_vm.AccountLabel);
        _proStatusLabel.SetText(_vm.ProStatusLabel);
        _statusLabel.SetText(_vm.StatusMessage ?? string.Empty);
        // The footer status hides for both null and empty messages, and shows for anything else.
        _statusLabel.Visible = !string.IsNullOrEmpty(_vm.StatusMessage);
        if (_sendDiagnosticButton != null)
        {
            _sendDiagnosticButton.SetLabel(_vm.SendDiagnosticReportLabel);
            // Enablement follows CanExecute(null) on each refresh, so the button greys out while a
            // report cannot be sent.
            _sendDiagnosticButton.Sensitive = _vm.SendDiagnosticReportCommand.CanExecute(null);
        }
        if (_upgradeButton != null)
        {
            _upgradeButton.Visible = _vm.ShowUpgrade;
            _upgradeButton.SetLabel(_vm.UpgradeLabel);
        }
        if (_updatePromptBox != null)
        {
            _updatePromptBox.Visible = _vm.HasAvailableUpdate;
            _updatePromptLabel?.SetText(_vm.AvailableUpdateLabel);
        }
        if (_updateStatusLabel != null)
        {
            _updateStatusLabel.SetText(_vm.UpdateStatusMessage ?? string.Empty);
            _updateStatusLabel.Visible = !string.IsNullOrEmpty(_vm.UpdateStatusMessage);
        }
        RefreshPlanSharing();
    }

    /// <summary>
    /// Returns right after hiding when sharing is off, so the inner controls keep old values until
    /// the next refresh that finds sharing on.
    /// </summary>
    private void RefreshPlanSharing()
    {
        if (_shareBox == null) return;
        _shareBox.Visible = _vm.ShowPlanSharing;
        if (!_vm.ShowPlanSharing) return;
        _shareHeadlineLabel?.SetText(_vm.ShareHeadline);
        _shareDetailLabel?.SetText(_vm.ShareDetail);
        if (_shareInviteRow != null) _shareInviteRow.Visible = _vm.ShowInviteForm;
        if (_shareEntry != null)
        {
            // Text is written only when it differs. Setting equal text would still raise the text
            // notify, push the value back into InviteEmail and could move the cursor while the
            // user types.
            if (_shareEntry.GetText() != _vm.InviteEmail) _shareEntry.SetText(_vm.InviteEmail);
            _shareEntry.Sensitive = _vm.IsShareInputEnabled;
        }
        if (_shareInviteButton != null)
        {
            _shareInviteButton.SetLabel(_vm.InviteButtonLabel);
            _shareInviteButton.Sensitive = _vm.InvitePartnerCommand.CanExecute(null);
        }
        if (_shareEndButton != null)
        {
            _shareEndButton.Visible = _vm.ShowEndShare;
            _shareEndButton.SetLabel(_vm.EndShareLabel);
            _shareEndButton.Sensitive = _vm.EndShareCommand.CanExecute(null);
        }
        if (_shareNoticeLabel != null)
        {
            _shareNoticeLabel.SetText(_vm.ShareStatusMessage ?? string.Empty);
            _shareNoticeLabel.Visible = _vm.HasShareStatusMessage;
        }
        if (_shareErrorLabel != null)
        {
            _shareErrorLabel.SetText(_vm.ShareErrorText ?? string.Empty);
            _shareErrorLabel.Visible = _vm.HasShareError;
        }
    }

    /// <summary>
    /// Shows the standard diagnostic-report dialog for a result the VM asked the
    /// host to present. Retry re-runs the VM's upload.
    /// </summary>
    private void PresentDiagnosticResult(DiagnosticReportModalRequest request)
    {
        var window = _windowAccessor();
        // A successful request becomes an outcome carrying its short code; a failed one carries
        // the server error.
        var outcome = request.Success
            ? LanvabexDiagnosticReportOutcome.Success(request.ShortCode)
            : LanvabexDiagnosticReportOutcome.Failure(request.ServerError);
        // The dialog's retry action calls back into the request's RetryAsync.
        LanvabexDiagnosticReportDialog.Present(window, outcome, () => request.RetryAsync());
    }

    // --- Notifications block ------------------------------------------------

    private static Widget BuildNotificationsSection(NotificationSettingsViewModel block)
    {
        var box = Box.New(Orientation.Vertical, 10);
        box.Append(SectionTitle(block.CardTitle));

        var switchRow = Box.New(Orientation.Horizontal, 8);
        var label = new Label(GtkUi.NoArgs) { Halign = Align.Start, Hexpand = true, Wrap = true, Xalign = 0 };
        label.SetText(block.SwitchLabel);
        switchRow.Append(label);
        var onOff = new Switch(GtkUi.NoArgs) { Valign = Align.Center };
        // Shared by the state-set handler and the property-change handler; it is true only while
        // this code sets the switch itself, so those programmatic changes don't call Toggle again.
        bool syncing = false;
        onOff.SetActive(block.IsOn);
        // A user flip toggles the view model only if the requested state differs from IsOn, then
        // forces the switch to whatever IsOn became. If Toggle leaves IsOn false, the switch snaps
        // back off.
        onOff.OnStateSet += (_, e) =>
        {
            // Show whatever state the VM ends up in after the toggle.
            if (syncing) return false;
            if (e.State != block.IsOn) block.Toggle();
            syncing = true;
            try
            {
                onOff.SetState(block.IsOn);
                onOff.SetActive(block.IsOn);
            }
            finally
            {
                syncing = false;
            }
            // Returning true tells GTK the handler already set the state, so GTK does not apply
            // the requested one on top.
            return true;
        };
        switchRow.Append(onOff);
        box.Append(switchRow);
        box.Append(Muted(block.SwitchCaption));

        var details = Box.New(Orientation.Vertical, 8);
        var reminderRow = Box.New(Orientation.Horizontal, 8);
        var reminderLabel = new Label(GtkUi.NoArgs) { Halign = Align.Start, Hexpand = true, Xalign = 0 };
        reminderLabel.SetText(block.DefaultReminderLabel);
        reminderRow.Append(reminderLabel);
        var defaultHost = Box.New(Orientation.Horizontal, 0);
        reminderRow.Append(defaultHost);
        details.Append(reminderRow);
        details.Append(Muted(block.DefaultReminderCaption));
        // Held by the closure so each rebuild can remove the dropdown it replaces.
        DropDown? defaultDrop = null;
        void rebuildDefaultDrop()
        {
            // Labels are copied in choice order, so dropdown position i stands for
            // DefaultReminderChoices[i].
            var names = new string[block.DefaultReminderChoices.Count];
            for (int i = 0; i < names.Length; i++) names[i] = block.DefaultReminderChoices[i].Label;
            if (defaultDrop != null) defaultHost.Remove(defaultDrop);
            var drop = DropDown.NewFromStrings(names);
            // A negative index is clamped to 0; for example, -1 selects the first choice.
            drop.SetSelected((uint)Math.Max(0, block.DefaultReminderIndex));
            drop.OnNotify += (_, e) =>
            {
                // Selection changes write back the index. This also fires on programmatic
                // SetSelected, which is why the property handler compares before setting.
                if (e.Pspec.GetName() == "selected") block.DefaultReminderIndex = (int)drop.GetSelected();
            };
            defaultHost.Append(drop);
            defaultDrop = drop;
        }
        rebuildDefaultDrop();

        var dailyHeading = new Label(GtkUi.NoArgs) { Halign = Align.Start, MarginTop = 6 };
        dailyHeading.AddCssClass("td-h3");
        dailyHeading.SetText(block.DailyHeading);
        details.Append(dailyHeading);
        foreach (var slot in block.Slots)
            details.Append(BuildDailySlotRow(slot));
        details.Append(Muted(block.DailyFooter));

        // The reminder and daily-slot details show only while ShowDetails is true, and the handler
        // below keeps them in step.
        details.Visible = block.ShowDetails;
        box.Append(details);

        block.PropertyChanged += (_, e) => UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(NotificationSettingsViewModel.IsOn):
                    // The switch is set only when it disagrees with IsOn, with syncing raised so
                    // the state-set handler does not call Toggle again.
                    if (onOff.GetActive() != block.IsOn)
                    {
                        syncing = true;
                        try
                        {
                            onOff.SetActive(block.IsOn);
                            onOff.SetState(block.IsOn);
                        }
                        finally
                        {
                            syncing = false;
                        }
                    }
                    break;
                case nameof(NotificationSettingsViewModel.ShowDetails):
                    details.Visible = block.ShowDetails;
                    break;
                case nameof(NotificationSettingsViewModel.DefaultReminderChoices):
                    // Replacing the dropdown is deferred to idle so it does not happen inside the
                    // current property-change dispatch.
                    QueueIdle(rebuildDefaultDrop);
                    break;
                case nameof(NotificationSettingsViewModel.DefaultReminderIndex):
                    // Sets the selection only when it differs from the view model, so the
                    // dropdown's own notify does not bounce the same index back and forth.
                    if (defaultDrop != null && defaultDrop.GetSelected() != (uint)block.DefaultReminderIndex)
                        defaultDrop.SetSelected((uint)block.DefaultReminderIndex);
                    break;
            }
        });
        return box;
    }

    /// <summary>
    /// Builds one daily reminder row: name at the left, a time dropdown hidden while the slot is
    /// off, and the slot's switch at the right.
    /// </summary>
    private static Widget BuildDailySlotRow(DailySlotViewModel slot)
    {
        // The toggle lives on the far right and the time dropdown collapses when off.
        var row = Box.New(Orientation.Horizontal, 8);
        var name = new Label(GtkUi.NoArgs) { Halign = Align.Start, Hexpand = true, Xalign = 0 };
        name.SetText(slot.Name);
        row.Append(name);
        var timeHost = Box.New(Orientation.Horizontal, 0);
        row.Append(timeHost);
        DropDown? timeDrop = null;
        void rebuildTimeDrop()
        {
            if (timeDrop != null) timeHost.Remove(timeDrop);
            // Dropdown position i stands for TimeChoices[i], and a rebuild always shows the
            // current list.
            var drop = DropDown.NewFromStrings(slot.TimeChoices.ToArray());
            // A negative TimeIndex is clamped to the first time, just as in the default-reminder
            // dropdown.
            drop.SetSelected((uint)Math.Max(0, slot.TimeIndex));
            drop.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() == "selected") slot.TimeIndex = (int)drop.GetSelected();
            };
            timeHost.Append(drop);
            timeDrop = drop;
        }
        rebuildTimeDrop();
        // The time picker is shown only while the slot is enabled.
        timeHost.Visible = slot.Enabled;
        var sw = new Switch(GtkUi.NoArgs) { Valign = Align.Center };
        sw.SetActive(slot.Enabled);
        // Unlike the master switch, this returns false so GTK applies the user's state directly;
        // the slot's Enabled flag and the picker's visibility follow it.
        sw.OnStateSet += (_, e) =>
        {
            slot.Enabled = e.State;
            timeHost.Visible = e.State;
            return false;
        };
        row.Append(sw);
        slot.PropertyChanged += (_, e) => UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(DailySlotViewModel.Enabled):
                    // Sets the switch only when it disagrees, so a change made by the view model
                    // does not fire a needless state change.
                    if (sw.GetActive() != slot.Enabled) sw.SetActive(slot.Enabled);
                    timeHost.Visible = slot.Enabled;
                    break;
                case nameof(DailySlotViewModel.TimeChoices):
                    // SetSelected inside the rebuild can re-fire notify, so the
                    // rebuild happens off this stack.
                    QueueIdle(rebuildTimeDrop);
                    break;
                case nameof(DailySlotViewModel.TimeIndex):
                    // Compares before setting, so the dropdown's notify does not feed the same
                    // index back to the slot.
                    if (timeDrop != null && timeDrop.GetSelected() != (uint)slot.TimeIndex)
                        timeDrop.SetSelected((uint)slot.TimeIndex);
                    break;
            }
        });
        return row;
    }

    /// <summary>Runs an action on a later idle frame (outside the current
    /// PropertyChanged dispatch). Exceptions must never escape an idle
    /// callback, so they are logged here.</summary>
    private static void QueueIdle(Action action) => GLib.Functions.IdleAdd(200, () =>
    {
        // Runs once. Returning false below removes the idle source, and 200 is GLib's default idle
        // priority, so it waits behind pending higher-priority work.
        try { action(); }
        catch (Exception ex)
        {
            Privabex.App.Logging.AppLog.Warn("settings", "A Notifications control refresh failed.", ex);
        }
        return false;
    });

    // --- GTK chrome helpers -------------------------------------------------

    private static Label Lbl()
    {
        // Start-aligned, wrapping label with text flush left; used for captions filled in later.
        return new Label(GtkUi.NoArgs) { Halign = Align.Start, Xalign = 0, Wrap = true };
    }

    private static Label SectionTitle(string text)
    {
        var l = new Label(GtkUi.NoArgs) { Halign = Align.Start, MarginTop = 6 };
        l.AddCssClass("td-section");
        // Section titles are upper-cased for display, for example "Plan sharing" becomes "PLAN
        // SHARING".
        l.SetText(text.ToUpperInvariant());
        return l;
    }

    private static Label Muted(string text)
    {
        // Secondary text style: wrapping, left-aligned and muted.
        var l = new Label(GtkUi.NoArgs) { Halign = Align.Start, Wrap = true, Xalign = 0 };
        l.AddCssClass("td-muted");
        l.SetText(text);
        return l;
    }

    private static Button Btn(string label, Action onClick)
    {
        // Primary action button with td-cta styling, aligned to the start.
        var b = Button.NewWithLabel(label);
        b.AddCssClass("td-cta");
        b.Halign = Align.Start;
        b.OnClicked += (_, _) => onClick();
        return b;
    }

    private static Button FlatBtn(string label, Action onClick)
    {
        // Secondary action button with td-ghost styling, aligned to the start.
        var b = Button.NewWithLabel(label);
        b.AddCssClass("td-ghost");
        b.Halign = Align.Start;
        b.OnClicked += (_, _) => onClick();
        return b;
    }

    private static Button LinkButton(string label, Action onClick)
    {
        // A plain Button with td-flat styling, not GTK's LinkButton; the click runs the given
        // action.
        var b = Button.NewWithLabel(label);
        b.AddCssClass("td-flat");
        b.Halign = Align.Start;
        b.OnClicked += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// The callback receives the requested state, and returning false lets GTK apply it, so the
    /// switch never waits on the callback's outcome.
    /// </summary>
    private static Widget MakeSwitchRow(string label, bool initial, Action<bool> onToggle)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        var lbl = new Label(GtkUi.NoArgs) { Halign = Align.Start, Hexpand = true, Wrap = true, Xalign = 0 };
        lbl.SetText(label);
        row.Append(lbl);
        var sw = new Switch(GtkUi.NoArgs) { Valign = Align.Center };
        // The initial value is set before the handler is connected, so building the row does not
        // call onToggle.
        sw.SetActive(initial);
        sw.OnStateSet += (_, e) =>
        {
            onToggle(e.State);
            return false;
        };
        row.Append(sw);
        return row;
    }
}
