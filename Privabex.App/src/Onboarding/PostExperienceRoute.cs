using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

/// <summary>
/// The one-shot route after the expectation step: the access hold first, then the money
/// surfaces, with the fresh sign-in taking its own plan choice.
/// </summary>
public static class PostExperienceRoute
{
    public static PostExperienceStep For(AccessState access, bool freshSignIn)
    {
        ArgumentNullException.ThrowIfNull(access);
        // The hold is checked before the money router, so an unconfirmed access never shows offers
        // or walls.
        if (AccessHoldPolicy.ShouldHold(access)) return PostExperienceStep.Hold;
        return MoneySurfaceRouter.For(access) switch
        {
            MoneySurface.TrialChooser => freshSignIn ? PostExperienceStep.AccountAwareSignIn : PostExperienceStep.Chooser,
            MoneySurface.ExpiryChooser => PostExperienceStep.ExpiryChooser,
            MoneySurface.FinalWall => PostExperienceStep.FinalWall,
            _ => access.IsUsable && access.Kind != AccessStateKind.OnboardingPass
                ? PostExperienceStep.App
                : PostExperienceStep.Hold,
        };
    }
}
