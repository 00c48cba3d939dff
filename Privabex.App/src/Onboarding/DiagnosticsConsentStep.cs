/*
 * Names the diagnostics-consent actions: do nothing, record an opt-out, or ask the user again.
 */
namespace Privabex.App.Onboarding;

public enum DiagnosticsConsentStep
{
    Nothing = 0,
    RecordOptOut = 1,
    AskAgain = 2,
}
