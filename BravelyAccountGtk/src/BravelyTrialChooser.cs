/*
 * Builds the first-launch trial chooser once in the constructor and reruns Refresh from every
 * property setter, so visibility and enabled state follow the latest values. Each button only
 * raises an event; starting the trial, showing plans, restoring purchases, account changes, the
 * legal pages and quitting are all left to the host. The account block appears only for a
 * signed-in email, and the busy flag freezes the main actions while a spinner shows.
 */
using BravelyAccount.Offer;

namespace BravelyAccountGtk;

/// <summary>
/// The first-launch chooser: try the app free now or see the plans. Both doors are created here,
/// in the constructor, so the host can shape them once it is built.
/// </summary>
public sealed class BravelyTrialChooser : BravelyScreenBase
{
    private readonly Gtk.Image _icon = Icon(72);
    private readonly Gtk.Label _title = Text("h1");
    private readonly Gtk.Label _error = Text("error-text");
    private readonly Gtk.Button _tryNow;
    private readonly Gtk.Button _seeOffers;
    private readonly Gtk.Spinner _spinner = Gtk.Spinner.New();
    private readonly Gtk.Box _account = GtkUi.Box(Gtk.Orientation.Vertical, 6);
    private readonly Gtk.Label _signedIn = Text("muted");
    private readonly Gtk.Box _actions = GtkUi.Box(Gtk.Orientation.Vertical, 8);
    private readonly Gtk.Button _quit;
    private Gdk.Texture? _appIcon;
    /// <summary>
    /// All three flags start false, so a new chooser hides Try it free and Quit until the host
    /// turns them on.
    /// </summary>
    private bool _showQuit, _tryNowAvailable, _isBusy;
    private ResolvedOfferScreens? _screens;
    private string? _signedInEmail, _errorMessage;

    public BravelyTrialChooser(OfferTheme theme)
    {
        var column = Column(420, 14);
        column.Append(_icon);
        column.Append(_title);
        var body = Text("muted");
        body.SetText("Start a free trial with no card needed, or pick a plan now.");
        column.Append(body);
        column.Append(_error);

        _tryNow = Cta("Try it free", "cta-loud", () => TryNowRequested?.Invoke(this, EventArgs.Empty));
        _seeOffers = Cta("See plans", "cta-ghost", () => SeeOffersRequested?.Invoke(this, EventArgs.Empty));
        // Both doors take the theme's accent inline: the loud one as fill with contrasting text,
        // the ghost one as outline and ink, outranking the shared sheets.
        GtkUi.TintCta(_tryNow, theme);
        GtkUi.TintCta(_seeOffers, theme);
        _actions.MarginTop = 8;
        _actions.Append(_tryNow);
        _actions.Append(_seeOffers);
        // Restore purchases sits inside _actions, so it is disabled with the two doors while busy;
        // the account row and legal links below stay clickable.
        _actions.Append(Cta("Restore purchases", "btn-secondary", () => RestorePurchasesRequested?.Invoke(this, EventArgs.Empty)));
        column.Append(_actions);
        column.Append(_spinner);

        _account.Append(_signedIn);
        var accountRow = GtkUi.Box();
        accountRow.Halign = Gtk.Align.Center;
        accountRow.Append(Cta("Use a different account", "btn-secondary", () => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty)));
        accountRow.Append(Cta("Sign out", "btn-secondary", () => SignOutRequested?.Invoke(this, EventArgs.Empty)));
        _account.Append(accountRow);
        column.Append(_account);

        var legal = GtkUi.Box(Gtk.Orientation.Horizontal, 12);
        legal.Halign = Gtk.Align.Center;
        // Terms and Privacy are plain buttons raising events rather than link buttons with
        // addresses, so the host decides how to open them.
        legal.Append(Link("Terms of Use", () => TermsRequested?.Invoke(this, EventArgs.Empty)));
        legal.Append(Link("Privacy Policy", () => PrivacyRequested?.Invoke(this, EventArgs.Empty)));
        _quit = Link("Quit", () => QuitRequested?.Invoke(this, EventArgs.Empty));
        legal.Append(_quit);
        column.Append(legal);
        Refresh();
    }

    public Gdk.Texture? AppIcon { get => _appIcon; set => Set(ref _appIcon, value); }
    public bool ShowQuit { get => _showQuit; set => Set(ref _showQuit, value); }
    /// <summary>The offer screens the account library resolved; kept for the host to compare.</summary>
    public ResolvedOfferScreens? Screens { get => _screens; set => Set(ref _screens, value); }
    /// <summary>Whether this account may still start a free trial; otherwise only the plans door shows.</summary>
    public bool TryNowAvailable { get => _tryNowAvailable; set => Set(ref _tryNowAvailable, value); }
    public string? SignedInEmail { get => _signedInEmail; set => Set(ref _signedInEmail, value); }
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
    public string? ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }

    public event EventHandler? SeeOffersRequested, TryNowRequested, RestorePurchasesRequested,
        UseDifferentAccountRequested, SignOutRequested, TermsRequested, PrivacyRequested, QuitRequested;

    /// <summary>
    /// Shared with the trial-ended chooser: a flat, muted call-to-action button that looks like a
    /// link.
    /// </summary>
    internal static Gtk.Button Link(string label, Action onClick)
    {
        var button = Cta(label, "flat", onClick);
        button.AddCssClass("muted");
        return button;
    }

    protected override void Refresh()
    {
        ShowIcon(_icon, _appIcon);
        _title.SetText(string.IsNullOrEmpty(AppName) ? "Try it free" : $"Try {AppName} free");
        Show(_error, _errorMessage);
        _tryNow.Visible = _tryNowAvailable;
        // Sensitive on the container greys out every button inside it at once, leaving each
        // button's visibility untouched.
        _actions.Sensitive = !_isBusy;
        _spinner.Visible = _isBusy;
        _spinner.Spinning = _isBusy;
        _account.Visible = !string.IsNullOrEmpty(_signedInEmail);
        // The text is set even with no email, giving "Signed in as " with nothing after it, but
        // the line above keeps the block hidden then.
        _signedIn.SetText($"Signed in as {_signedInEmail}");
        _quit.Visible = _showQuit;
    }
}
