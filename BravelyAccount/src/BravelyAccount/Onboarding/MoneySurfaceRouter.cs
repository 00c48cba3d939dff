using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding;

/// <summary>Which money surface an access state meets.</summary>
public static class MoneySurfaceRouter
{
    /// <summary>
    /// Never trialed (or on an onboarding pass): the trial chooser. A trial that ended: the expiry
    /// chooser while the server offers an extension, else the final wall. Any other state: none.
    /// </summary>
    public static MoneySurface For(AccessState access)
    {
        ArgumentNullException.ThrowIfNull(access);
        return access.Kind switch
        {
            AccessStateKind.Unentitled or AccessStateKind.OnboardingPass => MoneySurface.TrialChooser,
            AccessStateKind.TrialExpired => access.ExtensionAvailable ? MoneySurface.ExpiryChooser : MoneySurface.FinalWall,
            _ => MoneySurface.None,
        };
    }

    /// <summary>Whether a chooser surface gives way to the plans at once, as the resolved screens say.</summary>
    public static bool OpensOffersDirectly(MoneySurface surface, ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        return surface is MoneySurface.TrialChooser or MoneySurface.ExpiryChooser && screens.OpensOffersDirectly;
    }
}

public static class TrialChooserPolicy
{
    /// <summary>The "try it free" door shows only to an account that never had a trial.</summary>
    public static bool TryNowAvailable(AccessState access)
    {
        ArgumentNullException.ThrowIfNull(access);
        return access.Kind is AccessStateKind.Unentitled or AccessStateKind.OnboardingPass;
    }
}
