using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

/// <summary>
/// Access-hold policy: how long to wait between re-fetches while nothing is confirmed, plus
/// the hold read, which is the shared launch router's.
/// </summary>
public static class AccessHoldPolicy
{
    /// <summary>
    /// Delay before the next access re-fetch: 2s, 5s, 15s, 30s, then once a minute.
    /// </summary>
    public static TimeSpan RetryDelay(int attempt) => attempt switch
    {
        <= 0 => TimeSpan.FromSeconds(2),
        1 => TimeSpan.FromSeconds(5),
        2 => TimeSpan.FromSeconds(15),
        3 => TimeSpan.FromSeconds(30),
        _ => TimeSpan.FromMinutes(1),
    };

    /// <summary>
    /// Whether an access state parks on the retry screen, as the launch router routes it
    /// after the experience.
    /// </summary>
    public static bool ShouldHold(AccessState access)
        => BravelyLaunchRouter.IsHold(BravelyLaunchRouter.RouteAfterExperience(access));
}
