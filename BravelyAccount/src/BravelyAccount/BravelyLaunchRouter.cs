using BravelyAccount.Onboarding;

namespace BravelyAccount;

/// <summary>
/// Pure resolver for the app launch decision. Holds over a stale cached session until the state
/// query resolves; never auth-gates pre-auth first-run onboarding.
/// </summary>
public static class BravelyLaunchRouter
{
    /// <summary>Resolves the launch route from a read-only session snapshot, without side effects.</summary>
    public static LaunchRoute Route(in LaunchInputs inputs)
    {
        // Session storage that cannot be used safely holds the launch screen instead of silently
        // signing the user out.
        if (inputs.SessionStorageUnavailable)
        {
            // Unusable session storage is checked before everything else, so even a first-run
            // welcome waits behind Hold.
            return LaunchRoute.Hold;
        }

        // A cached session is optimistic only. Until the silent restore resolves to
        // entitled, holding the launch screen is the safe default — never flash the signed-out
        // entry UI (or the offer) at a user who is likely signed in on another device.
        if (inputs.IsSignedIn && !inputs.AccessResolved)
        {
            // This must stay ahead of the welcome check. Otherwise a signed-in user with
            // unresolved access would be sent to Welcome before the state query answers.
            return LaunchRoute.Hold;
        }

        // First-run onboarding completes BEFORE auth: the welcome gate and any
        // pre-auth experience run ahead of sign-in / account-aware gating. A signed-in user whose
        // welcome was never stamped (e.g. a store-reinstalled app that kept its session) still
        // sees it exactly once — completion is stamped at the welcome dismissal, not at sign-in.
        if (!inputs.FirstRunCompleted)
        {
            // Applies whether or not the user is signed in, and ahead of the consent and
            // entitlement checks.
            return LaunchRoute.Welcome;
        }

        // A signed-in user whose last seed-consent capture must be confirmed against
        // server truth routes to the consent-confirm step before any post-sign-in route.
        if (inputs.IsSignedIn && inputs.ConsentConfirmationRequired)
        {
            // Only a signed-in user is sent here, and it wins over an entitled user's App or
            // Experience route.
            return LaunchRoute.ConsentConfirm;
        }

        // A signed-in, entitled user may still need to finish the post-sign-in
        // experience. Those steps are NOT pre-auth, so they only run once the session resolves
        // entitled; once there are none left (or onboarding is stamped complete) the app opens.
        if (inputs.IsSignedIn && inputs.IsEntitled)
        {
            // Either condition opens the app: no configured steps, or onboarding already stamped
            // complete.
            if (!inputs.HasExperienceSteps || inputs.OnboardingCompleted)
            {
                return LaunchRoute.App;
            }

            return LaunchRoute.Experience;
        }

        // Reached only by users who are not signed in, or signed in without entitlement.
        if (!inputs.IsSignedIn)
        {
            return LaunchRoute.SignIn;
        }

        // Signed in with resolved access but not entitled.
        return LaunchRoute.SignInAccountAware;
    }

    /// <summary>
    /// Resolves the route from raw session/entitlement booleans, without onboarding awareness
    /// (the signed-in → App branch ignores the completion stamp). Evaluates
    /// <c>Route(new LaunchInputs(FirstRunCompleted: true, isSignedIn, isEntitled))</c> and reports
    /// the account-aware sign-in as plain <see cref="LaunchRoute.SignIn"/>.
    /// </summary>
    public static LaunchRoute Route(bool isSignedIn, bool isEntitled)
    {
        // First-run is passed as completed, so this overload never returns Welcome. Inputs not
        // passed take their declared defaults.
        var inputs = new LaunchInputs(true, isSignedIn, isEntitled);
        // After collapsing, a signed-in user without entitlement is reported as SignIn, the same
        // as a signed-out user.
        return Collapse(Route(in inputs));
    }

    /// <summary>
    /// Resolves the route from a typed restore outcome and the entitlement gate. Transport
    /// failures (network/server) HOLD — never sign-in or offer; the caller
    /// surfaces a retryable error instead.
    /// </summary>
    public static LaunchRoute Route(RestoreResult restore, bool isEntitled)
    {
        ArgumentNullException.ThrowIfNull(restore);
        // Transport failures hold even when no usable session was restored. A usable session with
        // unresolved access also holds.
        if (restore.Outcome is RestoreOutcome.Network or RestoreOutcome.ServerError
            || (restore.IsUsableSession && !restore.AccessResolved))
        {
            return LaunchRoute.Hold;
        }

        // Reached only when access is resolved or there is no usable session.
        return Route(restore.IsUsableSession, isEntitled);
    }

    /// <summary>
    /// Resolves the route from a typed restore outcome with onboarding awareness.
    /// Onboarding must complete BEFORE signup/sign-in and entitlement gates: a
    /// pending welcome routes to <see cref="LaunchRoute.Welcome"/> regardless of session or
    /// entitlement state. Completion is stamped at welcome dismissal — never at sign-in.
    /// </summary>
    public static LaunchRoute Route(
        RestoreResult restore,
        bool isEntitled,
        Onboarding.OnboardingState state,
        bool consentConfirmationRequired = false,
        bool hasExperienceSteps = false)
    {
        ArgumentNullException.ThrowIfNull(restore);
        ArgumentNullException.ThrowIfNull(state);

        // A cached session is optimistic only, and a transport failure HOLDS — checked
        // first so the welcome gate cannot flash a first-run welcome at a signed-in user while the
        // state query is unresolved or unavailable.
        if (restore.Outcome is RestoreOutcome.Network or RestoreOutcome.ServerError
            || (restore.IsUsableSession && !restore.AccessResolved))
        {
            // Returning here before LaunchInputs is built keeps the welcome check from running at
            // all while the hold applies.
            return LaunchRoute.Hold;
        }

        // Positional order must match the LaunchInputs declaration: first-run, signed-in,
        // entitled, consent, onboarding-completed, steps.
        var inputs = new LaunchInputs(
            state.FirstRunCompleted,
            restore.IsUsableSession,
            isEntitled,
            consentConfirmationRequired,
            state.OnboardingCompleted,
            hasExperienceSteps);
        return Route(in inputs);
    }

    /// <summary>
    /// Resolves the route from a single resolved <see cref="AccessState"/> (the state-first
    /// launch path). An Unknown or ReconnectRequired state holds the restored session (so a
    /// signed-in user is not flashed at the sign-in UI) exactly like an unresolved access query;
    /// only Entitled and OnboardingPass count as entitled.
    /// </summary>
    public static LaunchRoute Route(
        RestoreResult restore,
        AccessState access,
        Onboarding.OnboardingState state,
        bool consentConfirmationRequired = false,
        bool hasExperienceSteps = false)
    {
        // The resolved access state is authoritative for a cached session:
        // Unknown must hold even when the restore itself succeeded offline.
        var resolvedRestore = restore with
        {
            AccessResolved = access.Kind is not (AccessStateKind.Unknown or AccessStateKind.ReconnectRequired),
        };
        // The restore's own AccessResolved is replaced, not combined, and the `with` copy leaves
        // the caller's record unchanged. Any kind other than Unknown or ReconnectRequired counts
        // as resolved, including Unentitled.
        var isEntitled = access.Kind is AccessStateKind.Entitled or AccessStateKind.OnboardingPass;
        return Route(resolvedRestore, isEntitled, state, consentConfirmationRequired, hasExperienceSteps);
    }

    /// <summary>
    /// Post-auth route, applied to a signup/sign-in/verify completion where there was no cached
    /// session to restore.
    /// </summary>
    /// <param name="access">Server-resolved access for the just-authenticated session.</param>
    /// <param name="state">Device-local onboarding / first-run state.</param>
    /// <param name="hasSteps">
    /// Whether the configured post-sign-in experience audience yields any steps. When it does and
    /// onboarding is not yet completed, the route is <see cref="LaunchRoute.Experience"/>.
    /// Onboarding still happens BEFORE the terminal entitlement / trial / offer routes. Defaults
    /// to true.
    /// </param>
    public static LaunchRoute RouteAfterAuth(
        AccessState access,
        Onboarding.OnboardingState state,
        bool hasSteps = true)
    {
        // Computing this first means every branch below sees steps as absent once onboarding is
        // complete.
        ArgumentNullException.ThrowIfNull(state);

        // Experience steps only count while onboarding has not been stamped complete.
        var hasExperienceSteps = hasSteps && !state.OnboardingCompleted;

        // A server-granted share (Entitled) is full access: route to the app unless unfinished
        // experience steps remain, which are shown first.
        if (access.Kind == AccessStateKind.Entitled)
        {
            // With no pending steps an entitled user goes straight to App.
            if (!hasExperienceSteps)
            {
                return LaunchRoute.App;
            }

            // Reached only with pending steps, and pending steps imply onboarding is not yet
            // completed.
            return state.OnboardingCompleted
                ? LaunchRoute.App
                : LaunchRoute.Experience;
        }

        // OnboardingPass (anonymous activation): allowed to run the experience while the
        // offer for full entitlement is still outstanding; with no steps left it goes to the offer.
        if (access.Kind == AccessStateKind.OnboardingPass)
        {
            // OnboardingPass never reaches App from here: it goes to Experience or Offer.
            return hasExperienceSteps ? LaunchRoute.Experience : LaunchRoute.Offer;
        }

        // For every other kind, including Unknown and ReconnectRequired, pending steps win over
        // Hold and Offer.
        return hasExperienceSteps
            ? LaunchRoute.Experience
            : RouteAfterExperience(access);
    }

    /// <summary>
    /// True when the resolved access state is Entitled or OnboardingPass, the states for which
    /// the post-sign-in experience steps are optional.
    /// </summary>
    public static bool ExperienceStepsAreOptional(AccessState access)
        => access.Kind is AccessStateKind.Entitled or AccessStateKind.OnboardingPass;

    /// <summary>Where the terminal experience continue should go, by resolved access state.</summary>
    public static LaunchRoute RouteAfterExperience(AccessState access) => access.Kind switch
    {
        AccessStateKind.Entitled => LaunchRoute.App,
        // A live activation trial IS app access: falling through to the offer here
        // would re-show the paywall to the very user the server just granted access to.
        AccessStateKind.TrialActive => LaunchRoute.App,
        // OnboardingPass is activation-onboarding-only: once its steps are done, continue to the
        // offer — not the app.
        AccessStateKind.OnboardingPass => LaunchRoute.Offer,
        // State query transport failure / unknown: hold rather than flash the offer at an
        // entitled user, matching the pre-auth Hold rule.
        AccessStateKind.Unknown => LaunchRoute.Hold,
        // An access-query failure over a still-valid session is transient,
        // never the offer — hold and retry rather than showing paywall copy to an entitled user.
        AccessStateKind.ReconnectRequired => LaunchRoute.Hold,
        AccessStateKind.TrialExpired or AccessStateKind.Unentitled => LaunchRoute.Offer,
        _ => LaunchRoute.Offer,
    };

    /// <summary>Whether a launch route is a visible sign-in entry (<see cref="LaunchRoute.SignIn"/> or <see cref="LaunchRoute.SignInAccountAware"/>).</summary>
    public static bool IsSignIn(this LaunchRoute route)
        => route is LaunchRoute.SignIn or LaunchRoute.SignInAccountAware;

    /// <summary>Whether a launch route is a hold (e.g. a restore transport failure).</summary>
    public static bool IsHold(this LaunchRoute route)
        => route is LaunchRoute.Hold;

    /// <summary>
    /// Only the account-aware sign-in is merged; every other route passes through unchanged.
    /// </summary>
    private static LaunchRoute Collapse(LaunchRoute route) => route is LaunchRoute.SignInAccountAware
        ? LaunchRoute.SignIn
        : route;
}
