/*
 * Defines onboarding step kinds, outcomes and platforms, plus the host interface that sizes,
 * presents and dismisses steps.
 */
namespace BravelyAccount.Onboarding;

public enum ExperienceStepKind
{
    Card,
    Guided,
    Permission,
    CrossDevice,
}

public enum ExperienceStepOutcome
{
    Completed,
    Skipped,
    Aborted,
}

public enum DesktopPlatform
{
    Unspecified,
    Mac,
    Windows,
    Linux,
}

public enum CrossDeviceTarget
{
    Desktop,
    Mobile,
}

/// <summary>
/// PresentAsync and ShowSuccessBeatAsync take a required token, and AnchorFrame can return null for
/// an anchor.
/// </summary>
public interface IOnboardingHost
{
    void Resize(OnboardingStepSize size);
    Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct);
    Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct);
    AnchorRect? AnchorFrame(AnchorRef anchor);
    void Dismiss();
}
