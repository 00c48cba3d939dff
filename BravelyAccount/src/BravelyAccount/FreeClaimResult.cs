namespace BravelyAccount;

/// <summary>
/// Result of <see cref="BravelyAccountManager.ClaimFreeAsync"/>. Carries the
/// claimed entitlement, whether it was already held, and the full current
/// entitlement set so the caller can render it without a second round-trip.
/// </summary>
public sealed record FreeClaimResult
{
    /// <summary>
    /// The constructor is private, so Create is the only way to build a result and every property
    /// is set together.
    /// </summary>
    private FreeClaimResult()
    { }

    public string Entitlement { get; private init; } = null!;
    public bool AlreadyClaimed { get; private init; }
    public IReadOnlyList<Entitlement> Entitlements { get; private init; } = Array.Empty<Entitlement>();

    /// <summary>
    /// The list is stored as given, not copied; null is not checked here.
    /// </summary>
    public static FreeClaimResult Create(string entitlement, bool alreadyClaimed, IReadOnlyList<Entitlement> entitlements) =>
        new() { Entitlement = entitlement, AlreadyClaimed = alreadyClaimed, Entitlements = entitlements };
}
