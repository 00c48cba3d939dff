using System;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

/// <summary>Wire-shape of the JSON body POSTed to a <c>POST /api/bravelyaccount/trial/*</c> endpoint.</summary>
internal sealed class StartTrialRequest
{
    /// <summary>
    /// Null omits a day count and leaves the length to the service.
    /// </summary>
    [JsonPropertyName("days")]
    public int? Days { get; set; }
}

/// <summary>Wire-shape of the JSON body POSTed to <c>POST /api/bravelyaccount/trials/start</c> (v2 self-claim).
/// Carries the optional consent signal.</summary>
internal sealed class StartTrialV2Request
{
    /// <summary>
    /// Optional; null is serialized as JSON null.
    /// </summary>
    [JsonPropertyName("consent_signal")]
    public string? ConsentSignal { get; set; }
}

/// <summary>Wire-shape of the <c>{ "trial": ... | null }</c> response returned by the trial grant endpoints.</summary>
internal sealed class TrialEnvelopeWire
{
    /// <summary>
    /// Null when the service reports no grant.
    /// </summary>
    [JsonPropertyName("trial")]
    public TrialGrantWire? Trial { get; set; }
}

/// <summary>Wire-shape of a single trial grant on the v2 envelope.</summary>
internal sealed class TrialGrantWire
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("tier")]
    public string Tier { get; set; } = string.Empty;

    [JsonPropertyName("duration_days")]
    public int DurationDays { get; set; }

    [JsonPropertyName("granted_at")]
    public DateTimeOffset GrantedAt { get; set; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; set; }

    [JsonPropertyName("origin")]
    public string Origin { get; set; } = string.Empty;
}

/// <summary>Trial status. <see cref="DurationDays"/> / <see cref="GrantedAt"/> / <see cref="ExpiresAt"/> are
/// <c>Nullable</c> so "no grant" can be carried without a sentinel like <c>DateTimeOffset.MinValue</c>.</summary>
public sealed class TrialStatus
{
    /// <summary>
    /// Optional trailing parameters keep older call sites compiling when appTier or grantId are not
    /// known.
    /// </summary>
    public TrialStatus(
        bool hasGrant,
        bool isActive,
        int? daysRemaining,
        int? durationDays,
        DateTimeOffset? grantedAt,
        DateTimeOffset? expiresAt,
        AppEntitlement? trialEntitlement,
        string? appTier = null,
        string? grantId = null)
    {
        // All fields are set once; the type is immutable after construction.
        HasGrant = hasGrant;
        IsActive = isActive;
        DaysRemaining = daysRemaining;
        DurationDays = durationDays;
        GrantedAt = grantedAt;
        ExpiresAt = expiresAt;
        TrialEntitlement = trialEntitlement;
        AppTier = appTier;
        GrantId = grantId;
    }

    public bool HasGrant { get; }

    public bool IsActive { get; }

    /// <summary>
    /// Null when there is no grant, not zero.
    /// </summary>
    public int? DaysRemaining { get; }

    public int? DurationDays { get; }

    public DateTimeOffset? GrantedAt { get; }

    public DateTimeOffset? ExpiresAt { get; }

    /// <summary>
    /// Entitlement attached to the trial, when the service sent one.
    /// </summary>
    public AppEntitlement? TrialEntitlement { get; }

    public string? AppTier { get; }

    /// <summary>Id of the trial grant this status was built from, when known.</summary>
    public string? GrantId { get; }
}
