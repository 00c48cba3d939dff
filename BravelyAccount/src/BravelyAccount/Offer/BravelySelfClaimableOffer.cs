/*
 * Holds a const offer identifier and the month-or-year billing-period enum.
 */
using System.Text.Json;

namespace BravelyAccount.Offer;

public static class BravelySelfClaimableOffer
{
    public const string DiskarooGift = "gift_diskaroo";
}

public enum OfferBillingPeriod
{
    Month,
    Year,
}
