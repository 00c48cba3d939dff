namespace Privabex.App.Onboarding;

/// <summary>A shell screen's surface.</summary>
public enum StepSurface
{
    None,
    Welcome,
    /// <summary>The sign-in screen without account data.</summary>
    SignIn,
    /// <summary>The sign-in screen with account data.</summary>
    SignInWithAccounts,
    Chooser,
    Offers,
    ExpiryChooser,
    FinalWall,
    Nudge,
}
