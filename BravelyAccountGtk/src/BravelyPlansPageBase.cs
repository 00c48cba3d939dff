using BravelyAccount.Offer;

namespace BravelyAccountGtk;

/// <summary>
/// The layout the offers page and the final paywall share: heading, plan cards, the status line,
/// the "activating" state after checkout (with continue in background), and the sync purchases,
/// sign out and quit footer.
/// </summary>
public abstract class BravelyPlansPageBase : BravelyOfferScreenBase
{
    /// <summary>A bar above the page for a page's own controls (the offers page's Back).</summary>
    protected readonly Gtk.Box TopBar = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
    protected readonly Gtk.Label Heading = Text("h1");
    protected readonly Gtk.Label Subtitle = Text("muted");
    protected readonly Gtk.Button Quit;
    private readonly Gtk.Box _activating = GtkUi.Box(Gtk.Orientation.Vertical, 10);
    private readonly Gtk.Spinner _activatingSpinner = Gtk.Spinner.New();
    private readonly Gtk.Label _status = Text("status");
    private readonly Gtk.Box _footer = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
    private string? _statusMessage;
    private bool _activatingNow;

    protected BravelyPlansPageBase(OfferTheme theme) : base(theme)
    {
        TopBar.MarginStart = 16; TopBar.MarginTop = 12; TopBar.MarginEnd = 16;
        Append(TopBar);
        var column = Column(700, 12);
        column.Append(Heading);
        column.Append(Subtitle);
        CardRow.MarginTop = 12;
        column.Append(CardRow);

        _activatingSpinner.WidthRequest = 32; _activatingSpinner.HeightRequest = 32;
        _activating.Append(_activatingSpinner);
        var activatingTitle = Text("h2");
        activatingTitle.SetText("Activating your purchase…");
        _activating.Append(activatingTitle);
        var activatingBody = Text("muted");
        activatingBody.SetText("This can take a moment after checkout. You can keep going; access turns on as soon as it lands.");
        _activating.Append(activatingBody);
        var background = Cta("Continue in background", "btn-secondary", () => ContinueInBackgroundRequested?.Invoke());
        background.Halign = Gtk.Align.Center;
        _activating.Append(background);
        column.Append(_activating);

        column.Append(_status);
        _footer.Halign = Gtk.Align.Center;
        _footer.Append(Cta("Sync purchases", "btn-secondary", () => SyncPurchasesRequested?.Invoke(this, EventArgs.Empty)));
        _footer.Append(Cta("Sign out", "btn-secondary", () => SignOutRequested?.Invoke(this, EventArgs.Empty)));
        Quit = Cta("Quit", "btn-secondary", () => QuitRequested?.Invoke(this, EventArgs.Empty));
        _footer.Append(Quit);
        column.Append(_footer);
    }

    public string? StatusMessage { get => _statusMessage; set => Set(ref _statusMessage, value); }
    /// <summary>A checkout finished and access is being confirmed; the cards give way to a wait.</summary>
    public bool Activating { get => _activatingNow; set => Set(ref _activatingNow, value); }

    public event EventHandler? SyncPurchasesRequested, SignOutRequested, QuitRequested;
    public event Action? ContinueInBackgroundRequested;

    protected override void Refresh()
    {
        RefreshCards();
        CardRow.Visible = !_activatingNow;
        _activating.Visible = _activatingNow;
        _activatingSpinner.Spinning = _activatingNow;
        Show(_status, _statusMessage);
        _footer.Sensitive = !IsBusy;
    }
}
