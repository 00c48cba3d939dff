/*
 * Gathers integer limits for offer content into one static class of constants, with Min/Max pairs
 * for bonus app counts and value amounts.
 */
using System.Net.Http.Json;

namespace BravelyAccount.Offer;

/// <summary>
/// Because these are const, their values are compiled into every assembly that reads them, so
/// changing one takes effect only after those assemblies are rebuilt.
/// </summary>
public static class OfferLimits
{
    public const int Tagline = 60;
    public const int Bullet = 120;
    public const int Bullets = 6;
    public const int Cta = 40;
    public const int Badge = 24;
    public const int BonusHeadline = 120;
    public const int CardNudge = 120;
    public const int Headline = 80;
    public const int Body = 240;
    public const int Label = 40;
    public const int Tag = 24;
    public const int Back = 24;
    public const int Close = 24;
    public const int SignedInAs = 48;
    public const int UseAnotherAccount = 40;
    public const int SyncPurchases = 24;
    public const int Terms = 16;
    public const int Privacy = 16;
    public const int SignOut = 16;
    public const int Quit = 16;
    public const int Diagnostic = 40;
    public const int Footnote = 240;
    public const int Title = 28;
    public const int Descriptor = 20;
    public const int BonusTag = 16;
    public const int BonusEmphasis = 120;
    public const int BonusDetail = 40;
    public const int BonusMore = 24;
    public const int BonusValue = 24;
    public const int BonusFooter = 80;
    public const int PriceUnit = 40;
    public const int PriceSub = 120;
    /// <summary>
    /// Bonus apps run from 1 to 3 and value amounts from 1 to 9999 as declared; the class itself
    /// enforces nothing.
    /// </summary>
    public const int BonusAppsMin = 1;
    public const int BonusAppsMax = 3;
    public const int ValueAmountMin = 1;
    public const int ValueAmountMax = 9999;
}
