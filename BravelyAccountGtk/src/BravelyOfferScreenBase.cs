using BravelyAccount.Offer;

namespace BravelyAccountGtk;

/// <summary>The slot a plan card's button asks to buy.</summary>
public sealed class SlotPurchaseEventArgs : EventArgs
{
    public SlotPurchaseEventArgs(OfferSlotCopy copy) => Copy = copy;
    public OfferSlotCopy Copy { get; }
}

/// <summary>
/// A money page that shows plan cards: one card per slot of the resolved offer screens, each
/// with its own buy button, and a spinner on the card whose slot is being bought.
/// </summary>
public abstract class BravelyOfferScreenBase : BravelyScreenBase
{
    protected readonly OfferTheme Theme;
    /// <summary>The row the cards are laid into; a page places it in its own layout.</summary>
    protected readonly Gtk.Box CardRow = GtkUi.Box(Gtk.Orientation.Horizontal, 16);
    private readonly List<(OfferSlotCopy Copy, Gtk.Button Buy, Gtk.Spinner Spinner)> _cards = new();
    private bool _isBusy;
    private OfferSlot? _busySlot;

    protected BravelyOfferScreenBase(OfferTheme theme)
    {
        Theme = theme;
        CardRow.Halign = Gtk.Align.Center;
        CardRow.Homogeneous = true;
    }

    public ResolvedOfferScreens? Screens { get; private set; }
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
    /// <summary>The slot whose purchase is running; its card shows a spinner.</summary>
    public OfferSlot? BusySlot { get => _busySlot; set => Set(ref _busySlot, value); }

    public event EventHandler<SlotPurchaseEventArgs>? SlotPurchaseRequested;

    /// <summary>Rebuilds the cards from the screens and the card set the page shows.</summary>
    public void ApplyOfferScreens(ResolvedOfferScreens? screens, IReadOnlyList<ResolvedOfferCard> cards)
    {
        Screens = screens;
        for (var child = CardRow.GetFirstChild(); child is not null; child = CardRow.GetFirstChild())
            CardRow.Remove(child);
        _cards.Clear();
        foreach (var copy in OfferCardSet.Copies(cards))
            CardRow.Append(Card(copy));
        Refresh();
    }

    /// <summary>Brings the cards' buttons in line with IsBusy and BusySlot; pages call it from Refresh.</summary>
    protected void RefreshCards()
    {
        foreach (var (copy, buy, spinner) in _cards)
        {
            bool buying = _isBusy && _busySlot == copy.Slot;
            buy.Sensitive = !_isBusy;
            spinner.Visible = buying;
            spinner.Spinning = buying;
        }
    }

    private Gtk.Widget Card(OfferSlotCopy copy)
    {
        var card = GtkUi.Box(Gtk.Orientation.Vertical, 6);
        card.AddCssClass("card");
        card.AddCssClass("bravely-offer-card");
        if (copy.Highlighted) card.AddCssClass("highlighted");
        card.WidthRequest = 220;

        if (!string.IsNullOrEmpty(copy.Badge))
        {
            var badge = Text("pill");
            badge.AddCssClass("bravely-badge");
            badge.SetText(copy.Badge);
            badge.Halign = Gtk.Align.Start;
            card.Append(badge);
        }
        card.Append(Line("h2", copy.Title));
        card.Append(Line("section-title", copy.Descriptor?.ToUpperInvariant()));
        card.Append(Line("muted", copy.Tagline));

        var price = GtkUi.Box(Gtk.Orientation.Horizontal, 6);
        var big = Text("bravely-price", center: false);
        big.SetText(copy.PriceBig);
        price.Append(big);
        var unit = Line("muted", copy.PriceUnit);
        unit.Valign = Gtk.Align.End;
        price.Append(unit);
        card.Append(price);
        card.Append(Line("muted", copy.PriceSub));

        foreach (var bullet in copy.Bullets ?? Array.Empty<string>())
            card.Append(Line("value", "✓  " + bullet));
        card.Append(Line("accent", copy.Nudge));
        card.Append(Line("accent", copy.Bonus?.HeadlineText));
        if (copy.ShowsGuarantee) card.Append(Line("muted", "Money-back guarantee"));

        var spacer = GtkUi.Box();
        spacer.Vexpand = true;
        card.Append(spacer);
        var buy = Cta(copy.Cta, copy.CtaVariant switch
        {
            OfferCtaVariant.Loud => "cta-loud",
            OfferCtaVariant.Ghost => "cta-ghost",
            _ => "cta-default",
        }, () => SlotPurchaseRequested?.Invoke(this, new SlotPurchaseEventArgs(copy)));
        GtkUi.TintCta(buy, Theme);
        var spinner = Gtk.Spinner.New();
        spinner.Visible = false;
        card.Append(spinner);
        card.Append(buy);
        _cards.Add((copy, buy, spinner));
        return card;
    }

    /// <summary>A left-aligned wrapped line; empty text leaves it hidden.</summary>
    private static Gtk.Label Line(string cssClass, string? text)
    {
        var label = Text(cssClass, center: false);
        Show(label, text);
        return label;
    }
}
