/*
 * Names the surfaces an onboarding step can show, with None as the zero value.
 */
namespace Privabex.App.Onboarding;

public enum StepSurface
{
    None = 0,
    Welcome = 1,
    SignIn = 2,
    AccountAwareSignIn = 3,
    Chooser = 4,
    Offers = 5,
    Nudge = 6,
    ExpiryChooser = 7,
    FinalWall = 8,
}
