using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

/// <summary>
/// The one access kind the re-wall acts on: only the trial's own end walls, and every other
/// kind of access of an already-open app lets the person work.
/// </summary>
public static class ReWallRule
{
    /// <summary>
    /// Any kind except TrialExpired, including Unresolved, keeps an open app working.
    /// </summary>
    public static bool ShouldReWall(AccessState access) => access.Kind == AccessStateKind.TrialExpired;
}
