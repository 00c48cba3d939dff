/*
 * Builds and drives the application's main window: a crossfading stack of named pages for loading,
 * welcome, sign-in, paywall, settings and the settled shell, where the shell holds a sidebar, a
 * title toolbar, banners, a content stack of panes and a task detail column. The view model holds
 * the state; its property changes and events are posted onto the UI thread and mapped onto pages,
 * window sizes, banners and the toolbar. Views that depend on an overlay view model are rebuilt
 * only when that model's instance changes. Entering the settled shell builds the panes, wires live
 * data and starts the tray once, and the onboarding experience starts after its quick-add anchor
 * has been laid out.
 */
using Gtk;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccountGtk;
using Privabex.App;
using Privabex.App.ViewModels;
using Privabex.App.Models;
using Privabex.App.Services;
using Privabex.App.Services.Reminders;
using Privabex.Linux.Gtk.Views;
using Privabex.App.Onboarding;
using Privabex.App.Utilities;
using Privabex.App.Logging;
using Privabex.Sync.Models;

namespace Privabex.Linux.Gtk;

internal sealed partial class MainShellWindow : ApplicationWindow
{
    // The settled shell's size when no size was saved.
    private const double MainNaturalWidth = 1180;
    private const double MainNaturalHeight = 760;

    private readonly MainWindowViewModel _vm;
    private readonly global::Gtk.Application _app;
    private readonly PrivabexTheme _theme;

    private readonly Stack _stack;
    private readonly Label _statusBanner;
    private readonly Box _loadingProgress;
    /// <summary>
    /// Bumped by each ArmLoadingProgressReveal; an older reveal timeout that sees a different value
    /// does nothing.
    /// </summary>
    private uint _loadingRevealGeneration;
    private Spinner _loadingSpinner;
    private Button _holdSignInButton;
    private Button _holdRetryButton;
    private readonly Box _welcomeHost;
    private readonly Box _signInHost;
    private readonly Box _paywallHost;
    private readonly Box _settingsHost;
    private readonly Overlay _mainOverlay;
    private BravelyGtkOnboardingHost? _onboardingHost;

    private readonly Box _sidebarBox;
    /// <summary>
    /// Maps each sidebar section to its row button; rebuilt with the sidebar and used to mark the
    /// selected row.
    /// </summary>
    private readonly Dictionary<SidebarSection, Button> _sidebarRows = new();
    private readonly Label _sectionTitle;
    private readonly BravelyTrialChip _trialChip;
    private Box _trialBanner;
    /// <summary>
    /// Holds the panes by name (tasks, projects, notes, templates, calendar, friends, stats,
    /// search, trash); SyncSection picks the visible one.
    /// </summary>
    private readonly Stack _contentStack;
    private readonly Box _detailHost;
    private Box? _accessRefreshBanner;
    private Label? _taskNotice;
    private Label? _accessRefreshLabel;
    private Box? _syncStrip;
    private Label? _syncStripLabel;
    private Button? _syncStripRetry;
    private Button? _syncStripDiscard;
    private Box? _diagnosticsChoiceBanner;
    private Button? _toolbarFilter;
    private Button? _toolbarSharing;
    private Box? _bottomSlot;
    private TaskListPane? _taskListPane;
    /// <summary>
    /// Set once the task list pane has been added; until then the content stack holds only its
    /// placeholder and section changes only update the sidebar and toolbar.
    /// </summary>
    private bool _taskPaneBuilt;
    /// <summary>
    /// The projects view model the current secondary panes were built for; a different instance
    /// triggers a rebuild of them.
    /// </summary>
    private ProjectsViewModel? _builtFor;
    private SearchViewModel? _searchVm;
    private TrashViewModel? _trashVm;
    private StatsPane? _statsPane;
    private PrivabexDataService? _liveData;
    private LinuxReminderSink? _reminderSink;
    private TrayController? _tray;
    private GlobalQuickAddShortcut? _hotkey;
    /// <summary>
    /// Keeps the tray from starting twice across repeated entries into the settled shell.
    /// </summary>
    private bool _trayStarted;
    /// <summary>
    /// Set once the tray reports registration; it decides close-to-tray and whether a background
    /// start may stay hidden.
    /// </summary>
    private bool _trayAvailable;

    /// <summary>
    /// The overlay view models that last got a view, compared by reference so a view is built only
    /// for a new instance.
    /// </summary>
    private object? _signInVm;
    private object? _paywallVm;
    private Widget? _welcomeView;
    private PrivabexMoneyView? _moneyView;
    private object? _settingsVm;
    private TaskEditViewModel? _detailVm;
    /// <summary>
    /// Last size class and offer step applied, so ApplyStepSize skips repeats; Settings is recorded
    /// as Main.
    /// </summary>
    private ShellScreen? _appliedSizeClass;
    private OfferWindowStep? _appliedStep;

    public MainShellWindow(global::Gtk.Application app, MainWindowViewModel vm)
        : base()
    {
        _vm = vm;
        _app = app;
        Application = app;
        Title = "Todoing.ly";
        AddCssClass("bravely-root");
        AddCssClass("td-root");
        (int LoadedWidth, int LoadedHeight) = WindowStateStore.Load();
        // A saved size of 0 or less counts as absent and falls back to 1180 by 760.
        SetDefaultSize(LoadedWidth > 0 ? LoadedWidth : 1180,
                       LoadedHeight > 0 ? LoadedHeight : 760);
        // CSS and theme are applied before any page is built, so widgets have their styles when
        // they first draw.
        ApplyAppCss();
        _theme = new PrivabexTheme();
        _theme.Apply(_vm.HeadThemeId, _vm.HeadAppearanceMode);

        _stack = new Stack
        {
            Hexpand = true,
            Vexpand = true,
            TransitionType = StackTransitionType.Crossfade
        };

        (var loading, _statusBanner, _loadingProgress) = BuildLoadingPage();
        // The names are the keys SyncScreen switches on; each host box starts empty and gets its
        // view later through SwapHost.
        _stack.AddNamed(loading, "loading");
        _welcomeHost = GtkUi.Box(Orientation.Vertical, 0);
        _welcomeHost.Hexpand = true;
        _welcomeHost.Vexpand = true;
        _stack.AddNamed(_welcomeHost, "welcome");
        _signInHost = GtkUi.Box(Orientation.Vertical, 0);
        _signInHost.Hexpand = true;
        _signInHost.Vexpand = true;
        _stack.AddNamed(_signInHost, "signin");
        _paywallHost = GtkUi.Box(Orientation.Vertical, 0);
        _paywallHost.Hexpand = true;
        _paywallHost.Vexpand = true;
        _stack.AddNamed(_paywallHost, "paywall");
        _settingsHost = GtkUi.Box(Orientation.Vertical, 0);
        _settingsHost.Hexpand = true;
        _settingsHost.Vexpand = true;
        _stack.AddNamed(_settingsHost, "settings");

        (var main,
         _sidebarBox,
         _sectionTitle,
         _trialChip,
         _contentStack,
         _detailHost) = BuildMainPage();
        // The settled page sits inside an overlay so the onboarding host can draw above it.
        _mainOverlay = new Overlay { Hexpand = true, Vexpand = true };
        _mainOverlay.SetChild(main);
        _stack.AddNamed(_mainOverlay, "main");

        _stack.SetVisibleChildName("loading");
        // The progress strip appears only if loading is still going
        // after a short delay.
        ArmLoadingProgressReveal();
        SetChild(_stack);
        RegisterAccelerators();

        // From here on, view model changes drive the window; the calls at the end of the
        // constructor bring the widgets in line with the state the model already holds.
        _vm.PropertyChanged += OnVmPropertyChanged;
        // The view model calls this before throwing away unsaved task edits; the dialog is handed
        // proceed as its callback.
        _vm.AskBeforeDiscardingTaskEdits = proceed =>
            DiscardChangesDialog.Show(
                this, "You have unsaved changes to this task.", proceed);
        // Reminders start with the window, before any screen is settled.
        StartReminders();

        // Quit is posted so it runs on the UI thread after the current handler.
        _vm.QuitRequested += () => UiDispatcher.Post(() => _app.Quit());

        // A note opens in the Notes pane, or in its project when it
        // belongs to one.
        _vm.NoteOpenRequested += note => UiDispatcher.Post(() =>
        {
            if (string.IsNullOrEmpty(note.ProjectId))
            {
                (_contentStack.GetChildByName("notes") as NotesPane)?
                    .ShowNote(note);
            }
            else
            {
                (_contentStack.GetChildByName("projects") as ProjectsPane)?
                    .ShowProjectNote(note);
            }
        });

        // Banner events are posted so they update widgets on the UI thread.
        _vm.AccessRefreshStateChanged += () =>
            UiDispatcher.Post(PushAccessRefreshBanner);
        _vm.SyncStripChanged += () =>
            UiDispatcher.Post(PushSyncStrip);
        _vm.DiagnosticsChoiceChanged += () =>
            UiDispatcher.Post(PushDiagnosticsChoiceBanner);

        // A theme roamed in from the account is applied at once.
        _vm.ThemeRoamed += () => UiDispatcher.Post(() =>
        {
            _theme.Apply(_vm.HeadThemeId, _vm.HeadAppearanceMode);
            ApplyTrialChipTheme();
            _tray?.ApplyIconColor(EffectiveTrayIconHex());
        });

        // With a registered tray and keep-running on, closing hides the
        // window instead. The size is saved before either branch.
        OnCloseRequest += (_, _) =>
        {
            // Saving first keeps the size whether the window then hides or closes.
            SaveWindowState();
            if (_trayAvailable && LinuxPrefs.KeepRunningInTray)
            {
                // Returning true stops the close; the window is only hidden and the app keeps
                // running.
                SetVisible(false);
                ShowCloseToTrayHintOnce();
                return true;
            }
            return false;
        };

        OnNotify += (_, e) =>
        {
            // Only the change to active is forwarded, not losing focus.
            if (e.Pspec.GetName() != "is-active" || !IsActive)
                return;
            _vm.NotifyWindowActivated();
        };
        // Sidebar and section first, then size, then page, so the first page shows at its intended
        // size.
        RebuildSidebar();
        SyncSection();
        ApplyStepSize(_vm.Screen);
        SyncScreen();
    }

    private const int LaunchMarkSize = 96;

    // Delay before the loading page's progress strip fades in.
    private const uint LoadingProgressRevealMs = 1500;
    /// <summary>
    /// Drawn by DrawLaunchMark, which scales these coordinates from a 2048-unit square to the
    /// canvas.
    /// </summary>
    private const string LaunchMarkPath =
        "M 192 444 H 1632 L 1290 728 H 902 V 972 L 570 728 H 192 Z"
        + " M 570 846 L 962 1132 L 1536 658 L 1942 323 A 20 20 0 0 1 1971 351"
        + " L 1679 752 L 1385 1157 L 1069 1589 L 570 1146 Z"
        + " M 569 1280 L 995 1656 H 569 Z";

    /// <summary>
    /// Poll interval for the onboarding anchor check; with the limit below, the experience starts
    /// after at most 60 polls.
    /// </summary>
    private static readonly uint ExperienceAnchorPollMs =
        (uint)ExperienceAnchors.PollInterval.TotalMilliseconds;
    private const int ExperienceAnchorPollLimit = 60;

    private (Box page, Label banner, Box loadingProgress)
        BuildLoadingPage()
    {
        var page = GtkUi.Box(Orientation.Vertical, 28);
        page.Halign = Align.Center;
        page.Valign = Align.Center;
        page.Hexpand = true;
        page.Vexpand = true;

        // Drawn through RenderFrame with the theme's current accent, so a theme change recolours
        // it on the next frame.
        var mark = new SkiaCanvas
        {
            Hexpand = false,
            Vexpand = false,
            WidthRequest = LaunchMarkSize,
            HeightRequest = LaunchMarkSize,
            Halign = Align.Center
        };
        mark.RenderFrame = (canvas, width, height) =>
            DrawLaunchMark(canvas, width, height, _theme.Current.Accent);
        page.Append(mark);

        var loadingProgress = GtkUi.Box(Orientation.Vertical, 16);
        loadingProgress.Halign = Align.Center;
        // Starts transparent; ArmLoadingProgressReveal or PushHoldDoors makes it visible.
        loadingProgress.SetOpacity(0);

        var progress = new Spinner { WidthRequest = 32, HeightRequest = 32 };
        progress.Start();
        loadingProgress.Append(progress);

        var banner = new Label
        {
            Wrap = true,
            Justify = Justification.Center,
            MaxWidthChars = 52
        };
        banner.AddCssClass("td-muted");
        banner.SetText(_vm.StatusBanner);
        loadingProgress.Append(banner);

        // Sign-in and retry start hidden; PushHoldDoors shows them when the view model offers
        // them.
        var holdDoors = GtkUi.Box(Orientation.Horizontal, 10);
        holdDoors.Halign = Align.Center;
        _holdSignInButton = Button.NewWithLabel(_vm.HoldSignInLabel);
        _holdSignInButton.AddCssClass("td-cta");
        _holdSignInButton.Visible = false;
        _holdSignInButton.OnClicked += (_, _) => _vm.SignInFromHold();
        _holdRetryButton = Button.NewWithLabel(_vm.HoldRetryLabel);
        _holdRetryButton.AddCssClass("td-ghost");
        _holdRetryButton.Visible = false;
        // The retry task is started and not awaited here.
        _holdRetryButton.OnClicked +=
            (_, _) => _ = _vm.RetryHoldAsync();
        holdDoors.Append(_holdSignInButton);
        holdDoors.Append(_holdRetryButton);
        loadingProgress.Append(holdDoors);

        // Kept so PushHoldDoors can hide the spinner while retry is offered.
        _loadingSpinner = progress;
        page.Append(loadingProgress);
        return (page, banner, loadingProgress);
    }

    // One path, filled in one pass -- the mark is a cut-out, so the
    // even-odd fill rule does the cut.
    private static void DrawLaunchMark(
        SkiaSharp.SKCanvas canvas,
        int width,
        int height,
        string accentHex)
    {
        // Parsed on each draw; a null path means nothing is drawn.
        using var path = SkiaSharp.SKPath.ParseSvgPathData(
            LaunchMarkPath);
        if (path is null)
            return;
        path.FillType = SkiaSharp.SKPathFillType.EvenOdd;
        // The mark fits the smaller side and is centred along the other: a 120 by 96 canvas gives
        // box 96, offset (12, 0) and scale 96 / 2048 = 0.046875.
        float box = Math.Min(width, height);
        canvas.Translate((width - box) / 2f, (height - box) / 2f);
        canvas.Scale(box / 2048f);
        // An accent that can't be parsed falls back to a fixed colour rather than failing the
        // draw.
        SkiaSharp.SKColor color = SkiaSharp.SKColor.TryParse(
            accentHex, out SkiaSharp.SKColor parsed)
            ? parsed
            : SkiaSharp.SKColor.Parse("#2563EB");
        using var paint = new SkiaSharp.SKPaint
        {
            IsAntialias = true,
            Style = SkiaSharp.SKPaintStyle.Fill,
            Color = color
        };
        canvas.DrawPath(path, paint);
    }

    private void ArmLoadingProgressReveal()
    {
        // Each arming invalidates earlier timeouts and hides the strip again.
        uint generation = ++_loadingRevealGeneration;
        _loadingProgress.SetOpacity(0);
        GLib.Functions.TimeoutAdd(
            0,
            LoadingProgressRevealMs,
            () =>
            {
                // Shown only if this is still the latest arming and loading is still on screen
                // after the delay; returning false runs the timeout once.
                if (generation == _loadingRevealGeneration
                    && _vm.Screen == ShellScreen.Loading)
                    _loadingProgress.SetOpacity(1);
                return false;
            });
    }

    private (Box root, Box sidebarBox, Label sectionTitle,
             BravelyTrialChip trialChip, Stack contentStack, Box detailHost)
        BuildMainPage()
    {
        var root = GtkUi.Box(Orientation.Vertical, 0);
        root.Hexpand = true;
        root.Vexpand = true;

        // The trial banner sits above everything and shows while the
        // account is trialing.
        (_trialBanner, var trialChip) = BuildTrialBanner();
        // The trial banner goes straight into its field; only the chip comes back through the
        // tuple.
        root.Append(_trialBanner);

        var split = GtkUi.Box(Orientation.Horizontal, 0);
        split.Hexpand = true;
        split.Vexpand = true;
        root.Append(split);

        // Fixed 200-pixel sidebar that scrolls vertically only.
        var sidebarScroll = new ScrolledWindow
        {
            WidthRequest = 200,
            Vexpand = true,
            Hexpand = false
        };
        sidebarScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        sidebarScroll.AddCssClass("td-sidebar");
        var sidebarBox = GtkUi.Box(Orientation.Vertical, 4);
        sidebarBox.AddCssClass("td-sidebar");
        sidebarBox.MarginStart = 10;
        sidebarBox.MarginEnd = 10;
        sidebarBox.MarginTop = 14;
        sidebarBox.MarginBottom = 14;
        // The brand label is the sidebar's first child; RebuildSidebar keeps it and replaces
        // everything after it.
        var brand = new Label
        {
            Halign = Align.Start,
            MarginBottom = 10,
            MarginStart = 6
        };
        brand.AddCssClass("td-brand");
        brand.SetText("Todoing.ly");
        sidebarBox.Append(brand);
        sidebarScroll.SetChild(sidebarBox);
        split.Append(sidebarScroll);

        var content = GtkUi.Box(Orientation.Vertical, 12);
        content.Hexpand = true;
        content.Vexpand = true;
        content.MarginStart = 18;
        content.MarginEnd = 18;
        content.MarginTop = 16;
        content.MarginBottom = 16;

        // The sync strip sits first, above the title row.
        content.Append(BuildSyncStrip());

        var titleRow = GtkUi.Box(Orientation.Horizontal, 10);
        var sectionTitle = new Label
        {
            Halign = Align.Start,
            Xalign = 0f,
            Hexpand = true
        };
        sectionTitle.AddCssClass("td-h1");
        sectionTitle.SetText(_vm.SectionTitle);
        titleRow.Append(sectionTitle);
        titleRow.Append(new Box { Hexpand = true });

        _toolbarFilter = BuildToolbarFilter();
        titleRow.Append(_toolbarFilter);

        _toolbarSharing = Button.New();
        _toolbarSharing.SetChild(ViewsCss.Icon(
            "👥",
            16,
            new[] { "system-users-symbolic", "people-symbolic",
                    "avatar-default-symbolic" }));
        _toolbarSharing.AddCssClass("td-flat");
        _toolbarSharing.AddCssClass("image-button");
        _toolbarSharing.Valign = Align.Center;
        _toolbarSharing.TooltipText = "Sharing";
        GtkA11y.Name(_toolbarSharing, "Sharing");
        // Sharing opens on the projects pane when it is in the content stack; otherwise the click
        // does nothing.
        _toolbarSharing.OnClicked +=
            (_, _) => (_contentStack.GetChildByName("projects")
                as ProjectsPane)?.ShowSharing();
        titleRow.Append(_toolbarSharing);

        var settingsButton =
            Button.NewFromIconName("emblem-system-symbolic");
        settingsButton.AddCssClass("td-flat");
        GtkA11y.Name(settingsButton, "Settings");
        settingsButton.OnClicked +=
            (_, _) => _vm.OpenSettingsCommand.Execute(null);
        titleRow.Append(settingsButton);

        var searchButton =
            Button.NewFromIconName("system-search-symbolic");
        searchButton.AddCssClass("td-flat");
        GtkA11y.Name(searchButton, "Search tasks and notes");
        searchButton.OnClicked +=
            (_, _) => _vm.ShowSearchCommand.Execute(null);
        titleRow.Append(searchButton);
        content.Append(titleRow);
        // The friend request, permission and undo bars take the view model and are placed once
        // here.
        content.Append(new FriendRequestBar(_vm));

        // Hidden until PushAccessRefreshBanner sees a failed access refresh.
        _accessRefreshBanner = GtkUi.Box(Orientation.Horizontal, 10);
        _accessRefreshBanner.AddCssClass("card");
        _accessRefreshBanner.Visible = false;
        _accessRefreshLabel = new Label
        {
            Halign = Align.Start,
            Xalign = 0f,
            Hexpand = true,
            Wrap = true
        };
        _accessRefreshLabel.AddCssClass("td-danger");
        _accessRefreshLabel.SetText(_vm.AccessRefreshMessage);
        _accessRefreshBanner.Append(_accessRefreshLabel);
        var accessRetry = Button.NewWithLabel(_vm.AccessRefreshRetryLabel);
        accessRetry.AddCssClass("td-cta");
        accessRetry.Valign = Align.Center;
        accessRetry.OnClicked +=
            (_, _) => _ = _vm.RetryAccessRefreshAsync();
        _accessRefreshBanner.Append(accessRetry);
        content.Append(_accessRefreshBanner);

        // Asks whether to send voluntary diagnostics, until the choice
        // is made.
        _diagnosticsChoiceBanner = GtkUi.Box(Orientation.Horizontal, 10);
        _diagnosticsChoiceBanner.AddCssClass("card");
        _diagnosticsChoiceBanner.Visible = false;
        var diagChoiceLabel = new Label
        {
            Halign = Align.Start,
            Xalign = 0f,
            Hexpand = true,
            Wrap = true
        };
        diagChoiceLabel.SetText(_vm.DiagnosticsChoiceMessage);
        _diagnosticsChoiceBanner.Append(diagChoiceLabel);
        var diagSend =
            Button.NewWithLabel(_vm.DiagnosticsChoiceSendLabel);
        diagSend.AddCssClass("td-cta");
        diagSend.Valign = Align.Center;
        // Both choices call the same async method with a flag; neither task is awaited.
        diagSend.OnClicked +=
            (_, _) => _ = _vm.ChooseDiagnosticsAsync(true);
        _diagnosticsChoiceBanner.Append(diagSend);
        var diagDecline = Button.NewWithLabel(
            _vm.DiagnosticsChoiceDontSendLabel);
        diagDecline.AddCssClass("td-ghost");
        diagDecline.Valign = Align.Center;
        diagDecline.OnClicked +=
            (_, _) => _ = _vm.ChooseDiagnosticsAsync(false);
        _diagnosticsChoiceBanner.Append(diagDecline);
        content.Append(_diagnosticsChoiceBanner);

        // The content stack; the placeholder keeps it non-empty until SyncContentPanes adds the
        // panes.
        var prefStack = new Stack { Hexpand = true, Vexpand = true };
        var placeholder = GtkUi.Box(Orientation.Vertical, 0);
        prefStack.AddNamed(placeholder, "placeholder");
        content.Append(prefStack);

        _taskNotice = new Label
        {
            Wrap = true,
            Xalign = 0f,
            Halign = Align.Center,
            Visible = false,
            // A status message: assistive tools announce it.
            AccessibleRole = AccessibleRole.Status
        };
        _taskNotice.AddCssClass("card");
        _taskNotice.MarginTop = 6;
        _taskNotice.MarginBottom = 10;
        content.Append(_taskNotice);
        content.Append(new PermissionNoticeBar(_vm));
        content.Append(new UndoToastBar(_vm));

        var mainArea = GtkUi.Box(Orientation.Vertical, 0);
        mainArea.Hexpand = true;
        mainArea.Vexpand = true;
        mainArea.Append(content);
        // Receives the task pane's bottom bar once built; SyncToolbar shows it only while the task
        // list is visible.
        _bottomSlot = GtkUi.Box(Orientation.Vertical, 0);
        _bottomSlot.Visible = false;
        mainArea.Append(_bottomSlot);
        split.Append(mainArea);

        // Detail column to the right of the list, hidden until UpdateDetailPane puts an editor in
        // it.
        var detailHost = GtkUi.Box(Orientation.Vertical, 0);
        detailHost.Visible = false;
        split.Append(detailHost);
        // prefStack is what the caller stores as the content stack.
        return (root, sidebarBox, sectionTitle, trialChip, prefStack, detailHost);
    }

    private (Box banner, BravelyTrialChip chip) BuildTrialBanner()
    {
        var banner = GtkUi.Box(Orientation.Horizontal, 0);
        banner.AddCssClass("td-trial-banner");
        banner.Hexpand = true;
        // Inked for the shell's light or dark appearance at build time; ApplyTrialChipTheme
        // updates it later.
        var chip = new BravelyTrialChip(MoneySurfaceInk.Authored)
        {
            Halign = Align.Center,
            Hexpand = true,
            Valign = Align.Center,
            MarginTop = 6,
            MarginBottom = 6,
            HostIsLight = MoneySurfaceInk.IsLightShell(_vm.HeadAppearanceMode)
        };
        // The chip's offers request goes straight to the view model.
        chip.SeeOffersRequested += (_, _) => _vm.ShowOffersFromChip();
        chip.UpdateRemaining(_vm.TrialRemaining);
        banner.Append(chip);
        // Visible only during a trial; OnVmPropertyChanged keeps it in step.
        banner.Visible = _vm.IsTrial;
        return (banner, chip);
    }

    private const string ToolbarFilterName = "Filter";

    // The filter icon, built from CSS rectangles rather than an icon
    // theme entry: three shrinking bars.
    private Button BuildToolbarFilter()
    {
        var button = Button.New();
        button.AddCssClass("td-flat");
        button.AddCssClass("image-button");
        button.Valign = Align.Center;
        button.TooltipText = ToolbarFilterName;
        GtkA11y.Name(button, ToolbarFilterName);

        var glyph = GtkUi.Box(Orientation.Vertical, 3);
        glyph.Halign = Align.Center;
        glyph.Valign = Align.Center;
        glyph.HeightRequest = 16;
        // Bars of 14, 9 and 4 pixels wide, each 2 high, centred and 3 apart.
        var widths = new[] { 14, 9, 4 };
        foreach (var width in widths)
        {
            var bar = GtkUi.Box(Orientation.Horizontal, 0);
            bar.AddCssClass("td-glyph-line");
            bar.WidthRequest = width;
            bar.HeightRequest = 2;
            bar.Halign = Align.Center;
            glyph.Append(bar);
        }
        button.SetChild(glyph);

        // Toggles the filter on the task pane; before the pane exists the click does nothing.
        button.OnClicked +=
            (_, _) => _taskListPane?.ToggleTodayFilter();
        return button;
    }

    // The filter belongs only to the Today list; every other surface
    // shows the plain title.
    private void SyncToolbar()
    {
        // True only when the task pane exists and is the visible page.
        bool listShown = _taskPaneBuilt
            && _contentStack.GetVisibleChildName() == "tasks";
        // With Today shown, the filter shows and the section title hides; on any other list or
        // page the filter hides and the title shows.
        _toolbarFilter.Visible =
            listShown && _vm.IsTodayRow;

        bool filterOn = _vm.IsTodayFilterActive;
        // Class and accessible label change only when the on state differs from the button's
        // current class, so repeated syncs don't redo them.
        if (filterOn
            != _toolbarFilter.HasCssClass("td-tool-on"))
        {
            if (filterOn)
            {
                _toolbarFilter.AddCssClass("td-tool-on");
            }
            else
            {
                _toolbarFilter.RemoveCssClass("td-tool-on");
            }
            GtkA11y.SetLabel(
                _toolbarFilter,
                filterOn
                    ? "Filter, filters on"
                    : ToolbarFilterName);
        }

        // The sharing button shows only on the Projects list.
        var pane = _contentStack.GetVisibleChildName() == "projects"
            ? _contentStack.GetChildByName("projects") as ProjectsPane
            : null;
        // Visible only when Projects is selected and its pane is showing its list.
        _toolbarSharing.Visible =
            _vm.SelectedSection == SidebarSection.Projects
            && pane is { ShowsList: true };

        // While the projects pane shows sharing, the title reads Sharing instead of the section
        // title; the text is set only when it differs.
        string wanted = pane is { ShowsSharing: true }
            ? "Sharing"
            : _vm.SectionTitle;
        if (_sectionTitle.GetText() != wanted)
            _sectionTitle.SetText(wanted);
        _sectionTitle.Visible = !listShown || !_vm.IsTodayRow;

        // The bottom strip shows only while the task list does.
        _bottomSlot.Visible = listShown;
    }

    // The trial chip and the onboarding host follow the shell's
    // light or dark appearance.
    private void ApplyTrialChipTheme()
    {
        // Both follow the head appearance mode; the onboarding host may not exist yet.
        _trialChip.HostIsLight =
            MoneySurfaceInk.IsLightShell(_vm.HeadAppearanceMode);
        if (_onboardingHost is not null)
        {
            _onboardingHost.HostIsLight =
                MoneySurfaceInk.IsLightShell(_vm.HeadAppearanceMode);
        }
    }

    private void SyncContentPanes()
    {
        // The task pane is built once, on first entry to the settled shell, and its bottom bar
        // moved into the bottom slot.
        if (!_taskPaneBuilt)
        {
            _taskListPane = new TaskListPane(_vm);
            _contentStack.AddNamed(_taskListPane, "tasks");
            _bottomSlot!.Append(_taskListPane.BottomBar);
            _taskPaneBuilt = true;
            // Registers the quick-add entry if the onboarding host already exists;
            // EnsureOnboardingHost covers the other order.
            RegisterQuickAddAnchor();
            // Subscribed once with the pane; the shutdown handler installed by StartTrayOnce
            // removes it.
            TimeFormatting.FormatChanged += OnTimeFormatChanged;
        }
        ProjectsViewModel? projectsVm = _vm.ProjectsVm;
        // A new projects view model replaces every pane built on it; a null one leaves the
        // existing panes as they are.
        if (projectsVm is not null && !ReferenceEquals(projectsVm, _builtFor))
        {
            foreach (string name in new[] { "projects", "notes",
                                            "templates", "calendar",
                                            "friends", "stats",
                                            "search", "trash" })
            {
                if (_contentStack.GetChildByName(name) is { } old)
                    _contentStack.Remove(old);
            }
            // The old search and trash view models are disposed before new ones are created.
            _searchVm?.Dispose();
            _searchVm = null;
            _trashVm?.Dispose();
            _trashVm = null;
            _statsPane = null;
            var projectsPane = new ProjectsPane(_vm);
            projectsPane.ViewChanged += SyncToolbar;
            _contentStack.AddNamed(projectsPane, "projects");
            _contentStack.AddNamed(new NotesPane(_vm), "notes");
            _contentStack.AddNamed(new TemplatesPane(_vm), "templates");
            _contentStack.AddNamed(new CalendarPane(_vm), "calendar");
            _contentStack.AddNamed(new PeoplePane(_vm), "friends");
            _statsPane = new StatsPane(_vm);
            _contentStack.AddNamed(_statsPane, "stats");
            _searchVm = _vm.CreateSearch();
            // Search and trash panes are added only when their models can be created; SyncSection
            // falls back to the task list when either is missing.
            if (_searchVm is not null)
                _contentStack.AddNamed(
                    new SearchPane(_searchVm), "search");
            _trashVm = _vm.CreateTrash();
            if (_trashVm is not null)
                _contentStack.AddNamed(
                    new TrashPane(_trashVm), "trash");
            _builtFor = projectsVm;
        }
        SyncSection();
    }

    private void OnTimeFormatChanged()
    {
        // The refresh is posted to the UI thread and any failure is ignored.
        UiDispatcher.Post(() =>
        {
            try { _taskListPane?.RefreshTimeFormat(); }
            catch { /* best-effort */ }
        });
    }

    private void OnVmPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // All handling is posted to the UI thread; SyncToolbar runs after every property,
        // including names not listed.
        UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.Screen):
                    // Resize first, then build the shell's panes, then switch pages, so the
                    // settled page is complete before it shows.
                    ApplyStepSize(_vm.Screen);
                    if (_vm.Screen == ShellScreen.Main)
                        OnEnterMain();
                    SyncScreen();
                    OnScreenChangedForDesktop();
                    // Once past loading, the head theme and appearance are applied again and the
                    // trial chip follows them.
                    if (_vm.Screen != ShellScreen.Loading)
                    {
                        _theme.Apply(_vm.HeadThemeId,
                                     _vm.HeadAppearanceMode);
                        ApplyTrialChipTheme();
                    }
                    break;
                case nameof(MainWindowViewModel.OverlayViewModel):
                    SyncScreen();
                    break;
                case nameof(MainWindowViewModel.StatusBanner):
                    _statusBanner.SetText(_vm.StatusBanner);
                    break;
                case nameof(MainWindowViewModel.TaskNotice):
                    // A null or empty notice hides the label; a non-empty one is shown and
                    // announced to assistive tools.
                    _taskNotice!.SetText(_vm.TaskNotice ?? "");
                    _taskNotice.Visible =
                        !string.IsNullOrEmpty(_vm.TaskNotice);
                    if (!string.IsNullOrEmpty(_vm.TaskNotice))
                        GtkA11y.Announce(_taskNotice, _vm.TaskNotice);
                    break;
                // Either hold flag changing refreshes both buttons and the spinner together.
                case nameof(MainWindowViewModel.HoldOffersSignIn)
                    or nameof(MainWindowViewModel.HoldOffersRetry):
                    PushHoldDoors();
                    break;
                case nameof(MainWindowViewModel.SectionTitle):
                    _sectionTitle.SetText(_vm.SectionTitle);
                    SyncSection();
                    break;
                case nameof(MainWindowViewModel.IsTrial)
                    or nameof(MainWindowViewModel.TrialRemaining)
                    or nameof(MainWindowViewModel.TrialChipLabel):
                    // The chip's screens are reassigned only when their
                    // source changes.
                    if (_vm.IsTrial && _vm.TrialChipScreens is { } chipScreens
                        && (_trialChip.Screens is null
                            || _trialChip.Screens.Source
                               != chipScreens.Source))
                        _trialChip.Screens = chipScreens;
                    _trialChip.UpdateRemaining(_vm.TrialRemaining);
                    _trialBanner.Visible = _vm.IsTrial;
                    break;
                case nameof(MainWindowViewModel.ActiveTaskEditor):
                    UpdateDetailPane();
                    break;
                case nameof(MainWindowViewModel.ExperiencePending):
                    // An experience that becomes pending while the shell shows starts here; one
                    // already pending on arrival starts through SyncScreen.
                    if (_vm.Screen == ShellScreen.Main
                        && _vm.ExperiencePending)
                        StartExperienceOnceQuickAddIsLaidOut();
                    OnScreenChangedForDesktop();
                    break;
                case nameof(MainWindowViewModel.ExperienceRunning):
                    OnScreenChangedForDesktop();
                    break;
            }
            SyncToolbar();
        });
    }

    private void OnEnterMain()
    {
        SyncContentPanes();
        // Wired once per data instance: a new service gets the snapshot handler and sharing
        // dialogs, and the same one isn't subscribed twice.
        if (_vm.HeadData is { } liveData
            && !ReferenceEquals(liveData, _liveData))
        {
            _liveData = liveData;
            liveData.SnapshotUpdated += OnLiveSnapshot;
            SharingDialogs.Wire(_vm, this);
        }
        RefreshLiveViews();
        StartTrayOnce();
    }

    private void StartReminders()
    {
        try
        {
            // An AppImage install needs its own desktop entry so that
            // notifications can find the app's icon.
            AppImageDesktopEntry.EnsureForAppImage();

            // The reminders callback reads the view model's head reminders each time it is called,
            // not a copy taken now.
            var sink = new LinuxReminderSink(
                _app,
                () => _vm.HeadReminders,
                new LauncherBadge(),
                Program.Platform.ConfigDir)
            {
                PresentApp =
                    () => UiDispatcher.Post(PresentFromTray)
            };
            _reminderSink = sink;
            // Reminders arrive only while the app runs (the sink's own timers).
            _vm.AttachReminderHost(
                sink,
                new LinuxNotificationDevice(),
                remindersNeedAppRunning: true);
            // Activation requests raise the window on the UI thread.
            _vm.WindowActivationRequested +=
                () => UiDispatcher.Post(PresentFromTray);
            // The sink is disposed at application shutdown; errors there are ignored.
            _app.OnShutdown += (_, _) =>
            {
                try { _reminderSink?.Dispose(); }
                catch { /* best-effort */ }
                _reminderSink = null;
            };
        }
        catch (Exception ex)
        {
            // A startup failure is logged and the window carries on without reminder delivery.
            AppLog.Warn("reminders", "Reminder delivery could not be started.", ex);
        }
    }

    private void StartTrayOnce()
    {
        if (_trayStarted)
            return;
        _trayStarted = true;
        var tray = new TrayController();
        _tray = tray;
        // All tray events are posted to the UI thread before touching the window.
        tray.Registered += (_, _) => UiDispatcher.Post(OnTrayRegistered);
        tray.OpenRequested +=
            (_, _) => UiDispatcher.Post(PresentFromTray);
        tray.QuickAddRequested +=
            (_, _) => UiDispatcher.Post(() => OpenQuickAdd("tray"));
        tray.QuitRequested +=
            (_, _) => UiDispatcher.Post(QuitFromTray);
        // The tray pulls the due-today count through this callback when it refreshes.
        tray.DueTodayCountProvider = () => _vm.DueTodayCount;
        // The midnight recount starts with the tray, since it updates only the tray's badge.
        ArmMidnightRecount();
        tray.ApplyIconColor(EffectiveTrayIconHex());
        tray.Start();

        // The hotkey starts with the tray when its preference is on.
        if (LinuxPrefs.GlobalQuickAddHotkey)
            StartHotkey();
        // Shutdown removes the time-format handler and disposes tray and hotkey, each step
        // ignoring its own failure.
        _app.OnShutdown += (_, _) =>
        {
            try { TimeFormatting.FormatChanged -= OnTimeFormatChanged; }
            catch { /* best-effort */ }
            try { _tray?.Dispose(); } catch { /* best-effort */ }
            try { _hotkey?.Dispose(); } catch { /* best-effort */ }
            _tray = null;
            _hotkey = null;
        };
    }

    /// <summary>
    /// The tray icon colour comes from the effective app icon, chosen from the stored icon id and
    /// theme id.
    /// </summary>
    private string EffectiveTrayIconHex() =>
        CosmosThemes.IconBackgroundHexFor(
            CosmosThemes.EffectiveIconId(
                _vm.HeadAppIconId, _vm.HeadThemeId));

    // Shows and raises the window.
    private void PresentFromTray()
    {
        // Made visible first, since a close to the tray only hid the window.
        SetVisible(true);
        Present();
    }

    // Opens the quick-add window from the tray or the global hotkey;
    // outside the main screen it only brings the window forward.
    private void OpenQuickAdd(string source)
    {
        // Outside the settled shell there is no list to add to, so the window is just raised.
        if (_vm.Screen != ShellScreen.Main)
        {
            PresentFromTray();
            return;
        }
        _vm.QuickAddPanelOpened(source);
        // The panel's close is reported back; returning false lets the close happen.
        QuickAddWindow.Present(this, _vm).OnCloseRequest +=
            (_, _) =>
            {
                _vm.QuickAddPanelClosed();
                return false;
            };
    }

    // The tray's Quit.
    private void QuitFromTray()
    {
        // Mirrors the shutdown cleanup; the fields are nulled so the shutdown handler finds
        // nothing left to dispose.
        SaveWindowState();
        try { _tray?.Dispose(); } catch { /* best-effort */ }
        try { _hotkey?.Dispose(); } catch { /* best-effort */ }
        _tray = null;
        _hotkey = null;
        _app.Quit();
    }

    private void OnLiveSnapshot() =>
        UiDispatcher.Post(RefreshLiveViews);

    private void PushAccessRefreshBanner()
    {
        if (_accessRefreshBanner is null)
            return;
        // The label text is refreshed even while the banner stays hidden.
        _accessRefreshLabel!.SetText(_vm.AccessRefreshMessage);
        _accessRefreshBanner.Visible = _vm.AccessRefreshFailed;
    }

    private Widget BuildSyncStrip()
    {
        _syncStrip = GtkUi.Box(Orientation.Horizontal, 10);
        _syncStrip.AddCssClass("card");
        _syncStrip.Visible = false;

        var icon = Image.NewFromIconName("network-offline-symbolic");
        icon.Valign = Align.Center;
        icon.MarginStart = 10;
        icon.AddCssClass("td-muted");
        _syncStrip.Append(icon);

        _syncStripLabel = new Label
        {
            Halign = Align.Start,
            Xalign = 0f,
            Hexpand = true,
            Wrap = true,
            AccessibleRole = AccessibleRole.Status
        };
        _syncStripLabel.MarginTop = 8;
        _syncStripLabel.MarginBottom = 8;
        _syncStrip.Append(_syncStripLabel);

        _syncStripRetry =
            Button.NewWithLabel(_vm.SyncStripRetryLabel);
        _syncStripRetry.AddCssClass("td-ghost");
        _syncStripRetry.Valign = Align.Center;
        _syncStripRetry.OnClicked +=
            (_, _) => _vm.SyncRetryCommand.Execute(null);
        _syncStrip.Append(_syncStripRetry);

        _syncStripDiscard =
            Button.NewWithLabel(_vm.SyncStripDiscardLabel);
        _syncStripDiscard.AddCssClass("td-ghost");
        _syncStripDiscard.Valign = Align.Center;
        _syncStripDiscard.MarginEnd = 10;
        // Discard asks first; DiscardParkedChanges is passed to the dialog as the confirm
        // callback.
        _syncStripDiscard.OnClicked += (_, _) =>
        {
            ConfirmDialog.Show(
                this,
                _vm.SyncDiscardConfirmTitle,
                _vm.SyncDiscardConfirmMessage,
                "Discard",
                _vm.DiscardParkedChanges);
        };
        _syncStrip.Append(_syncStripDiscard);
        return _syncStrip;
    }

    private void PushSyncStrip()
    {
        if (_syncStrip is null)
            return;
        _syncStrip.Visible = _vm.IsSyncStripVisible;
        // Announced only when the text actually changes and the strip is shown, so repeated pushes
        // don't repeat it.
        if (_syncStripLabel!.GetText() != _vm.SyncStripText)
        {
            _syncStripLabel.SetText(_vm.SyncStripText);
            if (_vm.IsSyncStripVisible)
                GtkA11y.Announce(_syncStripLabel, _vm.SyncStripText);
        }
        // Both classes are removed before one is added, so the label carries exactly one of them.
        _syncStripLabel.RemoveCssClass("td-muted");
        _syncStripLabel.RemoveCssClass("td-danger");
        _syncStripLabel.AddCssClass(_vm.SyncStripIsWarning
            ? "td-danger"
            : "td-muted");
        // Retry's visibility, text and sensitivity all come from the view model on each push.
        _syncStripRetry!.Visible = _vm.SyncStripShowsRetry;
        _syncStripRetry.SetLabel(_vm.SyncStripRetryLabel);
        _syncStripRetry.Sensitive = _vm.SyncStripRetryEnabled;
        _syncStripDiscard!.Visible = _vm.SyncStripShowsDiscard;
    }

    private void PushDiagnosticsChoiceBanner()
    {
        if (_diagnosticsChoiceBanner is null)
            return;
        _diagnosticsChoiceBanner.Visible =
            _vm.DiagnosticsChoiceNeeded;
    }

    private void PushHoldDoors()
    {
        _holdSignInButton.Visible = _vm.HoldOffersSignIn;
        _holdRetryButton.Visible = _vm.HoldOffersRetry;
        // The spinner is hidden exactly while retry is offered.
        _loadingSpinner.Visible = !_vm.HoldOffersRetry;
        // Once a button is offered, the strip shows at once rather than
        // waiting for the delayed reveal.
        if (_vm.HoldOffersSignIn || _vm.HoldOffersRetry)
            _loadingProgress.SetOpacity(1);
    }

    private void SyncScreen()
    {
        switch (_vm.Screen)
        {
            case ShellScreen.Loading:
                // Coming back to loading from another page re-arms the delayed reveal; staying on
                // loading doesn't restart it.
                if (_stack.GetVisibleChildName() != "loading")
                    ArmLoadingProgressReveal();
                _stack.SetVisibleChildName("loading");
                break;
            case ShellScreen.Welcome:
                // The welcome view is built once and kept.
                if (_welcomeView is null)
                {
                    _welcomeView = BuildWelcomeView();
                    SwapHost(_welcomeHost, _welcomeView);
                }
                _stack.SetVisibleChildName("welcome");
                break;
            case ShellScreen.SignIn:
                // If the overlay isn't a sign-in view model, the previous view, if any, is shown
                // unchanged.
                if (_vm.OverlayViewModel is SignInViewModel signIn
                    && !ReferenceEquals(signIn, _signInVm))
                {
                    _signInVm = signIn;
                    SwapHost(_signInHost, new PrivabexSignInView(signIn, _vm));
                }
                _stack.SetVisibleChildName("signin");
                break;
            case ShellScreen.Paywall:
                if (_vm.OverlayViewModel is PaywallViewModel paywall
                    && !ReferenceEquals(paywall, _paywallVm))
                {
                    _paywallVm = paywall;
                    _moneyView = new PrivabexMoneyView(paywall);
                    // A surface change can move between the chooser and offer steps, so the window
                    // is resized.
                    paywall.SurfaceChanged += () =>
                        UiDispatcher.Post(() => ApplyStepSize(ShellScreen.Paywall));
                    SwapHost(_paywallHost, _moneyView);
                }
                _stack.SetVisibleChildName("paywall");
                break;
            case ShellScreen.Settings:
                if (_vm.OverlayViewModel is SettingsViewModel settings
                    && !ReferenceEquals(settings, _settingsVm))
                {
                    // The old settings model's theme handler is removed before the new one is
                    // hooked.
                    DetachSettings();
                    _settingsVm = settings;
                    settings.ThemeChanged += OnSettingsThemeChanged;
                    SwapHost(_settingsHost,
                        new PrivabexSettingsView(settings,
                            () => this, _vm));
                }
                _stack.SetVisibleChildName("settings");
                break;
            case ShellScreen.Main:
                _stack.SetVisibleChildName("main");
                if (_vm.ExperiencePending)
                    StartExperienceOnceQuickAddIsLaidOut();
                break;
        }
    }

    // The experience starts only after the quick-add entry -- its
    // anchor -- has its laid-out size, or after the poll gives up.
    private bool _experienceStartArmed;

    private void StartExperienceOnceQuickAddIsLaidOut()
    {
        // Only one poll runs at a time.
        if (_experienceStartArmed)
            return;
        _experienceStartArmed = true;
        _vm.PrepareForExperience();
        int attempts = 0;
        GLib.Functions.TimeoutAdd(0, ExperienceAnchorPollMs, () =>
        {
            // Leaving the shell cancels the start and disarms, so the next entry can arm again.
            if (_vm.Screen != ShellScreen.Main)
            {
                _experienceStartArmed = false;
                return false;
            }
            // The host is created on the first tick, and the quick-add anchor is registered on
            // each.
            EnsureOnboardingHost();
            // Once every anchor resolves, attempts jumps to the limit so the increment ends the
            // poll at once: resolved on tick 5, attempts becomes 61 and the experience starts.
            // Otherwise it starts after the 60th tick.
            if (_onboardingHost is not null
                && ExperienceAnchors.AllResolved(_onboardingHost.AnchorFrame,
                    MainWindowViewModel.ExperienceAnchorIds))
                attempts = ExperienceAnchorPollLimit;
            attempts++;
            if (attempts < ExperienceAnchorPollLimit)
                return true;
            _experienceStartArmed = false;
            _vm.StartPendingExperience();
            return false;
        });
    }

    private void EnsureOnboardingHost()
    {
        if (_onboardingHost is null)
        {
            _onboardingHost = new BravelyGtkOnboardingHost(
                _mainOverlay, null,
                BravelyAccount.Offer.OfferTheme.For("privabex"))
            {
                HostIsLight =
                    MoneySurfaceInk.IsLightShell(_vm.HeadAppearanceMode),
                RequestDownloadEmailForPlatformAsync =
                    async (step, desktop, ct) =>
                        _vm.HeadAccount is { } acct &&
                        await acct.RequestDownloadEmailAsync(
                                desktop, step.Target, step.Context, ct)
                            == DownloadEmailResult.Sent
            };
            // The view model gets the host once; later calls only re-register the anchor.
            _vm.AttachOnboardingHost(_onboardingHost);
        }
        RegisterQuickAddAnchor();
    }

    private void RegisterQuickAddAnchor()
    {
        if (_onboardingHost is null)
            return;
        // No anchor exists until the task pane is built; the call returns quietly and is repeated
        // on later ticks.
        Entry? entry = _taskListPane?.QuickAddEntry;
        if (entry is null)
            return;
        _onboardingHost.RegisterAnchor(
            MainWindowViewModel.QuickAddAnchorId, entry);
    }

    private Widget BuildWelcomeView()
    {
        var welcome = new BravelyWelcomeScreen(
            BravelyAccount.Offer.OfferTheme.For("privabex"))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Todoing.ly",
            Promise = MainWindowViewModel.WelcomePromise,
            AppIcon = PrivabexUi.LoadAppIcon(),
            PrivacyUri = "https://vendor.example/privacy/privabex",
            TermsUri = "https://vendor.example/terms/privabex",
            Journey = _vm.HeadJourney
        };
        // Get started runs the welcome completion without awaiting it.
        welcome.GetStartedRequested += (_, _) =>
            _ = _vm.CompleteWelcomeAsync();
        return welcome;
    }

    private void DetachSettings()
    {
        if (_settingsVm is SettingsViewModel settings)
            settings.ThemeChanged -= OnSettingsThemeChanged;
    }

    private void OnSettingsThemeChanged()
    {
        // If the settings overlay is no longer a settings model, the event is ignored.
        if (_settingsVm is not SettingsViewModel settings)
            return;
        UiDispatcher.Post(() =>
        {
            // Applies the theme the settings screen has selected, so the change shows before
            // leaving settings.
            _theme.Apply(settings.SelectedThemeId,
                         settings.SelectedMode);
            _tray?.ApplyIconColor(
                CosmosThemes.IconBackgroundHexFor(
                    CosmosThemes.EffectiveIconId(
                        settings.SelectedAppIconId,
                        settings.SelectedThemeId)));
        });
    }

    private static void SwapHost(Box host, Widget child)
    {
        // The next sibling is read before removal, since removing c takes it out of the chain.
        Widget? c = host.GetFirstChild();
        while (c is not null)
        {
            Widget? next = c.GetNextSibling();
            host.Remove(c);
            c = next;
        }
        host.Append(child);
    }

    private void RebuildSidebar()
    {
        // Starts from the second child so the brand label stays.
        Widget? child = _sidebarBox.GetFirstChild()?.GetNextSibling();
        while (child is not null)
        {
            Widget? next = child.GetNextSibling();
            _sidebarBox.Remove(child);
            child = next;
        }
        _sidebarRows.Clear();
        foreach (SidebarItem it in _vm.Sidebar)
        {
            SidebarItem captured = it;
            var button = Button.New();
            button.AddCssClass("td-sidebar-row");
            button.Halign = Align.Fill;
            var rowBox = GtkUi.Box(Orientation.Horizontal, 8);
            var glyph = Label.New(it.Glyph);
            glyph.WidthRequest = 22;
            rowBox.Append(glyph);
            var title = Label.New(it.Label);
            title.Halign = Align.Start;
            title.Xalign = 0f;
            title.Hexpand = true;
            rowBox.Append(title);
            button.SetChild(rowBox);
            button.OnClicked += (_, _) =>
            {
                // Choosing Projects closes an open sharing screen before the section changes.
                if (captured.Section == SidebarSection.Projects)
                {
                    (_contentStack.GetChildByName("projects")
                        as ProjectsPane)?.CloseSharing();
                }
                _vm.SelectSectionCommand.Execute(captured);
            };
            _sidebarBox.Append(button);
            _sidebarRows[it.Section] = button;
        }
        SyncSidebarSelection();
    }

    private void SyncSidebarSelection()
    {
        foreach ((SidebarSection section, Button button) in _sidebarRows)
        {
            if (section == _vm.SelectedSection)
                button.AddCssClass("td-selected");
            else
                button.RemoveCssClass("td-selected");
        }
    }

    private void RefreshLiveViews()
    {
        _statsPane?.Refresh();
        _tray?.RefreshDueTodayCount();
    }

    private void SyncSection()
    {
        SyncSidebarSelection();
        SidebarSection section = _vm.SelectedSection;
        // Before the task pane exists the content stack holds only its placeholder, so only the
        // sidebar and toolbar are updated.
        if (!_taskPaneBuilt)
        {
            SyncToolbar();
            return;
        }
        // Sections without their own pane map to the task list.
        string wanted = section switch
        {
            SidebarSection.Projects => "projects",
            SidebarSection.Notes => "notes",
            SidebarSection.Templates => "templates",
            SidebarSection.Calendar => "calendar",
            SidebarSection.Friends => "friends",
            SidebarSection.Stats => "stats",
            SidebarSection.Search => "search",
            SidebarSection.Trash => "trash",
            _ => "tasks"
        };
        // A pane that wasn't built, such as search or trash when no model was created, falls back
        // to tasks.
        if (_contentStack.GetChildByName(wanted) is null)
            wanted = "tasks";
        // Leaving Projects closes its sharing screen.
        if (section != SidebarSection.Projects)
        {
            (_contentStack.GetChildByName("projects")
                as ProjectsPane)?.CloseSharing();
        }
        // Showing search also focuses its field.
        _contentStack.SetVisibleChildName(wanted);
        (_contentStack.GetVisibleChild() as SearchPane)?.FocusSearch();
        SyncToolbar();
    }

    private void UpdateDetailPane()
    {
        // An editor of any other type counts as none.
        var vm = _vm.ActiveTaskEditor as TaskEditViewModel;
        // The same instance needs no rebuild; a new or null editor clears the column first.
        if (ReferenceEquals(vm, _detailVm))
            return;
        _detailVm = vm;
        Widget? child = _detailHost.GetFirstChild();
        while (child is not null)
        {
            Widget? next = child.GetNextSibling();
            _detailHost.Remove(child);
            child = next;
        }
        if (vm is not null)
        {
            _detailHost.Append(new TaskDetailPane(vm));
            _detailHost.Visible = true;
        }
        else
        {
            _detailHost.Visible = false;
        }
    }

    private void RegisterAccelerators()
    {
        // App-level actions with accelerators; <Primary> is Control on Linux.
        var action = Gio.SimpleAction.New("newtask", null);
        action.OnActivate += (_, _) => _vm.NewTaskCommand.Execute(null);
        _app.AddAction(action);
        _app.SetAccelsForAction("app.newtask", ["<Primary>n"]);

        // Search runs only on the settled shell.
        var search = Gio.SimpleAction.New("search", null);
        search.OnActivate += (_, _) =>
        {
            if (_vm.Screen == ShellScreen.Main)
                _vm.ShowSearchCommand.Execute(null);
        };
        _app.AddAction(search);
        _app.SetAccelsForAction("app.search", ["<Primary>f"]);

        var settings = Gio.SimpleAction.New("settings", null);
        settings.OnActivate +=
            (_, _) => _vm.OpenSettingsCommand.Execute(null);
        _app.AddAction(settings);
        _app.SetAccelsForAction("app.settings", ["<Primary>comma"]);

        // Primary+digit selects the matching sidebar row.
        var goTo = Gio.SimpleAction.New(
            "goto", GLib.VariantType.New("i"));
        // Primary+3 activates goto(3), which selects Sidebar[2]; a missing parameter reads 0 and,
        // like any number outside 1 to Sidebar.Count, does nothing.
        goTo.OnActivate += (_, args) =>
        {
            int one = args.Parameter?.GetInt32() ?? 0;
            if (one >= 1
                && one <= _vm.Sidebar.Count)
                _vm.SelectSectionCommand.Execute(
                    _vm.Sidebar[one - 1]);
        };
        _app.AddAction(goTo);
        // Digits are bound for as many sections as KeyboardShortcuts lists; the range check above
        // ignores any digit past the sidebar's end.
        for (int i = 1; i <= KeyboardShortcuts.SectionNames.Count; i++)
        {
            _app.SetAccelsForAction(
                $"app.goto({i})", [$"<Primary>{i}"]);
        }
    }

    /// Sizes the window for the screen it shows: the offer screens by
    /// the offer's preferred size, the settled shell by its saved size,
    /// both clamped to the monitor.
    private void ApplyStepSize(ShellScreen screen)
    {
        // Paywall picks the chooser step for chooser surfaces, otherwise the offer step.
        OfferWindowStep? step = screen switch
        {
            ShellScreen.Welcome =>
                OfferWindowStep.Welcome,
            ShellScreen.SignIn =>
                OfferWindowStep.SignIn,
            ShellScreen.Paywall => _vm.Money?.Surface
                is MoneySurfaceKind.Chooser or MoneySurfaceKind.ExpiryChooser
                    ? OfferWindowStep.Chooser
                    : OfferWindowStep.Offer,
            _ => null
        };
        // Settings shares the Main class, so moving between them doesn't resize; Loading maps to
        // null and leaves the size alone.
        ShellScreen? sizeClass = screen switch
        {
            ShellScreen.Welcome => ShellScreen.Welcome,
            ShellScreen.SignIn => ShellScreen.SignIn,
            ShellScreen.Paywall => ShellScreen.Paywall,
            ShellScreen.Main or ShellScreen.Settings => ShellScreen.Main,
            _ => null
        };
        if (sizeClass is null)
            return;
        // An unchanged class and step are not applied again; a paywall whose surface changes step
        // still resizes.
        if (sizeClass == _appliedSizeClass && step == _appliedStep)
            return;
        _appliedSizeClass = sizeClass;
        _appliedStep = step;
        try
        {
            (double screenWidth, double screenHeight) = WorkArea();
            if (sizeClass is ShellScreen.Welcome or ShellScreen.SignIn
                              or ShellScreen.Paywall)
            {
                // step is non-null here because each offer class maps to a step above.
                OfferWindowSize size = BravelyOfferWindowSizer.Preferred(
                    screenWidth, screenHeight,
                    step!.Value);
                SetDefaultSize(
                    (int)Math.Round(size.Width),
                    (int)Math.Round(size.Height));
            }
            else
            {
                (int loadedWidth, int loadedHeight) =
                    WindowStateStore.Load();
                // Saved 1400 by 900 on a 1280 by 800 monitor gives 1280 by 800; nothing saved
                // gives 1180 by 760; a monitor size of 0 leaves the value unclamped.
                double width = loadedWidth > 0
                    ? loadedWidth : MainNaturalWidth;
                double height = loadedHeight > 0
                    ? loadedHeight : MainNaturalHeight;
                var size = new OfferWindowSize(
                    screenWidth > 0
                        ? Math.Min(width, screenWidth) : width,
                    screenHeight > 0
                        ? Math.Min(height, screenHeight) : height);
                SetDefaultSize(
                    (int)Math.Round(size.Width),
                    (int)Math.Round(size.Height));
                // A saved maximized state is restored on entering the
                // settled shell.
                if (sizeClass == ShellScreen.Main
                    && WindowStateStore.LoadMaximized())
                    Maximize();
            }
        }
        catch
        {
            /* best-effort */
        }
    }

    /// The monitor size the window's sizing clamps against: the
    /// window's own monitor, else the first monitor, else the window's
    /// current size.
    private (double Width, double Height) WorkArea() =>
        WorkAreaChoice.Choose(
            () => GetSurface() is { } surface
                && GetDisplay()?.GetMonitorAtSurface(surface) is
                { Geometry: { } geometry }
                    ? ((int)geometry.Width, (int)geometry.Height)
                    : null,
            () => GetDisplay()?.GetMonitors() is { } monitors
                && monitors.GetNItems() > 0
                && monitors.GetObject(0) is Gdk.Monitor
                    { Geometry: { } geometry }
                    ? ((int)geometry.Width, (int)geometry.Height)
                    : null,
            () => (GetWidth(), GetHeight()));

    /// <summary>
    /// The shared offer theme's CSS is applied to the whole display.
    /// </summary>
    private static void ApplyAppCss()
    {
        GtkUi.ApplyCssToDisplay(
            GtkUi.BuildAppCss(
                BravelyAccount.Offer.OfferTheme.For("privabex"),
                false));
    }
}
