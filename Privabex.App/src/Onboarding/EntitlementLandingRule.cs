using BravelyAccount;
using BravelyAccount.Onboarding;
using Privabex.App.ViewModels;

namespace Privabex.App.Onboarding;

/// <summary>
/// The money surface's answer to a confirmed access read.
/// </summary>
public static class EntitlementLandingRule
{
    /// <summary>
    /// Whether the confirmation dismisses the surface it landed on. The main screen never
    /// leaves; a paywall with a money surface asks the paywall; every other screen leaves.
    /// </summary>
    public static bool LeavesTheScreen(
        ShellScreen screen, MoneySurfaceKind? surface, OffersOrigin origin, AccessStateKind kind)
        => screen != ShellScreen.Main
            && (screen != ShellScreen.Paywall
                || surface is not { } s
                || PaywallViewModel.ConfirmationDismisses(s, origin, kind));
}
