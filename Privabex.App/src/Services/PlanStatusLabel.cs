using System.Globalization;
using BravelyAccount.Onboarding;

namespace Privabex.App.Services;

/// <summary>
/// The account footer's plan line: an app trial shows its remaining days, a running
/// monthly or yearly store trial shows when it ends, and anything else reads as Active.
/// </summary>
public static class PlanStatusLabel
{
    public const string Owner = "Active";

    public static string For(
        AccessStateKind access, TimeSpan remaining, BravelyAccount.TrialStatus? trial,
        DateTimeOffset now, CultureInfo? culture = null)
    {
        // An app trial takes precedence over any store trial state.
        if (access == AccessStateKind.TrialActive)
            return OnboardingCopy.ChipText(remaining);

        // A store trial shows its end date only while it is an active store trial, still
        // in the future; anything else falls through to Active.
        if (trial is { Active: true, ExpiresAt: { } expires } && trial.KindValue is
            BravelyAccount.BravelyTrialKind.StoreIntro
            && expires > now)
        {
            // The end date is shown in local time with the given culture, falling back to the
            // current culture.
            return "Free trial · ends " + expires.ToLocalTime().ToString("MMM d", culture ?? CultureInfo.CurrentCulture);
        }

        return Owner;
    }
}
