/*
 * Checks which money surface MoneySurfaceRouter.For picks, and when
 * TrialChooserPolicy.TryNowAvailable is true, over states derived with Resolved set and a fixed
 * Now. Access turns each given key into an active entitlement.
 */
using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class MoneySurfaceRouterTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    private static AccessState Access(TrialStatus? trial, params string[] paid) => AccessState.Derive(new AccessStateInputs
    {
        Now = Now,
        AppSlug = "privabex",
        Resolved = true,
        Trial = trial,
        Entitlements = paid.Select(key => new Entitlement { LookupKey = key, Active = true }).ToList(),
    });

    [TestMethod]
    public void EachAccessMeetsItsMoneySurface()
    {
        // This trial started two days before Now and ended one day before it.
        var ended = new TrialStatus { StartedAt = Now.AddDays(-2), ExpiresAt = Now.AddDays(-1) };

        // With no trial and nothing paid, the trial chooser shows and try-now is offered.
        Assert.AreEqual(MoneySurface.TrialChooser, MoneySurfaceRouter.For(Access(null)));
        Assert.IsTrue(TrialChooserPolicy.TryNowAvailable(Access(null)));
        // An ended trial with an extension available leads to ExpiryChooser; without one it leads
        // to FinalWall.
        Assert.AreEqual(MoneySurface.ExpiryChooser, MoneySurfaceRouter.For(Access(ended with { ExtensionAvailable = true })));
        Assert.AreEqual(MoneySurface.FinalWall, MoneySurfaceRouter.For(Access(ended)));
        Assert.IsFalse(TrialChooserPolicy.TryNowAvailable(Access(ended)));
        // A paid key overrides the ended trial, and Unknown access gets no surface.
        Assert.AreEqual(MoneySurface.None, MoneySurfaceRouter.For(Access(ended, "privabex_pro")));
        Assert.AreEqual(MoneySurface.None, MoneySurfaceRouter.For(AccessState.Unknown));
    }
}
