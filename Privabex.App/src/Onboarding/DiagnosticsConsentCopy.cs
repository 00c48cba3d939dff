/*
 * Holds the text for asking again about sending diagnostic reports when the earlier choice on this
 * computer could not be read.
 */
namespace Privabex.App.Onboarding;

public static class DiagnosticsConsentCopy
{
    public const string AskAgain = "We couldn't read your choice about sending diagnostic reports on this computer. Send them when something goes wrong?";
    public const string Send = "Send reports";
    public const string DontSend = "Don't send";
}
