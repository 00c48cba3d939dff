namespace Privabex.App.Onboarding;

/// <summary>
/// When the crash-reports question is asked at launch, and how the settings box reads
/// whether sending is on.
/// </summary>
public static class DiagnosticsConsentRule
{
    /// <summary>
    /// What to do about the recorded consent at launch: an app setting that is off records
    /// an opt-out, a preference the library could not read asks again, and otherwise
    /// nothing happens.
    /// </summary>
    public static DiagnosticsConsentStep AtLaunch(bool preferenceUnreadable, bool appSettingSaysOn)
    {
        // An app setting that is off wins over everything, so an unreadable preference is never
        // asked about when the user turned sending off.
        if (!appSettingSaysOn) return DiagnosticsConsentStep.RecordOptOut;
        return preferenceUnreadable ? DiagnosticsConsentStep.AskAgain : DiagnosticsConsentStep.Nothing;
    }

    /// <summary>
    /// The box's reading of whether sending is on: both the app setting and the library must
    /// say on. A library that has not reported reads as off.
    /// </summary>
    public static bool ShowsOn(bool appSettingSaysOn, bool? libraryEnabled) =>
        appSettingSaysOn && libraryEnabled == true;
}
