using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding;

public sealed partial class BravelyJourney
{
    /// <summary>The offer setup that slot views are attributed to; the manager hands in its own.</summary>
    internal OfferSetupStore? OfferSetup { get; init; }

    /// <summary>The setup, experiment and arm of the server's offer setup in use; empty on the built-in screens.</summary>
    public IReadOnlyDictionary<string, string> OfferSetupContext
    {
        get
        {
            var context = new Dictionary<string, string>(StringComparer.Ordinal);
            if (OfferSetup?.TrialClaim is { } claim)
            {
                if (claim.Setup is { } setup) context["offer_setup"] = setup;
                if (claim.Experiment is { } experiment) context["experiment"] = experiment;
                if (claim.Arm is { } arm) context["arm"] = arm;
            }
            return context;
        }
    }

    public void EmitSlotViewed(ResolvedOfferCard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        var props = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["slot"] = card.Slot.WireValue(),
            ["card_id"] = card.Id,
            ["plan"] = card.Product.StoreId,
        };
        foreach (var (key, value) in OfferSetupContext) props[key] = value;
        Emit("offer_slot_viewed", props);
    }

    /// <summary>An onboarding step of the journey, with the walkthrough step or the access it concerns.</summary>
    internal void EmitOnboarding(string step, string? stepId, string? access = null)
    {
        var props = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (stepId is not null) props["step_id"] = stepId;
        if (access is not null) props["access"] = access;
        Emit(step, props);
    }
}
