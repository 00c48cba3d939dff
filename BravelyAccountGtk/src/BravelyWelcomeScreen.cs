/*
 * Builds the welcome page once, with a larger icon than the other screens, and lets every property
 * setter rerun Refresh to update the icon, title, promise and legal links; Get started only raises
 * an event for the host.
 */
using BravelyAccount.Offer;

namespace BravelyAccountGtk;

/// <summary>The first-run welcome: the app's promise and a Get started call to action in the theme's accent.</summary>
public sealed class BravelyWelcomeScreen : BravelyScreenBase
{
    private readonly Gtk.Image _icon = Icon(96);
    private readonly Gtk.Label _title = Text("h1");
    private readonly Gtk.Label _promise = Text("muted");
    private readonly Gtk.LinkButton _privacy;
    private readonly Gtk.LinkButton _terms;

    private string? _promiseText, _privacyUri, _termsUri;
    private Gdk.Texture? _appIcon;

    public BravelyWelcomeScreen(OfferTheme theme)
    {
        var column = Column(420, 16);
        column.Append(_icon);
        column.Append(_title);
        column.Append(_promise);
        var getStarted = Cta("Get started", "cta-loud", () => GetStartedRequested?.Invoke(this, EventArgs.Empty));
        getStarted.MarginTop = 12;
        // Tinted inline with the theme's accent, so the button keeps that colour even where the
        // host's sheets style cta-loud.
        GtkUi.TintCta(getStarted, theme);
        column.Append(getStarted);
        (var legal, _privacy, _terms) = LegalLinks();
        column.Append(legal);
        Refresh();
    }

    public string? Promise { get => _promiseText; set => Set(ref _promiseText, value); }
    public Gdk.Texture? AppIcon { get => _appIcon; set => Set(ref _appIcon, value); }
    public string? PrivacyUri { get => _privacyUri; set => Set(ref _privacyUri, value); }
    public string? TermsUri { get => _termsUri; set => Set(ref _termsUri, value); }

    public event EventHandler? GetStartedRequested;

    protected override void Refresh()
    {
        ShowIcon(_icon, _appIcon);
        _title.SetText(string.IsNullOrEmpty(AppName) ? "Welcome" : $"Welcome to {AppName}");
        Show(_promise, _promiseText);
        // A null or whitespace address hides its link; both links are reset on each Refresh, so
        // clearing PrivacyUri later hides the link again.
        ShowLink(_privacy, _privacyUri);
        ShowLink(_terms, _termsUri);
    }
}
