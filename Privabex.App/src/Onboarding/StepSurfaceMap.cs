using Privabex.App.ViewModels;

namespace Privabex.App.Onboarding;

/// <summary>
/// The one reading of the onboarding screens: which surface the shell's screen shows, and
/// whether it is ready to show.
/// </summary>
public static class StepSurfaceMap
{
    /// <summary>
    /// Whether the screen is ready: the sign-in screen waits on sign-in data, and the
    /// paywall waits on money data.
    /// </summary>
    public static bool IsReady(ShellScreen screen, bool hasSignIn, bool hasMoney)
        => screen switch
        {
            ShellScreen.SignIn => hasSignIn,
            ShellScreen.Paywall => hasMoney,
            _ => true,
        };

    /// <summary>The surface a shell screen shows.</summary>
    public static StepSurface For(ShellScreen screen, bool accountAware, MoneySurfaceKind? money)
        => screen switch
        {
            ShellScreen.Welcome => StepSurface.Welcome,
            ShellScreen.SignIn => accountAware ? StepSurface.AccountAwareSignIn : StepSurface.SignIn,
            ShellScreen.Paywall => money switch
            {
                MoneySurfaceKind.Offers => StepSurface.Offers,
                MoneySurfaceKind.Nudge => StepSurface.Nudge,
                MoneySurfaceKind.ExpiryChooser => StepSurface.ExpiryChooser,
                MoneySurfaceKind.FinalWall => StepSurface.FinalWall,
                _ => StepSurface.Chooser,
            },
            _ => StepSurface.None,
        };
}
