namespace BravelyAccount.Onboarding;

/// <summary>Names a spot in the host's UI that a guided step points at.</summary>
public readonly record struct AnchorRef(string Id)
{
    public bool HasValue => !string.IsNullOrEmpty(Id);
}

/// <summary>Where an anchor sits in the host window, in its coordinates.</summary>
public readonly record struct AnchorRect(double X, double Y, double Width, double Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

/// <summary>
/// What a host is handed to present one experience step. The onboarding flow that builds it
/// fills it in.
/// </summary>
public sealed partial class ExperienceStepContext
{
}

public static class DesktopPlatformExtensions
{
    /// <summary>The platform's wire name; Unspecified asks for any desktop.</summary>
    public static string TargetPlatformValue(this DesktopPlatform platform) => platform switch
    {
        DesktopPlatform.Mac => "macos",
        DesktopPlatform.Windows => "windows",
        DesktopPlatform.Linux => "linux",
        _ => "desktop",
    };
}
