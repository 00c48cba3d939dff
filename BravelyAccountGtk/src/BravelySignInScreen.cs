/*
 * Builds a sign-in page whose widgets are all created once in the constructor and stacked in one
 * column, then shown or hidden by Refresh as properties change. Each property setter goes through
 * the base Set, which stores the value and reruns Refresh, so setting several properties in a row
 * repaints each time and the last state wins. The page never acts on a click itself: provider
 * buttons raise ProviderTapped with their hint, and every other button raises a parameterless
 * event for the host to handle. Four panels share the column, and Refresh makes exactly one of
 * them visible.
 */
using BravelyAccount;

namespace BravelyAccountGtk;

/// <summary>
/// The branded sign-in page: the provider buttons, the busy state with cancel, the offline
/// notice and the error with retry, and, once an account is known, "signed in as" with continue
/// and use-a-different-account. One state shows at a time: busy, then offline, then signed in,
/// else the providers.
/// </summary>
public sealed class BravelySignInScreen : BravelyScreenBase
{
    private readonly Gtk.Image _icon = Icon(72);
    private readonly Gtk.Label _title = Text("h1");
    private readonly Gtk.Label _valueLine = Text("muted");
    private readonly Gtk.Box _providers = GtkUi.Box(Gtk.Orientation.Vertical, 10);
    private readonly Gtk.Box _error = GtkUi.Box(Gtk.Orientation.Vertical, 8);
    private readonly Gtk.Label _errorText = Text("error-text");
    private readonly Gtk.Box _busy = GtkUi.Box(Gtk.Orientation.Vertical, 12);
    private readonly Gtk.Spinner _spinner = Gtk.Spinner.New();
    private readonly Gtk.Label _busyText = Text("muted");
    private readonly Gtk.Box _offline = GtkUi.Box(Gtk.Orientation.Vertical, 10);
    private readonly Gtk.Box _signedIn = GtkUi.Box(Gtk.Orientation.Vertical, 10);
    private readonly Gtk.Label _signedInText = Text("value");
    private readonly Gtk.LinkButton _privacy;
    private readonly Gtk.LinkButton _terms;

    /// <summary>
    /// Backing fields for the public properties; all start null or false, which shows the provider
    /// panel with no error, no value line and the default busy message ready.
    /// </summary>
    private string? _valueLineText, _privacyUri, _termsUri, _busyMessage, _errorMessage, _signedInEmail;
    private Gdk.Texture? _appIcon;
    private bool _isBusy, _isOffline;

    public BravelySignInScreen(BravelyProviderButtonStyle style)
    {
        var column = Column(380);
        column.Append(_icon);
        column.Append(_title);
        column.Append(_valueLine);

        _providers.MarginTop = 12;
        _providers.Append(Provider("Continue with Apple", style.AppleCss, OAuthClient.ProviderHint.Apple));
        _providers.Append(Provider("Continue with Google", style.GoogleCss, OAuthClient.ProviderHint.Google));
        _providers.Append(Provider("Continue with email", style.EmailCss, OAuthClient.ProviderHint.Email));
        _error.Append(_errorText);
        _error.Append(Cta("Try again", "btn-secondary", () => RetryRequested?.Invoke(this, EventArgs.Empty)));
        // The error and its Try again button sit inside the provider panel, so an error shows only
        // while the providers do; a busy, offline or signed-in page hides it even when
        // ErrorMessage is set.
        _providers.Append(_error);
        column.Append(_providers);

        _spinner.WidthRequest = 32; _spinner.HeightRequest = 32;
        _spinner.Halign = Gtk.Align.Center;
        _busy.MarginTop = 12;
        _busy.Append(_spinner);
        _busy.Append(_busyText);
        _busy.Append(Cta("Cancel", "btn-secondary", () => CancelRequested?.Invoke(this, EventArgs.Empty)));
        column.Append(_busy);

        var offlineTitle = Text("h2");
        offlineTitle.SetText("You're offline");
        var offlineBody = Text("muted");
        offlineBody.SetText("Signing in needs an internet connection. Check yours and try again.");
        _offline.MarginTop = 12;
        _offline.Append(offlineTitle);
        _offline.Append(offlineBody);
        // Raises the same RetryRequested event as the error's Try again button, so the host cannot
        // tell which panel the retry came from.
        _offline.Append(Cta("Retry", "cta-default", () => RetryRequested?.Invoke(this, EventArgs.Empty)));
        column.Append(_offline);

        var card = GtkUi.Box(Gtk.Orientation.Vertical, 6);
        card.AddCssClass("card");
        card.MarginTop = 12;
        var signedInAs = Text("muted");
        signedInAs.SetText("Signed in as");
        signedInAs.MarginTop = 14;
        _signedInText.MarginBottom = 14;
        card.Append(signedInAs);
        card.Append(_signedInText);
        _signedIn.Append(card);
        _signedIn.Append(Cta("Continue", "cta-loud", () => ContinueToPlansRequested?.Invoke(this, EventArgs.Empty)));
        _signedIn.Append(Cta("Use a different account", "btn-secondary",
            () => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty)));
        column.Append(_signedIn);

        var agree = Text("muted");
        agree.SetText("By continuing you agree to the Terms of Use and acknowledge the Privacy Policy.");
        agree.MarginTop = 16;
        column.Append(agree);
        (var legal, _privacy, _terms) = LegalLinks();
        column.Append(legal);

        // Refresh must run last here: it reads _privacy and _terms, which are only assigned by the
        // LegalLinks call just above.
        Refresh();
    }

    public string? ValueLine { get => _valueLineText; set => Set(ref _valueLineText, value); }
    public Gdk.Texture? AppIcon { get => _appIcon; set => Set(ref _appIcon, value); }
    public string? PrivacyUri { get => _privacyUri; set => Set(ref _privacyUri, value); }
    public string? TermsUri { get => _termsUri; set => Set(ref _termsUri, value); }
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
    public string? BusyText { get => _busyMessage; set => Set(ref _busyMessage, value); }
    public string? ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }
    public bool IsOffline { get => _isOffline; set => Set(ref _isOffline, value); }
    /// <summary>The account already signed in; null shows the provider buttons.</summary>
    public string? SignedInEmail { get => _signedInEmail; set => Set(ref _signedInEmail, value); }

    public event EventHandler<OAuthClient.ProviderHint>? ProviderTapped;
    public event EventHandler? RetryRequested, CancelRequested, ContinueToPlansRequested, UseDifferentAccountRequested;

    /// <summary>
    /// Every provider button gets the shared bravely-provider class plus the style's CSS as an
    /// inline provider on that button alone, which outranks the display-wide sheets; the tap
    /// carries the button's hint so one event serves all three.
    /// </summary>
    private Gtk.Button Provider(string label, string css, OAuthClient.ProviderHint hint)
    {
        var button = Cta(label, "bravely-provider", () => ProviderTapped?.Invoke(this, hint));
        GtkUi.AddInlineCss(button, css);
        return button;
    }

    protected override void Refresh()
    {
        ShowIcon(_icon, _appIcon);
        _title.SetText(string.IsNullOrEmpty(AppName) ? "Sign in" : $"Sign in to {AppName}");
        Show(_valueLine, _valueLineText);

        bool signedIn = !string.IsNullOrEmpty(_signedInEmail);
        // Precedence, as a worked case: IsBusy false, IsOffline true and SignedInEmail set shows
        // only the offline panel; clearing IsOffline then shows the signed-in panel; clearing
        // SignedInEmail too shows the providers.
        _busy.Visible = _isBusy;
        _offline.Visible = !_isBusy && _isOffline;
        _signedIn.Visible = !_isBusy && !_isOffline && signedIn;
        _providers.Visible = !_isBusy && !_isOffline && !signedIn;
        _spinner.Spinning = _isBusy;
        // A null BusyText falls back to the browser-waiting message, but an empty string reaches
        // Show as empty and hides the label.
        Show(_busyText, _busyMessage ?? "Waiting for your browser…");
        _errorText.SetText(_errorMessage ?? "");
        _error.Visible = !string.IsNullOrEmpty(_errorMessage);
        _signedInText.SetText(_signedInEmail ?? "");

        ShowLink(_privacy, _privacyUri);
        ShowLink(_terms, _termsUri);
    }
}
