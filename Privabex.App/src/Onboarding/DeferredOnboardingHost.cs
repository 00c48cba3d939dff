/*
 * Forwards each onboarding host call to an inner host that can be attached or swapped at any time.
 * While no host is attached, calls do nothing, presenting a step reports Aborted, and anchor
 * lookups return null.
 */
using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

public sealed class DeferredOnboardingHost : IOnboardingHost
{
    IOnboardingHost? _inner;

    public IOnboardingHost? Inner
    {
        // Volatile access lets a host attached on one thread be seen by calls made on another.
        get => Volatile.Read(ref _inner);
        set => Volatile.Write(ref _inner, value);
    }

    public bool IsAttached => Inner is not null;

    public void Resize(OnboardingStepSize size) => Inner?.Resize(size);

    /// <summary>
    /// With no host attached, the step ends at once as Aborted rather than waiting.
    /// </summary>
    public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct) =>
        Inner?.PresentAsync(context, ct) ?? Task.FromResult(ExperienceStepOutcome.Aborted);

    public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct) =>
        Inner?.ShowSuccessBeatAsync(context, ct) ?? Task.CompletedTask;

    public AnchorRect? AnchorFrame(AnchorRef anchor) => Inner?.AnchorFrame(anchor);

    public void Dismiss() => Inner?.Dismiss();
}
