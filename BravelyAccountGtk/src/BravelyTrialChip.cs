using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace BravelyAccountGtk;

/// <summary>
/// The pill in the main window that shows the trial's remaining time in its own accent ink and
/// opens the plans. The ink follows the host: the theme's accent on a dark host, its strong
/// accent on a light one.
/// </summary>
public sealed class BravelyTrialChip : Gtk.Box
{
    private readonly OfferTheme _theme;
    private readonly Gtk.Button _button;
    private readonly Gtk.Label _label = Gtk.Label.New(null);
    private bool _hostIsLight;

    public BravelyTrialChip(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        _theme = theme;
        _button = Gtk.Button.New();
        _button.AddCssClass("pill");
        _button.AddCssClass("bravely-chip");
        var content = GtkUi.Box(Gtk.Orientation.Horizontal, 6);
        content.Append(_label);
        var seeOffers = Gtk.Label.New("See plans ›");
        seeOffers.AddCssClass("value");
        content.Append(seeOffers);
        _button.SetChild(content);
        _button.OnClicked += (_, _) => SeeOffersRequested?.Invoke(this, EventArgs.Empty);
        Append(_button);
        ApplyInk();
    }

    public bool HostIsLight
    {
        get => _hostIsLight;
        set { _hostIsLight = value; ApplyInk(); }
    }

    /// <summary>The offer screens the chip opens; the host compares their source before replacing them.</summary>
    public ResolvedOfferScreens? Screens { get; set; }

    public event EventHandler? SeeOffersRequested;

    public void UpdateRemaining(TimeSpan remaining) => _label.SetText(OnboardingCopy.ChipText(remaining));

    private void ApplyInk()
    {
        string ink = GtkUi.Css(_hostIsLight ? _theme.AccentStrong : _theme.Accent);
        GtkUi.AddInlineCss(_button, $"* {{ color: {ink}; border: 1px solid alpha({ink}, 0.45); " +
            $"background-color: alpha({ink}, 0.10); background-image: none; }}");
    }
}
