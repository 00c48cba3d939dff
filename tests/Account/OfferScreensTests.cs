/*
 * Checks that OfferSetupStore builds offer screens from a server setup merged with the desktop
 * built-in ones, and falls back to the built-in screens when the setup is unreachable or unusable.
 * The fetch delegate returns a fixed FetchResult, so no network is used.
 */
using BravelyAccount.Offer;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class OfferScreensTests
{
    /// <summary>
    /// These are the built-in desktop screens the setup is merged with; the null arguments are left
    /// unset.
    /// </summary>
    private static readonly OfferScreensBuiltin Builtin =
        OfferScreensBuiltin.Desktop("Todoing.ly", "privabex", AppValueType.Rva, true, null, null, null);

    private static async Task<ResolvedOfferScreens> ScreensFrom(OfferSetupStore.FetchResult answer)
    {
        // The store is enabled and told access is not entitled before ScreensAsync is called.
        var store = new OfferSetupStore((_, _, _, _) => Task.FromResult(answer), "privabex", "linux", "1.0") { Enabled = true };
        store.AccessChanged(entitled: false);
        return await store.ScreensAsync(Builtin);
    }

    [TestMethod]
    public async Task ScreensResolveFromTheServersSetup()
    {
        var screens = await ScreensFrom(new OfferSetupStore.FetchResult.Body("""
            {"id":"spring","experiment":"e1","arm":"b",
             "offers":[{"id":"gso-1","slot":"gso","title":"Premium, yearly","product":{"store_id":"premium_year_b","plan":"annual","grant":"premium"}}],
             "nudge":{"after_hours":48,"every_hours":12}}
            """));

        // The source names the setup id with a "setup:" prefix.
        Assert.AreEqual("setup:spring", screens.Source);
        var card = screens.Offers.Single();
        Assert.AreEqual("premium_year_b", card.Product.StoreId);
        Assert.AreEqual("Premium, yearly", card.Copy.Title);
        // The setup gives no descriptor, so the built-in one fills it.
        Assert.AreEqual("Annual", card.Copy.Descriptor, "what the setup leaves out comes from the built-in door");
        // CardFor finds the very same card instance from its copy.
        Assert.AreSame(card, OfferCards.Build(screens).CardFor(card.Copy));
        // after_hours 48 becomes the nudge's AfterTrialAge.
        Assert.AreEqual(TimeSpan.FromHours(48), screens.Nudge.Cadence.AfterTrialAge);
    }

    [TestMethod]
    public async Task ScreensFallBackToTheBuiltInOnes()
    {
        // This setup has four cards and repeats the gso slot.
        var fourCards = """{"id":"x","offers":[{"slot":"hook"},{"slot":"gso"},{"slot":"front_ltv"},{"slot":"gso"}]}""";
        foreach (var answer in new OfferSetupStore.FetchResult[]
                 {
                     new OfferSetupStore.FetchResult.Status(404),
                     new OfferSetupStore.FetchResult.Body("not json"),
                     new OfferSetupStore.FetchResult.Body(fourCards),
                 })
        {
            var screens = await ScreensFrom(answer);
            // A 404, an unparsable body and the four-card setup all give the "builtin" source;
            // answer.ToString() labels the case that failed.
            Assert.AreEqual("builtin", screens.Source, answer.ToString());
            CollectionAssert.AreEqual(new[] { "privabex_monthly", "bravely_premium_annual", "bravely_premium_lifetime" },
                screens.Offers.Select(c => c.Product.StoreId).ToList());
        }
    }

    [TestMethod]
    public void BonusCardsShowTheirOwnAppsIcons()
    {
        // The icon callback is called with each bonus app's slug.
        var apps = BravelyOffer.BonusApps("privabex", slug => "icon:" + slug);
        CollectionAssert.AreEqual(apps.Select(a => "icon:" + a.Slug).ToList(), apps.Select(a => a.IconUri).ToList());
    }
}
