// Another version's onboarding-pass records, moved out of AuthClientContracts.cs: they repeat the
// kept ones, so this file stays out of the build.
namespace BravelyAccount.Internal;

public sealed record OnboardingPassRequest(string AppSlug, string Email);

/// <summary>
/// Pass id and the two status strings are all optional. A response may carry only one of them.
/// </summary>
public sealed record OnboardingPassWire(
    bool Ok,
    string? OnboardingPassId,
    string? AlreadyCompleted,
    string? AlreadyIssued);
