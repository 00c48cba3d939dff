namespace BravelyAccount.Offer;

/// <summary>
/// Outcome of POST /api/offers/self-claim. Succeeded covers a new grant and an offer already
/// owned; Reason carries the server's machine code (or the local cause) otherwise.
/// </summary>
public sealed class OfferClaimResult
{
    private OfferClaimResult(OfferClaimOutcome outcome, string? entitlement = null,
        IReadOnlyList<string>? activeEntitlements = null, string? reason = null, int? httpStatus = null)
    {
        Outcome = outcome;
        Entitlement = entitlement;
        ActiveEntitlements = activeEntitlements;
        Reason = reason;
        HttpStatus = httpStatus;
    }

    public OfferClaimOutcome Outcome { get; }
    public bool Succeeded => Outcome is OfferClaimOutcome.Granted or OfferClaimOutcome.AlreadyOwned;
    public string? Entitlement { get; }
    public IReadOnlyList<string>? ActiveEntitlements { get; }
    public string? Reason { get; }
    public int? HttpStatus { get; }

    public static OfferClaimResult Granted(string entitlement, IReadOnlyList<string>? activeEntitlements) =>
        new(OfferClaimOutcome.Granted, entitlement, activeEntitlements);

    public static OfferClaimResult AlreadyOwned(string entitlement, IReadOnlyList<string>? activeEntitlements) =>
        new(OfferClaimOutcome.AlreadyOwned, entitlement, activeEntitlements);

    public static OfferClaimResult NotSelfClaimable(string? code) =>
        new(OfferClaimOutcome.NotSelfClaimable, reason: code ?? "offer_not_self_claimable", httpStatus: 403);

    public static OfferClaimResult InvalidOffer(string? code = null) =>
        new(OfferClaimOutcome.InvalidOffer, reason: code ?? "invalid_offer");

    public static OfferClaimResult Unauthenticated(string? code = null, int? status = null) =>
        new(OfferClaimOutcome.Unauthenticated, reason: code ?? "no_session", httpStatus: status);

    public static OfferClaimResult Unavailable(string? reason, int? status = null) =>
        new(OfferClaimOutcome.Unavailable, reason: reason ?? "unavailable", httpStatus: status);
}

/// <summary>
/// The offer setup, experiment and arm a trial claim is attributed to, and its platform.
/// </summary>
public sealed record OfferTrialClaim(string? Setup, string? Experiment, string? Arm, string? Platform);
