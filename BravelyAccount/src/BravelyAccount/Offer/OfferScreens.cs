/*
 * Builds the offer screens an app draws: the built-in cards come from BravelyOffer.Slots, each
 * paired with a store product chosen by its slot, and an optional server setup JSON is laid over
 * them card by card. Resolve with a setup always builds the built-in screens first and returns
 * them unchanged when the setup is blank or any read throws one of the caught exception types, so
 * a single bad card discards the whole setup. Each setup card takes its base from the built-in
 * Offers by slot. OfferCardSet and OfferCards regroup resolved screens per surface and map a copy
 * back to its card.
 */
using System.Text.Json;

namespace BravelyAccount.Offer;

/// <summary>The app's own offer screens, shown while the server sends no usable offer setup.</summary>
public sealed record OfferScreensBuiltin(
    string ProductName,
    string ProductKey,
    AppValueType ValueType,
    bool IncludeGuarantee,
    OfferPrices Prices,
    OfferIntroOffers IntroOffers,
    string? RefundPolicy)
{
    /// <summary>
    /// A null prices argument becomes OfferPrices.Default, and a null intro-offer argument becomes
    /// Both, so both doors carry the intro offer.
    /// </summary>
    public static OfferScreensBuiltin Desktop(string productName, string productKey, AppValueType valueType,
        bool includeGuarantee, OfferPrices? prices, OfferIntroOffers? introOffers, string? refundPolicy) =>
        new(productName, productKey, valueType, includeGuarantee, prices ?? OfferPrices.Default,
            introOffers ?? OfferIntroOffers.Both, refundPolicy);
}

/// <summary>
/// What a card buys: StoreId is the checkout plan; the grant names the entitlement that shows
/// the purchase landed.
/// </summary>
public sealed record ResolvedOfferProduct(string StoreId, OfferProductPlan Plan, OfferProductGrant Grant);

public sealed record ResolvedOfferCard(string Id, OfferSlot Slot, ResolvedOfferProduct Product, OfferSlotCopy Copy);

/// <summary>
/// The offer screens to draw: the plans page, the mid-trial nudge and the final wall. Source is
/// "builtin" or "setup:" and the server setup's id, so a newer resolve can tell it changed.
/// </summary>
public sealed class ResolvedOfferScreens
{
    public required string Source { get; init; }
    public required IReadOnlyList<ResolvedOfferCard> Offers { get; init; }
    public required NudgeScreen Nudge { get; init; }
    public required IReadOnlyList<ResolvedOfferCard> Final { get; init; }

    /// <summary>The choosers step aside and the plans open at once.</summary>
    public bool OpensOffersDirectly { get; init; }

    public sealed record NudgeScreen(IReadOnlyList<ResolvedOfferCard> Cards, NudgeCadence Cadence);

    /// <summary>The nudge shows once the trial has run AfterTrialAge, then at most once per Every.</summary>
    public sealed record NudgeCadence(TimeSpan AfterTrialAge, TimeSpan Every)
    {
        public static NudgeCadence Daily { get; } = new(TimeSpan.FromDays(1), TimeSpan.FromDays(1));
    }
}

public static class OfferScreens
{
    private const string BuiltinSource = "builtin";

    /// <summary>
    /// Offers and Final share one built-in list, and the nudge holds only its Gso cards.
    /// </summary>
    public static ResolvedOfferScreens Resolve(OfferScreensBuiltin builtin)
    {
        ArgumentNullException.ThrowIfNull(builtin);
        var cards = BuiltinCards(builtin);
        return new ResolvedOfferScreens
        {
            Source = BuiltinSource,
            Offers = cards,
            Nudge = new ResolvedOfferScreens.NudgeScreen(cards.Where(c => c.Slot == OfferSlot.Gso).ToList(),
                ResolvedOfferScreens.NudgeCadence.Daily),
            Final = cards,
        };
    }

    /// <summary>
    /// The server's offer setup laid over the built-in screens: each card names its slot and may
    /// replace the slot's copy (cut to OfferLimits) and its product. A setup that cannot be read,
    /// or that lists no card or more than three, leaves the built-in screens.
    /// </summary>
    internal static ResolvedOfferScreens Resolve(OfferScreensBuiltin builtin, string? setupJson)
    {
        var fallback = Resolve(builtin);
        // A null, empty or whitespace setup yields the built-in screens, with Source "builtin".
        if (string.IsNullOrWhiteSpace(setupJson)) return fallback;
        try
        {
            using var doc = JsonDocument.Parse(setupJson);
            var root = doc.RootElement;
            // A missing or non-array "offers" keeps the built-in offers, but an empty array throws
            // and drops the whole setup.
            var offers = Cards(root, "offers", fallback.Offers);
            // A default JsonElement has ValueKind Undefined, so a missing or non-object nudge
            // fails every Object check below.
            var nudge = root.TryGetProperty("nudge", out var n) && n.ValueKind == JsonValueKind.Object ? n : default;
            // Each missing hour field defaults to 24; for example, {"after_hours": 48} gives a
            // 2-day wait, then one showing per day at most.
            var cadence = nudge.ValueKind == JsonValueKind.Object
                ? new ResolvedOfferScreens.NudgeCadence(
                    TimeSpan.FromHours(Number(nudge, "after_hours") ?? 24), TimeSpan.FromHours(Number(nudge, "every_hours") ?? 24))
                : fallback.Nudge.Cadence;
            // Source becomes "setup:unnamed" when id is missing or not a string. Final defaults to
            // the resolved offers, not the built-in ones.
            return new ResolvedOfferScreens
            {
                Source = "setup:" + (Text(root, "id") ?? "unnamed"),
                Offers = offers,
                Nudge = new ResolvedOfferScreens.NudgeScreen(
                    nudge.ValueKind == JsonValueKind.Object ? Cards(nudge, "cards", fallback.Nudge.Cards) : fallback.Nudge.Cards, cadence),
                Final = Cards(root, "final", offers),
                OpensOffersDirectly = root.TryGetProperty("opens_offers_directly", out var direct) && direct.ValueKind == JsonValueKind.True,
            };
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            // Any caught failure returns the built-in screens whole, never a partly applied setup.
            return fallback;
        }

        // A missing or non-array list keeps the otherwise list. The cards keep their order in the
        // setup, and all their copies go to EnsureRenderable together.
        IReadOnlyList<ResolvedOfferCard> Cards(JsonElement parent, string name, IReadOnlyList<ResolvedOfferCard> otherwise)
        {
            if (!parent.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array) return otherwise;
            var cards = list.EnumerateArray().Select(Card).ToList();
            if (cards.Count == 0) throw new ArgumentException("An offer setup list holds no card.");
            BravelyOffer.EnsureRenderable(cards.Select(c => c.Copy).ToList());
            return cards;
        }

        ResolvedOfferCard Card(JsonElement card)
        {
            var slot = Slot(Text(card, "slot"));
            // First throws InvalidOperationException when the built-in offers hold no card for the
            // slot, which Resolve catches.
            var baseCard = fallback.Offers.First(c => c.Slot == slot);
            var product = baseCard.Product;
            // A product object needs a string store_id. The plan is matched by enum name, ignoring
            // case, and an unknown name throws ArgumentException. A grant other than "premium" or
            // "app_pro" keeps the base grant.
            if (card.TryGetProperty("product", out var p) && p.ValueKind == JsonValueKind.Object)
                product = new ResolvedOfferProduct(
                    Text(p, "store_id") ?? throw new ArgumentException("An offer product has no store id."),
                    Text(p, "plan") is { } plan ? Enum.Parse<OfferProductPlan>(plan, ignoreCase: true) : product.Plan,
                    Text(p, "grant") switch { "premium" => OfferProductGrant.Premium, "app_pro" => OfferProductGrant.AppPro, _ => product.Grant });
            // An omitted id keeps the base id, for example "builtin_gso".
            var id = Text(card, "id") ?? baseCard.Id;
            // A missing or non-string field keeps the base copy. Every text except PriceBig is cut
            // to its OfferLimits length. A bullets array replaces all bullets, keeping at most
            // OfferLimits.Bullets of them. An item that is neither a string nor null makes
            // GetString throw, and Resolve falls back. CardId and OfferProduct are rewritten so
            // the copy agrees with the card.
            var copy = baseCard.Copy with
            {
                Title = Cut(Text(card, "title"), OfferLimits.Title) ?? baseCard.Copy.Title,
                Tagline = Cut(Text(card, "tagline"), OfferLimits.Tagline) ?? baseCard.Copy.Tagline,
                PriceBig = Text(card, "price_big") ?? baseCard.Copy.PriceBig,
                PriceUnit = Cut(Text(card, "price_unit"), OfferLimits.PriceUnit) ?? baseCard.Copy.PriceUnit,
                PriceSub = Cut(Text(card, "price_sub"), OfferLimits.PriceSub) ?? baseCard.Copy.PriceSub,
                Bullets = card.TryGetProperty("bullets", out var b) && b.ValueKind == JsonValueKind.Array
                    ? b.EnumerateArray().Select(x => Cut(x.GetString(), OfferLimits.Bullet)!).Take(OfferLimits.Bullets).ToList()
                    : baseCard.Copy.Bullets,
                Cta = Cut(Text(card, "cta"), OfferLimits.Cta) ?? baseCard.Copy.Cta,
                Badge = Cut(Text(card, "badge"), OfferLimits.Badge) ?? baseCard.Copy.Badge,
                CardId = id,
                OfferProduct = product.StoreId,
            };
            return new ResolvedOfferCard(id, slot, product, copy);
        }
    }

    private static IReadOnlyList<ResolvedOfferCard> BuiltinCards(OfferScreensBuiltin builtin) =>
        BravelyOffer.Slots(builtin.ProductName, builtin.ProductKey, builtin.ValueType, builtin.IncludeGuarantee,
                prices: builtin.Prices, introOffers: builtin.IntroOffers)
            .Select(copy =>
            {
                // A Hook door buys ProductKey + "_monthly" when ValueType is Rva, otherwise
                // ProductKey + "_onetime"; both grant AppPro. Gso buys the premium annual plan,
                // and any other slot buys the premium lifetime plan. For example, key "x" with a
                // non-Rva app gives "x_onetime".
                var product = copy.Slot switch
                {
                    OfferSlot.Hook when builtin.ValueType == AppValueType.Rva =>
                        new ResolvedOfferProduct(builtin.ProductKey + "_monthly", OfferProductPlan.Monthly, OfferProductGrant.AppPro),
                    OfferSlot.Hook => new ResolvedOfferProduct(builtin.ProductKey + "_onetime", OfferProductPlan.OneTime, OfferProductGrant.AppPro),
                    OfferSlot.Gso => new ResolvedOfferProduct("bravely_premium_annual", OfferProductPlan.Annual, OfferProductGrant.Premium),
                    _ => new ResolvedOfferProduct("bravely_premium_lifetime", OfferProductPlan.Lifetime, OfferProductGrant.Premium),
                };
                // Ids follow the wire name, so FrontLtv becomes "builtin_front_ltv".
                var id = "builtin_" + copy.Slot.WireValue();
                return new ResolvedOfferCard(id, copy.Slot, product, copy with { CardId = id, OfferProduct = product.StoreId });
            })
            .ToList();

    /// <summary>
    /// An unknown slot name, or a missing one (null), throws ArgumentException, which Resolve
    /// catches.
    /// </summary>
    private static OfferSlot Slot(string? wire) => wire switch
    {
        "hook" => OfferSlot.Hook,
        "gso" => OfferSlot.Gso,
        "front_ltv" => OfferSlot.FrontLtv,
        _ => throw new ArgumentException($"Unknown offer slot '{wire}'."),
    };

    /// <summary>
    /// A number, null or other non-string value reads as absent, so the caller keeps its default.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A non-number value reads as absent, so the 24-hour default applies.
    /// </summary>
    private static double? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// Null passes through, so the ?? fallbacks still apply. For example, "Premium plan" with a
    /// limit of 5 becomes "Premi".
    /// </summary>
    private static string? Cut(string? text, int limit) => text is null || text.Length <= limit ? text : text[..limit];
}

/// <summary>The cards each money surface shows.</summary>
public sealed record OfferCardSet(
    IReadOnlyList<ResolvedOfferCard> Offers,
    IReadOnlyList<ResolvedOfferCard> Nudge,
    IReadOnlyList<ResolvedOfferCard> Final)
{
    /// <summary>The card a copy was resolved into, among all three surfaces.</summary>
    public ResolvedOfferCard? CardFor(OfferSlotCopy copy) =>
        Offers.Concat(Final).Concat(Nudge).FirstOrDefault(card => card.Copy == copy);

    /// <summary>
    /// Maps cards to their copies, keeping their order.
    /// </summary>
    public static IReadOnlyList<OfferSlotCopy> Copies(IReadOnlyList<ResolvedOfferCard> cards) =>
        cards.Select(card => card.Copy).ToList();
}

public static class OfferCards
{
    /// <summary>
    /// Copies the three lists across and drops the nudge cadence.
    /// </summary>
    public static OfferCardSet Build(ResolvedOfferScreens screens) =>
        new(screens.Offers, screens.Nudge.Cards, screens.Final);
}
