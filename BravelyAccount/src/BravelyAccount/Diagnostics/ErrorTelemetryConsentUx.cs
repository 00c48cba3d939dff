/*
 * Supplies the fixed wording for the error-report consent notes: constant titles and button
 * labels, plus methods that splice a caller-supplied app name into title and body text by plain
 * string concatenation.
 */
namespace BravelyAccount.Diagnostics;

/// <summary>Canonical error-report consent presentation text shared by each direct host.</summary>
public static class ErrorTelemetryConsentUx
{
    public const string NoteTitle = "Before you turn this off";
    public const string KeepLabel = "Keep sending reports";
    public const string EuOptInEnableLabel = "Enable";
    public const string EuOptInNotNowLabel = "Not now";
    public const string TurnOffLabel = "Turn off anyway";

    /// <summary>
    /// A null appName concatenates as empty text, so the sentence comes out with a gap instead of
    /// throwing.
    /// </summary>
    public static string NoteBody(string appName) =>
        "These reports are fully anonymous and help us make " + appName + " better for everyone, at no cost to you.";

    public static string EuOptInTitle(string appName) =>
        "Help improve " + appName + " with anonymous error reports?";

    public static string EuOptInBody(string appName) =>
        "We never collect personal information, " + appName + " contents, or your identity. We send only error types, app version, and OS version. You can turn this off at any time in Settings.";
}
