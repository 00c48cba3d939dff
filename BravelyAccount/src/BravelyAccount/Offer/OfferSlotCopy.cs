namespace BravelyAccount.Offer;

/// <summary>
/// The copy of one offer door (card). CardId and OfferProduct name the card and the store
/// product it buys once the copy is resolved into a card.
/// </summary>
public sealed record OfferSlotCopy
{
    public OfferSlot Slot { get; init; }
    public string Title { get; init; } = "";
    public string? Descriptor { get; init; }
    public string? Tagline { get; init; }
    public string PriceBig { get; init; } = "";
    public string? PriceUnit { get; init; }
    public string? PriceSub { get; init; }
    public IReadOnlyList<string>? Bullets { get; init; }
    public string Cta { get; init; } = "";
    public string? Badge { get; init; }
    public OfferBonus? Bonus { get; init; }
    public string? Nudge { get; init; }
    public bool ShowsGuarantee { get; init; }
    public bool Highlighted { get; init; }
    public OfferCtaVariant CtaVariant { get; init; }
    public string? CardId { get; init; }
    public string? OfferProduct { get; init; }
}

/// <summary>The bonus strip on the paid tiers: the other apps the plan also unlocks.</summary>
public sealed record OfferBonus(
    string HeadlineText,
    IReadOnlyList<BonusApp> Apps,
    string? Score,
    string? Savings,
    string? Footer,
    IReadOnlyList<OfferTextSegment> Segments);

public sealed record BonusApp(string Name, string Slug, string Descriptor, string? IconUri);

public sealed record OfferTextSegment(string Text, OfferTextEmphasis Emphasis);

/// <summary>The display prices the built-in doors quote.</summary>
public sealed record OfferPrices(string OneTimeDisplay, string MonthlyDisplay, string AnnualDisplay, string LifetimeDisplay)
{
    public static OfferPrices Default { get; } = new("$29.99", "$4.99", "$39.99", "$99.99");
}

/// <summary>Which doors carry the 7-day free intro offer.</summary>
public sealed record OfferIntroOffers(bool Hook, bool Gso)
{
    public static OfferIntroOffers Both { get; } = new(true, true);
}

public static class OfferSlotExtensions
{
    /// <summary>The slot's name on the wire and in analytics.</summary>
    public static string WireValue(this OfferSlot slot) => slot switch
    {
        OfferSlot.Hook => "hook",
        OfferSlot.Gso => "gso",
        OfferSlot.FrontLtv => "front_ltv",
        _ => throw new ArgumentOutOfRangeException(nameof(slot), slot, "Unknown offer slot."),
    };
}
