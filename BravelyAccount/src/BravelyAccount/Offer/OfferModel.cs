/*
 * Defines the enums that describe offer cards, layout, pricing, products and claim results, each
 * with no explicit values.
 */
using System.Text.Json;

namespace BravelyAccount.Offer;

public enum OfferCardSection { Tagline, Price, Bullets, Extra }

/// <summary>
/// Members number from zero in order, so default(OfferCtaVariant) is Ghost, not Default.
/// </summary>
public enum OfferCtaVariant { Ghost, Loud, Default }

public enum OfferWindowStep { SignIn, Offer, Welcome, Chooser, Experience }

public enum OfferBonusShow { Always, Wide, Never }

public enum OfferTextEmphasis { Normal, Cyan, Accent }

public enum OfferBonusStyle { Rows, Icons }

public enum AppValueType { Rva, Iva }

public enum OfferPriceEmphasis { Trial, Billed }

public enum OfferIntroKind { Free, Paid }

public enum OfferIntroUnit { Day, Week, Month, Year }

public enum OfferLayoutMode { Auto, Stack }

public enum OfferInkRole { Accent, AccentStrong, Cyan }

public enum OfferPurchaseFailure { StoreError, NotAvailable }

public enum OfferProductKind { Subscription, OneTime }

public enum OfferProductGrant { AppPro, Premium }

public enum OfferProductIntro { Free, Paid, None }

public enum OfferProductPlan { Monthly, Annual, Lifetime, OneTime }

public enum OfferSlot { Hook, Gso, FrontLtv }

/// <summary>
/// An unset OfferClaimOutcome reads as Granted because it comes first; reordering any of these
/// enums changes their stored numbers.
/// </summary>
public enum OfferClaimOutcome { Granted, AlreadyOwned, NotSelfClaimable, InvalidOffer, Unauthenticated, Unavailable }
