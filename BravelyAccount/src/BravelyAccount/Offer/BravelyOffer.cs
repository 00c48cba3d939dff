using System;
using System.Collections.Generic;
using System.Linq;
using BravelyAccount.Onboarding;

namespace BravelyAccount.Offer;

/// <summary>
/// Copy and slot assembly for the onboarding offer grid. The free premium utility bonus rides
/// both paid tiers (annual GSO and lifetime).
/// </summary>
public static class BravelyOffer
{
    /// <summary>
    /// The offer is a GRID OF DOORS: HOOK -> GSO -> LTV SLOTS — NEVER more than three. A fourth
    /// card does not belong on this surface: the renderer enforces the cap LOUDLY, and a further
    /// door is its own sibling component (trial chooser, expiry chooser, nudge sheet), never a
    /// fourth card.
    /// </summary>
    public const int MaxSlots = 3;

    /// <summary>The trust signal promised in the nudge, rendered under the CTAs that show it.</summary>
    public const string GuaranteeLabel = "30-Day Money-Back Guarantee";

    /// <summary>The guarantee's tooltip line.</summary>
    public const string GuaranteeTooltip = "I-Hate-Your-Apps-Give-Me-My-Money-Back: 30 days, no questions.";

    /// <summary>The single honest footer: one product, not N separate shops.</summary>
    public const string FooterNote = "Lumenfold Labs · one account, every device.";

    /// <summary>The bonus footer wording.</summary>
    public const string BonusFooter = "One sign-in · instant unlock · sync everywhere";

    /// <summary>CTA disable-with-reason while a purchase is in flight (family parity).</summary>
    public const string CtaLoading = "One sec…";

    /// <summary>Placeholder doors (the checkout not-yet-configured kind).</summary>
    public const string PendingMessage =
        "Coming right up. We're putting the finishing touches on this option. Check back shortly.";

    /// <summary>The family's one annoyed toast line (cross-platform-exact).</summary>
    public const string ErrorMessage = "Something hiccupped. Try again.";

    private const string BonusOthersSpan = "the 8 other premium utilities";

    /// <summary>Up to three bonus apps, never the app the offer is shown in.</summary>
    public static System.Collections.Generic.IReadOnlyList<BonusApp> BonusApps(string appSlug,
        System.Func<string, string>? iconUriForSlug = null)
    {
        var apps = new[]
        {
            new BonusApp("Scry", "scry", "Remote desktop", iconUriForSlug?.Invoke("scry")),
            new BonusApp("PrintScreen.ly", "printscreenly", "Screenshots & recording", iconUriForSlug?.Invoke("printscreenly")),
            new BonusApp("ASAPDF", "asapdf", "PDF edit, sign, share", iconUriForSlug?.Invoke("asapdf")),
        };
        var normalized = (appSlug ?? string.Empty).ToLowerInvariant();
        var result = apps.Where(a => !string.Equals(a.Slug, normalized, System.StringComparison.Ordinal))
            .ToList();
        if (result.Count < 3)
        {
            result.Add(new BonusApp("Diskaroo", "diskaroo", "Disk-space visualizer", iconUriForSlug?.Invoke("diskaroo")));
        }
        return result.Take(3).ToList();
    }

    // ─── RICH GSO/LTV BONUS HEADLINE (fixed sentence + accent emphasis) ──────
    /// <summary>
    /// The bonus headline on the ANNUAL (GSO) tier.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<OfferTextSegment> GsoBonusHeadlineSegments()
        => new[]
        {
            new OfferTextSegment("FREE full access to ", OfferTextEmphasis.Normal),
            new OfferTextSegment(BonusOthersSpan, OfferTextEmphasis.Cyan),
        };

    /// <summary>
    /// "lifetime" renders in accent (used on the LTV door only).
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<OfferTextSegment> LtvBonusHeadlineSegments()
        => new[]
        {
            new OfferTextSegment("FREE ", OfferTextEmphasis.Normal),
            new OfferTextSegment("lifetime", OfferTextEmphasis.Accent),
            new OfferTextSegment(" access to ", OfferTextEmphasis.Normal),
            new OfferTextSegment(BonusOthersSpan, OfferTextEmphasis.Cyan),
        };

    private static string JoinSegments(System.Collections.Generic.IReadOnlyList<OfferTextSegment> segments)
        => string.Concat(segments.Select(s => s.Text));

    /// <summary>
    /// The grid: HOOK, then the HIGHLIGHTED annual GSO door (the default), then the lifetime
    /// door. The HOOK is one-time outside RVA and monthly for RVA; with the intro offer active
    /// the hook and/or GSO headline reads "$0.00 FOR 7 DAYS" + "then {price} · cancel anytime".
    /// The bonus strip rides both paid tiers. The surface never enumerates store products.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<OfferSlotCopy> Slots(string appName,
        string appSlug,
        AppValueType type,
        bool showGuarantee,
        System.Func<string, string>? iconUriForSlug = null,
        OfferPrices? prices = null,
        OfferIntroOffers? introOffers = null)   // optional -> PURE default arg, bind unchanged
    {
        var macPrices = prices ?? OfferPrices.Default;
        var intro = introOffers ?? OfferIntroOffers.Both;
        var bonus = BonusApps(appSlug, iconUriForSlug);
        var label = string.IsNullOrWhiteSpace(appName) ? "this app" : appName;
        var hook = type != AppValueType.Rva
            ? new OfferSlotCopy
            {
                Slot = OfferSlot.Hook,
                Title = OnboardingCopy.HookTitle(label),
                Descriptor = "One-time",
                PriceBig = macPrices.OneTimeDisplay,
                PriceUnit = "once",
                PriceSub = "yours forever, every platform",
                Bullets = HookBullets(label, appSlug, type),
                Cta = "Get " + label,
                Badge = null,
                Bonus = null,
                Nudge = null,   // NO annual-savings line on the one-time HOOK door
                ShowsGuarantee = showGuarantee,
                Highlighted = false,
                CtaVariant = OfferCtaVariant.Ghost,
            }
            : (intro.Hook
                // Monthly HOOK with the 7-day free intro offer.
                ? new OfferSlotCopy
                {
                    Slot = OfferSlot.Hook,
                    Title = OnboardingCopy.HookTitle(label),
                    Descriptor = "Monthly",
                    PriceBig = "$0.00",
                    PriceUnit = "for 7 days",
                    PriceSub = "then " + macPrices.MonthlyDisplay + "/mo · cancel anytime",
                    Bullets = HookBullets(label, appSlug, type),
                    Cta = "Start free",
                    Badge = null,
                    Bonus = null,
                    // monthly-SKU hero: the annual-savings nudge
                    Nudge = OnboardingCopy.AnnualNudge(macPrices),
                    ShowsGuarantee = false,
                    Highlighted = false,
                    CtaVariant = OfferCtaVariant.Ghost,
                }
                : new OfferSlotCopy
                {
                    Slot = OfferSlot.Hook,
                    Title = OnboardingCopy.HookTitle(label),
                    Descriptor = "Monthly",
                    PriceBig = macPrices.MonthlyDisplay,
                    PriceUnit = "per month",
                    PriceSub = "cancel anytime",
                    Bullets = HookBullets(label, appSlug, type),
                    Cta = "Get " + label,
                    Badge = null,
                    Bonus = null,
                    // Monthly-SKU hero: the wedge (annual-savings line) rides the active SKU
                    Nudge = OnboardingCopy.AnnualNudge(macPrices),
                    ShowsGuarantee = false,
                    Highlighted = false,
                    CtaVariant = OfferCtaVariant.Ghost,
                });
        var annual = new OfferSlotCopy
        {
            Slot = OfferSlot.Gso,
            Title = "Bravely Premium",
            Descriptor = "Annual",
            Tagline = OnboardingCopy.AnnualPitch(label),
            // The DEFAULT AND HIGHLIGHTED door (annual GSO).
            // The active intro (7 days free) rides the headline:
            // "$0.00 FOR 7 DAYS" + "then {price}/yr · cancel anytime".
            PriceBig = intro.Gso ? "$0.00" : macPrices.AnnualDisplay,
            PriceUnit = intro.Gso ? "for 7 days" : "per year",
            PriceSub = intro.Gso ? "then " + macPrices.AnnualDisplay + "/yr · cancel anytime" : "cancel anytime",
            Bullets = new[] { "Get " + label + " on all platforms", "Best per-month price" },
            Cta = intro.Gso ? "Start free" : "Go annual",
            // The RVA discount badge; otherwise the literal "BEST VALUE" so the badge never
            // renders empty.
            Badge = type == AppValueType.Rva
                ? OnboardingCopy.AnnualBadgeRva(macPrices)
                : "BEST VALUE",
            // The RICH headline: "FREE full access to the 8 other premium utilities". (Both tiers.)
            Bonus = new OfferBonus(
                HeadlineText: JoinSegments(GsoBonusHeadlineSegments()),
                Apps: bonus,
                Score: "+ 5 more",
                Savings: "$500 value",
                Footer: BonusFooter,
                Segments: GsoBonusHeadlineSegments()),
            Nudge = null,
            ShowsGuarantee = showGuarantee,
            Highlighted = true,
            CtaVariant = OfferCtaVariant.Loud,
        };
        var lifetime = new OfferSlotCopy
        {
            Slot = OfferSlot.FrontLtv,
            Title = "Bravely Premium",
            Descriptor = "Lifetime",
            Tagline = OnboardingCopy.LifetimePitch(label),
            // The lifetime price from the price table: one payment, every platform.
            PriceBig = macPrices.LifetimeDisplay,
            PriceUnit = "once",
            PriceSub = "all future updates",
            Bullets = new[] { "Get " + label + " on all platforms", "Pay once, yours forever" },
            Cta = "Buy lifetime",
            Badge = null,
            Bonus = new OfferBonus(
                HeadlineText: JoinSegments(LtvBonusHeadlineSegments()),
                Apps: bonus,
                Score: "+ 5 more",
                Savings: "$1,200 value",
                Footer: BonusFooter,
                Segments: LtvBonusHeadlineSegments()),
            Nudge = null,
            ShowsGuarantee = showGuarantee,
            Highlighted = false,
            CtaVariant = OfferCtaVariant.Default,
        };
        return EnsureRenderable(new[] { hook, annual, lifetime });
    }

    /// <summary>
    /// Single-app annual offer door. With <c>freeTrial</c> it reads
    /// "$0.00 FOR 7 DAYS" + "then {price}/yr · cancel anytime".
    /// </summary>
    public static OfferSlotCopy AppAnnualSlot(
        string appName,
        string appSlug,
        string annualPrice,
        bool freeTrial,
        bool showGuarantee)
    {
        var label = string.IsNullOrWhiteSpace(appName) ? "this app" : appName;
        return new OfferSlotCopy
        {
            Slot = OfferSlot.Hook,
            Title = OnboardingCopy.HookTitle(label),
            Descriptor = "Annual",
            PriceBig = freeTrial ? "$0.00" : annualPrice,
            PriceUnit = freeTrial ? "for 7 days" : "per year",
            PriceSub = freeTrial ? "then " + annualPrice + "/yr · cancel anytime" : "cancel anytime",
            Bullets = HookBullets(label, appSlug, AppValueType.Rva),
            Cta = freeTrial ? "Start free" : "Subscribe yearly",
            Badge = null,
            Bonus = null,
            Nudge = null,
            ShowsGuarantee = showGuarantee,
            Highlighted = false,
            CtaVariant = OfferCtaVariant.Default,
        };
    }

    /// <summary>
    /// Single-app lifetime offer door. Pay once, yours forever.
    /// </summary>
    public static OfferSlotCopy AppLifetimeSlot(
        string appName,
        string lifetimePrice,
        bool showGuarantee)
    {
        var label = string.IsNullOrWhiteSpace(appName) ? "this app" : appName;
        return new OfferSlotCopy
        {
            Slot = OfferSlot.Hook,
            Title = OnboardingCopy.HookTitle(label),
            Descriptor = "Lifetime",
            PriceBig = lifetimePrice,
            PriceUnit = "once",
            PriceSub = "yours forever, every platform",
            Bullets = new[] { "Get " + label + " on all platforms", "Pay once, yours forever" },
            Cta = "Buy lifetime",
            Badge = null,
            Bonus = null,
            Nudge = null,
            ShowsGuarantee = showGuarantee,
            Highlighted = false,
            CtaVariant = OfferCtaVariant.Default,
        };
    }

    private static System.Collections.Generic.IReadOnlyList<string> HookBullets(
        string appName,
        string appSlug,
        AppValueType type)
    {
        if (type == AppValueType.Rva)
        {
            var pitchcard = new System.Collections.Generic.List<string>
            {
                "Get " + appName + " on all platforms",
                "Full Pro access",
            };
            // End-to-end encryption bullet on the Scry HOOK door only.
            if (string.Equals(appSlug, "scry", System.StringComparison.OrdinalIgnoreCase))
            {
                pitchcard.Add("End-to-end encrypted, peer-to-peer");
            }
            pitchcard.Add("Cancel anytime");
            return pitchcard;
        }
        var bullets = new System.Collections.Generic.List<string>
        {
            "Get " + appName + " on all platforms",
            "Pay once, no subscription",
        };
        return bullets;
    }

    /// <summary>
    /// Guards the grid: nothing to render for null or empty input; more than
    /// <see cref="MaxSlots"/> slots throws.
    /// </summary>
    public static IReadOnlyList<OfferSlotCopy> EnsureRenderable(IReadOnlyList<OfferSlotCopy> slots)
    {
        if (slots is null || slots.Count == 0)
        {
            return Array.Empty<OfferSlotCopy>();
        }
        if (slots.Count > MaxSlots)
        {
            throw new ArgumentOutOfRangeException(
                nameof(slots),
                slots.Count,
                "The Bravely offer grid renders at most " + MaxSlots + " slots (HOOK -> GSO -> LTV). "
                + "A further door belongs in a sibling component (the trial chooser, the expiry "
                + "chooser or the nudge), never as a fourth card.");
        }
        return slots;
    }
}
