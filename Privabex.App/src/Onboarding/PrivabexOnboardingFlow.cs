using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

// Builds Privabex's onboarding flow from its experience config.
public static class PrivabexOnboardingFlow
{
    /// <summary>
    /// Builds the onboarding flow from Privabex's experience config, with
    /// every step optional.
    /// </summary>
    public static OnboardingFlow Build(IOnboardingHost host, OnboardingSignals? signals,
        BravelyJourney journey, OnboardingAccountBinding binding, IBravelyStorage? storage)
    {
        // binding.Store is read below, so a null binding fails here with its parameter name; host,
        // signals, journey and storage pass through unchecked.
        ArgumentNullException.ThrowIfNull(binding);

        var flow = new OnboardingFlow(
            PrivabexExperience.BuildConfig(),
            host, signals, journey, binding.Store, storage);

        // Every step is optional.
        flow.StepsOptionalWhen(_ => true);

        return flow;
    }
}
