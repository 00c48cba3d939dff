using Privabex.App.ViewModels;

namespace Privabex.App.Onboarding;

/// <summary>
/// Whether a foreground trial expiry should ask the authority before re-walling: only the
/// bare paywall with a money surface up is checked through a verified read.
/// </summary>
public static class MoneySurfaceResumePolicy
{
    /// <summary>
    /// Whether foreground resume should verify before the expiry walls.
    /// </summary>
    public static bool ShouldConfirm(ShellScreen screen, bool moneySurfaceUp)
        => screen == ShellScreen.Paywall && moneySurfaceUp;
}
