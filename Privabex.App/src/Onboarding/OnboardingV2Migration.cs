using BravelyAccount.Onboarding;
using Privabex.App.Logging;
using Privabex.App.Models;

namespace Privabex.App.Onboarding;

/// <summary>
/// The one-time bridge from the pre-v2 first-run flag to the shared onboarding state.
///
/// <para>The only prior signal is <c>AppSettings.HasSeenOnboarding</c>. Seeding the shared
/// <c>FirstRunCompleted</c> bit with it keeps an experienced user off the Welcome screen.</para>
/// </summary>
public static class OnboardingV2Migration
{
    /// <summary>
    /// Gives the first-run experience back to installs the seed marked complete, and seeds
    /// <c>FirstRunCompleted</c> when the pre-v2 flag is present and no v2 progress exists yet.
    /// </summary>
    /// <returns>True when a state was written, false when nothing needed converting.</returns>
    public static async Task<bool> SeedIfLegacyInstallAsync(
        IOnboardingStateStore store,
        AppSettings settings,
        CancellationToken ct = default)
    {
        // Null inputs make this a no-op rather than a throw, matching its never-throwing contract.
        if (store is null || settings is null) return false;
        try
        {
            var state = await store.LoadAsync(ct).ConfigureAwait(false);

            // A state marked complete with no start and no recorded steps was never walked
            // through by anyone; reopen it.
            if (WasMarkedCompleteBySeed(state))
            {
                await store.SaveAsync(
                    state with { OnboardingCompleted = false, CurrentStep = null },
                    ct).ConfigureAwait(false);
                AppLog.Info("onboarding",
                    "Gave the first-run experience back to an install the pre-v2 seed had marked complete.");
                return true;
            }

            if (!settings.HasSeenOnboarding) return false;
            // Any existing v2 progress wins, so the legacy flag seeds at most once and never
            // overwrites a real completion.
            if (state.FirstRunCompleted || state.OnboardingCompleted) return false;

            // Only FirstRunCompleted is set, which skips Welcome but still leaves the walkthrough
            // to run.
            await store.SaveAsync(state with { FirstRunCompleted = true }, ct).ConfigureAwait(false);
            AppLog.Info("onboarding", "Seeded onboarding v2 Welcome state from the pre-v2 first-run flag.");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("onboarding", "Could not seed onboarding v2 state; this install will see Welcome once.", ex);
            return false;
        }
    }

    /// <summary>
    /// The shape the seed persisted: complete, with no start time and no completed or
    /// skipped steps.
    /// </summary>
    public static bool WasMarkedCompleteBySeed(OnboardingState? state) =>
        state is { OnboardingCompleted: true }
        && state.StartedAt is null
        && state.CompletedStepIds.Count == 0
        && state.SkippedStepIds.Count == 0;

    /// <summary>
    /// Starts over on the shared state as well as the local flag (Settings' Replay path), so
    /// an earlier completion cannot win over the cleared flag at the next launch.
    /// </summary>
    public static async Task ResetAsync(
        IOnboardingStateStore store,
        AppSettings settings,
        CancellationToken ct = default)
    {
        // The local flag is cleared first, so a failing store write still leaves the legacy seed
        // unable to mark the install as seen.
        if (settings is not null)
        {
            settings.HasSeenOnboarding = false;
            settings.Save();
        }

        if (store is null) return;
        try
        {
            // Failures are logged, not thrown, so Replay always returns.
            await store.SaveAsync(OnboardingState.Empty, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("onboarding", "Could not clear the shared onboarding state.", ex);
        }
    }
}
