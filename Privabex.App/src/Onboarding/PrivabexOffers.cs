using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

// Privabex's offer-screen configuration: the builtin desktop baseline, its
// resolved screens, and the facts the UI binds against.
public static class PrivabexOffers
{
    // ---------------------------------------------------------------- setup

    // Offer setups are shown on the desktop build.
    public const bool OfferSetupsOnDesktop = true;

    // Show the money-back guarantee on the offer screens.
    public const bool ShowGuarantee = true;

    // ------------------------------------------------------------- builtin

    /// <summary>
    /// Privabex's builtin desktop baseline for the offer screens.
    /// </summary>
    public static OfferScreensBuiltin Builtin { get; } = OfferScreensBuiltin.Desktop(
        productName: "Todoing.ly",
        productKey: "privabex",
        valueType: AppValueType.Rva,
        includeGuarantee: ShowGuarantee,
        prices: null,
        introOffers: null,
        refundPolicy: null);

    /// <summary>
    /// Whether the consumer app opens the offers directly for the given
    /// resolved screens.
    /// </summary>
    public static bool OpensOffersDirectly(ResolvedOfferScreens screens) =>
        MoneySurfaceRouter.OpensOffersDirectly(MoneySurface.TrialChooser, screens);

    // ---------------------------------------------------------- bind facts

    /// <summary>
    /// The nudge cadence of the resolved screens.
    /// </summary>
    public static ResolvedOfferScreens.NudgeCadence NudgeCadence(ResolvedOfferScreens screens) =>
        screens.Nudge.Cadence;

    /// <summary>
    /// Resolves the builtin baseline into offer screens; nothing is memoized here.
    /// </summary>
    public static ResolvedOfferScreens BuiltinScreens() =>
        OfferScreens.Resolve(Builtin);
}
