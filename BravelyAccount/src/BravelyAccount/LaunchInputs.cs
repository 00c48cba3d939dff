namespace BravelyAccount;

/// <summary>
/// What the launch router decides on. Access counts as resolved unless said otherwise; session
/// storage that cannot be used safely holds the launch.
/// </summary>
public readonly record struct LaunchInputs(
    bool FirstRunCompleted,
    bool IsSignedIn,
    bool IsEntitled,
    bool ConsentConfirmationRequired = false,
    bool OnboardingCompleted = false,
    bool HasExperienceSteps = false)
{
    public bool SessionStorageUnavailable { get; init; }
    public bool AccessResolved { get; init; } = true;
}
