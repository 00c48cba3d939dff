/*
 * Names where the post-experience flow can go, from Hold at zero to FinalWall at five.
 */
namespace Privabex.App.Onboarding;

public enum PostExperienceStep
{
    Hold = 0,
    App = 1,
    AccountAwareSignIn = 2,
    Chooser = 3,
    ExpiryChooser = 4,
    FinalWall = 5,
}
