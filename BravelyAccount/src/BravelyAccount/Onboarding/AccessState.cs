using System.Text.Json;
using BravelyAccount.Internal;

namespace BravelyAccount.Onboarding;

/// <summary>
/// What the access decision rests on: the server's last validated entitlement answer for this app
/// and when it is judged. Nothing here is set locally; every field comes from a server snapshot
/// (live or from the signed cache).
/// </summary>
public readonly record struct AccessStateInputs
{
    public DateTimeOffset Now { get; init; }
    public string AppSlug { get; init; }
    public IReadOnlyList<Entitlement> Entitlements { get; init; }
    public TrialStatus? Trial { get; init; }
    public OnboardingPassState? OnboardingPass { get; init; }

    /// <summary>A paid store bills the app's entitlement (not a trial mirror).</summary>
    public bool HasPaidEntitlementMarker { get; init; }

    /// <summary>The app's entitlement is the server mirroring a running trial.</summary>
    public bool SawTrialsMirror { get; init; }

    /// <summary>An answer has been applied at all; false reads as Unknown.</summary>
    public bool Resolved { get; init; }

    /// <summary>The last validated answer is older than its freshness window.</summary>
    public bool EvidenceAgedOut { get; init; }

    /// <summary>
    /// Runs the access-state parse over a raw GET /api/entitlements body. Throws JsonException
    /// when the body is not an entitlement answer.
    /// </summary>
    public static AccessStateInputs FromEntitlementsResponse(string json, string appSlug, DateTimeOffset now,
        bool evidenceAgedOut, TrialStatus? trialFallback, bool paidMarker)
    {
        var snapshot = JsonSerializer.Deserialize(json, AuthClientJsonContext.Default.EntitlementSnapshot)
                       ?? throw new JsonException("Expected an entitlement answer.");
        var wire = EntitlementWire.Project(snapshot with { AppSlug = appSlug, Trial = snapshot.Trial ?? trialFallback }, now);
        return new AccessStateInputs
        {
            Now = now,
            AppSlug = appSlug,
            Entitlements = wire.Entitlements,
            Trial = snapshot.Trial ?? trialFallback,
            OnboardingPass = snapshot.OnboardingPass,
            HasPaidEntitlementMarker = paidMarker || wire.HasPaidMarker,
            SawTrialsMirror = wire.SawTrialsMirror,
            Resolved = true,
            EvidenceAgedOut = evidenceAgedOut,
        };
    }
}

/// <summary>
/// The access decision derived from <see cref="AccessStateInputs"/>.
/// </summary>
public sealed record AccessState
{
    public static readonly AccessState Unknown = new(AccessStateKind.Unknown, null, null);

    private readonly TrialStatus? trial;
    private readonly DateTimeOffset? endsAt;

    private AccessState(AccessStateKind kind, TrialStatus? trial, DateTimeOffset? endsAt)
    {
        Kind = kind;
        this.trial = trial;
        this.endsAt = endsAt;
    }

    public AccessStateKind Kind { get; }

    /// <summary>The app may be used: paid, a running trial, or a running onboarding pass.</summary>
    public bool IsUsable => Kind is AccessStateKind.Entitled or AccessStateKind.TrialActive or AccessStateKind.OnboardingPass;

    /// <summary>The server offers to extend this trial.</summary>
    public bool ExtensionAvailable =>
        Kind is AccessStateKind.TrialActive or AccessStateKind.TrialExpired && trial?.ExtensionAvailable == true;

    /// <summary>Time left of a running trial or pass; zero for every other state.</summary>
    public TimeSpan Remaining(DateTimeOffset now) =>
        endsAt is { } end && end > now ? end - now : TimeSpan.Zero;

    public string WireValue => Kind switch
    {
        AccessStateKind.Entitled => "entitled",
        AccessStateKind.TrialActive => "trial_active",
        AccessStateKind.TrialExpired => "trial_expired",
        AccessStateKind.OnboardingPass => "onboarding_pass",
        AccessStateKind.Unentitled => "unentitled",
        AccessStateKind.ReconnectRequired => "reconnect_required",
        _ => "unknown",
    };

    /// <summary>
    /// In order: no answer is Unknown; an aged answer is ReconnectRequired; a live app or bundle
    /// entitlement is Entitled unless it only mirrors a trial; a trial running at Now is
    /// TrialActive; a running onboarding pass is OnboardingPass; a trial that ran and ended is
    /// TrialExpired; anything else is Unentitled.
    /// </summary>
    public static AccessState Derive(in AccessStateInputs inputs)
    {
        if (!inputs.Resolved)
            return Unknown;
        if (inputs.EvidenceAgedOut)
            return new AccessState(AccessStateKind.ReconnectRequired, inputs.Trial, null);

        var now = inputs.Now;
        var appKey = inputs.AppSlug + "_pro";
        var paid = (inputs.Entitlements ?? Array.Empty<Entitlement>()).Any(e =>
            e.Active
            && (e.ExpiresAt is not { } end || end > now)
            && (string.Equals(e.LookupKey, appKey, StringComparison.Ordinal)
                || string.Equals(e.LookupKey, BravelyAccountManager.BundleEntitlementKey, StringComparison.Ordinal)));
        if (paid && (inputs.HasPaidEntitlementMarker || !inputs.SawTrialsMirror))
            return new AccessState(AccessStateKind.Entitled, inputs.Trial, null);

        if (inputs.Trial is { } trial && trial.TrustedActive(now))
            return new AccessState(AccessStateKind.TrialActive, trial, trial.ExpiresAt);

        if (inputs.OnboardingPass is { } pass && pass.ActiveAt(now))
            return new AccessState(AccessStateKind.OnboardingPass, inputs.Trial, pass.ExpiresAt);

        if (inputs.Trial is { } ended && (ended.StartedAt is not null || ended.ExpiresAt is not null))
            return new AccessState(AccessStateKind.TrialExpired, ended, null);

        return new AccessState(AccessStateKind.Unentitled, inputs.Trial, null);
    }
}
