using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

/// <summary>
/// The access kinds that count as a landed grant on this app.
/// </summary>
public static class GrantLandingRule
{
    /// <summary>Whether a platform report landed a new grant rather than restating the old one.</summary>
    public static bool IsNewGrant(AccessStateKind mintedFor, AccessStateKind landed) =>
        landed is AccessStateKind.Entitled or AccessStateKind.TrialActive
            && landed != mintedFor;
}
