using BravelyAccount.Onboarding;

namespace Privabex.Windows;

/// <summary>
/// The Windows start draws no first-run experience steps: each one is reported skipped, so the
/// flow ends and the shell routes on to what the access calls for (the plans, or the app), as it
/// does after the GTK shell's steps.
/// </summary>
internal sealed class WindowsOnboardingHost : IOnboardingHost
{
    public void Resize(OnboardingStepSize size) { }

    public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct) =>
        Task.FromResult(ExperienceStepOutcome.Skipped);

    public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct) => Task.CompletedTask;

    public AnchorRect? AnchorFrame(AnchorRef anchor) => null;

    public void Dismiss() { }
}
