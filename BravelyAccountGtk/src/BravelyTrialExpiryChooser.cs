/*
 * Builds the trial-ended chooser in the constructor and, through the base Set, reruns Refresh on
 * each property change to show or hide Extend, the spinner and Quit and to freeze the actions
 * while busy. Its buttons only raise events for the host.
 */
using BravelyAccount.Offer;

namespace BravelyAccountGtk;

/// <summary>
/// The trial-ended chooser: extend the trial once, or see the plans. Both doors are created in
/// the constructor, so the host can shape them once it is built.
/// </summary>
public sealed class BravelyTrialExpiryChooser : BravelyScreenBase
{
    private readonly Gtk.Label _title = Text("h1");
    private readonly Gtk.Label _error = Text("error-text");
    private readonly Gtk.Button _extend;
    private readonly Gtk.Box _actions = GtkUi.Box(Gtk.Orientation.Vertical, 8);
    private readonly Gtk.Spinner _spinner = Gtk.Spinner.New();
    private readonly Gtk.Button _quit;
    /// <summary>
    /// Flags start false, so Extend my trial and Quit stay hidden until the host enables them,
    /// leaving See plans as the only door.
    /// </summary>
    private bool _showQuit, _extensionAvailable, _isBusy;
    private ResolvedOfferScreens? _screens;
    private string? _errorMessage;

    public BravelyTrialExpiryChooser(OfferTheme theme)
    {
        var column = Column(420, 14);
        column.Append(_title);
        var body = Text("muted");
        body.SetText("Everything you made is still here. Choose a plan to keep going.");
        column.Append(body);
        column.Append(_error);

        _extend = Cta("Extend my trial", "cta-loud", () => ExtendRequested?.Invoke(this, EventArgs.Empty));
        // See plans stays a local because Refresh never changes it; only Extend needs a field so
        // it can be hidden.
        var seeOffers = Cta("See plans", "cta-ghost", () => SeeOffersRequested?.Invoke(this, EventArgs.Empty));
        GtkUi.TintCta(_extend, theme);
        GtkUi.TintCta(seeOffers, theme);
        _actions.MarginTop = 8;
        _actions.Append(_extend);
        _actions.Append(seeOffers);
        column.Append(_actions);
        column.Append(_spinner);
        // Quit reuses the first-launch chooser's flat, muted link button and is centred on its
        // own, since there is no legal row here.
        _quit = BravelyTrialChooser.Link("Quit", () => QuitRequested?.Invoke(this, EventArgs.Empty));
        _quit.Halign = Gtk.Align.Center;
        column.Append(_quit);
        Refresh();
    }

    public bool ShowQuit { get => _showQuit; set => Set(ref _showQuit, value); }
    public ResolvedOfferScreens? Screens { get => _screens; set => Set(ref _screens, value); }
    /// <summary>Whether the account may extend its trial; otherwise only the plans door shows.</summary>
    public bool ExtensionAvailable { get => _extensionAvailable; set => Set(ref _extensionAvailable, value); }
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
    public string? ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }

    public event EventHandler? SeeOffersRequested, ExtendRequested, QuitRequested;

    protected override void Refresh()
    {
        _title.SetText("Your free trial has ended");
        Show(_error, _errorMessage);
        _extend.Visible = _extensionAvailable;
        // Disabling _actions turns off Extend and See plans together while the spinner runs; Quit
        // lies outside it and stays usable.
        _actions.Sensitive = !_isBusy;
        _spinner.Visible = _isBusy;
        _spinner.Spinning = _isBusy;
        _quit.Visible = _showQuit;
    }
}
