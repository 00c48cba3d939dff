using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

/// <summary>
/// The launch's single decision of which screen comes up. The account stack is checked
/// first, then the storage holds, and then the shared launch router picks the route.
/// </summary>
public static class LaunchRouteRule
{
    public static LaunchDecision For(
        bool accountStackBuilt,
        RestoreOutcome? restoreOutcome,
        bool restoreStorageUnreadable,
        StorageReadStatus sessionStorageStatus,
        bool sessionStorageHolding,
        OnboardingState state,
        bool isSignedIn,
        AccessState access)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(access);

        // Checked before anything else, so a launch whose account stack failed to build never
        // reaches the storage holds or the router.
        if (!accountStackBuilt)
            return new LaunchDecision(LaunchStep.Hold, LaunchHold.AccountUnavailable);

        // Storage holds win over routing: a launch still reading or unable to read its sign-in
        // never shows Welcome or sign-in.
        var hold = LaunchHoldRule.For(
            restoreOutcome, restoreStorageUnreadable, sessionStorageStatus, sessionStorageHolding);
        if (hold != LaunchHold.None)
            return new LaunchDecision(LaunchStep.Hold, hold);

        var paidAccess = access.Kind is AccessStateKind.Entitled or AccessStateKind.TrialActive;

        // Access counts as resolved for every kind except Unknown, so a trial or paid launch
        // still being fetched is not treated as settled.
        var pwDecision = new LaunchInputs(
            FirstRunCompleted: state.FirstRunCompleted,
            IsSignedIn: isSignedIn,
            IsEntitled: paidAccess,
            OnboardingCompleted: state.OnboardingCompleted)
        {
            SessionStorageUnavailable = sessionStorageHolding,
            AccessResolved = access.Kind is not AccessStateKind.Unknown,
        };
        var route = BravelyLaunchRouter.Route(in pwDecision);

        // A router hold while signed out becomes the storage hold's spinner; while signed in, the
        // account goes to the post-auth step.
        if (route == LaunchRoute.Hold)
        {
            if (!isSignedIn) return new LaunchDecision(LaunchStep.Hold, LaunchHold.Storage);
            return new LaunchDecision(LaunchStep.PostAuth);
        }

        if (route == LaunchRoute.Welcome)
            return new LaunchDecision(LaunchStep.Welcome);

        // A signed-out launch always lands on sign-in.
        if (route == LaunchRoute.SignIn || !isSignedIn)
            return new LaunchDecision(LaunchStep.SignIn);

        return new LaunchDecision(LaunchStep.PostAuth);
    }
}
