using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace BravelyAccountGtk;

/// <summary>The plans page: one card per offer slot, reached from the chooser, the nudge, the chip or the app.</summary>
public sealed class BravelyOffersPage : BravelyPlansPageBase
{
    private readonly Gtk.Button _back;
    private bool _showQuit;
    private OffersOrigin _origin;

    public BravelyOffersPage(OfferTheme theme) : base(theme)
    {
        _back = Cta("‹ Back", "btn-secondary", () => BackRequested?.Invoke(this, EventArgs.Empty));
        TopBar.Append(_back);
        Refresh();
    }

    public bool ShowQuit { get => _showQuit; set => Set(ref _showQuit, value); }
    /// <summary>Where the page was opened from; only a page opened over another one offers Back.</summary>
    public OffersOrigin Origin { get => _origin; set => Set(ref _origin, value); }

    public event EventHandler? BackRequested;

    protected override void Refresh()
    {
        base.Refresh();
        Heading.SetText("Choose your plan");
        Show(Subtitle, string.IsNullOrEmpty(AppName) ? null : $"Everything in {AppName}, on every device.");
        _back.Visible = _origin is not (OffersOrigin.Direct or OffersOrigin.Final);
        Quit.Visible = _showQuit;
    }
}
