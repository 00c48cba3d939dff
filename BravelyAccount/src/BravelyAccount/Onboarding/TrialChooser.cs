/*
 * Enumerates trial and offer choices, where offers were opened from, post-auth destinations and
 * step sizes, plus a sink for journey events.
 */
namespace BravelyAccount.Onboarding;

public enum MoneySurface { None, TrialChooser, ExpiryChooser, FinalWall }

public enum PostAuthDestination { Experience, App, TrialChooser, Hold }

public enum TrialChooserChoice { SeeOffers, TryNow, ClaimGift }

public enum TrialExpiryChoice { SeeOffers, Extend }

public enum TrialNudgeChoice { Plans, KeepTrying }

public enum OffersOrigin { Chooser, Nudge, Expiry, Chip, Final, InApp, Direct }

public enum OnboardingStepSize { Welcome, Chooser, Experience, Offers }

public enum OnboardingRunOutcome { Completed, Empty, Aborted }

/// <summary>
/// Capture takes a step name and read-only properties whose values are typed as object.
/// </summary>
public interface IJourneySink
{
    void Capture(string step, IReadOnlyDictionary<string, object> props);
}
