/*
 * Lists access states; an unassigned value defaults to Unknown.
 */
using System.Net.Http;

namespace BravelyAccount.Onboarding;

public enum AccessStateKind
{
    Unknown,
    Entitled,
    TrialActive,
    TrialExpired,
    OnboardingPass,
    Unentitled,
    ReconnectRequired,
}
