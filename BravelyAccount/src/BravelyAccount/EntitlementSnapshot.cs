using System.Text.Json.Serialization;
using BravelyAccount.Internal;

namespace BravelyAccount;

/// <summary>
/// Result of an entitlement read. <see cref="Active"/> is the single source
/// of truth for whether the user's access decision should be "entitled".
/// Wire shape matches
/// <c>AppEntitlements.EntitlementPayload.as_json</c> in the backend.
/// </summary>
public sealed record EntitlementSnapshot
{
    /// <summary>
    /// Both identifiers are required, so a payload missing either fails to deserialize.
    /// </summary>
    [JsonPropertyName("bravely_account_id")]
    public required string BravelyAccountId { get; init; }

    [JsonPropertyName("app_slug")]
    public required string AppSlug { get; init; }

    /// <summary>
    /// Defaults to an empty list, not null, when the key is absent. Both lists have setters: the
    /// source-generated reader passes every init-only property, absent ones as null.
    /// </summary>
    [JsonPropertyName("active_entitlements")]
    public IReadOnlyList<string> ActiveEntitlements { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Per-entitlement metadata (RevenueCat <c>expires_at</c> / renewal /
    /// product / store). Empty unless the client passed
    /// <c>include_entitlement_detail=true</c> to
    /// <c>BravelyAccountClient.GetEntitlementsAsync</c>, so an unfiltered
    /// snapshot stays byte-identical for consumers that never opt in.
    /// Lifetime entitlements leave <see cref="ActiveEntitlementDetail.ExpiresAt"/>
    /// <c>null</c> with <see cref="ActiveEntitlementDetail.ExpiresAtKnown"/> set.
    /// Wire name matches the backend's
    /// <c>AppEntitlements.EntitlementPayload.as_json</c>.
    /// </summary>
    [JsonPropertyName("active_entitlement_details")]
    [JsonConverter(typeof(ActiveEntitlementDetailListConverter))]
    public IReadOnlyList<ActiveEntitlementDetail> ActiveEntitlementDetails { get; set; } =
        Array.Empty<ActiveEntitlementDetail>();

    /// <summary>
    /// Defaults to false when the key is absent, so an incomplete payload reads as not entitled.
    /// Nothing in this record derives it from Override, Trial or Subscription; it is taken as sent.
    /// </summary>
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    /// <summary>
    /// The override, trial, onboarding pass and subscription blocks are null when their keys are
    /// absent.
    /// </summary>
    [JsonPropertyName("override")]
    public EntitlementOverride? Override { get; init; }

    [JsonPropertyName("trial")]
    public TrialStatus? Trial { get; init; }

    [JsonPropertyName("onboarding_pass")]
    public OnboardingPassState? OnboardingPass { get; init; }

    [JsonPropertyName("subscription")]
    public SubscriptionStatus? Subscription { get; init; }

    /// <summary>
    /// A missing key leaves DateTimeOffset.MinValue, which any age check against the current time
    /// treats as far in the past.
    /// </summary>
    [JsonPropertyName("fetched_at")]
    public DateTimeOffset FetchedAt { get; init; }

    /// <summary>
    /// Null when the server sends no TTL. The client's own cache check does not use this value, so
    /// consumers needing the server's TTL must read it themselves.
    /// </summary>
    [JsonPropertyName("cache_ttl_seconds")]
    public int? CacheTtlSeconds { get; init; }

    /// <summary>
    /// Which source produced this snapshot, set by
    /// <see cref="BravelyAccountClient"/> (absent on directly-constructed
    /// snapshots): <c>"cache"</c> (fresh cache hit, no network),
    /// <c>"network"</c> (live fetch), or <c>"stale_cache"</c> (offline
    /// fallback to an expired snapshot). A market SDK that caches its
    /// client-side result keys off this and re-checks freshness against
    /// <see cref="CacheTtlSeconds"/> itself: the client's own
    /// <see cref="FetchedAt"/>-relative check, whose baked 1-hour fallback
    /// ignores the server's custom TTL, only governs its client-side cache.
    /// </summary>
    [JsonPropertyName("entitlement_source")]
    public string? EntitlementSource { get; init; }

    /// <summary>
    /// Present only when <see cref="BravelyAccountClient.GetEntitlementsAsync"/>
    /// used <see cref="ActivationPollMode.StatusOnActivation"/> and stopped
    /// because <see cref="ActivationPollOptions.MaxAttempts"/> was reached.
    /// The snapshot, status-backed activity override, and
    /// <see cref="Retention.RetentionKit"/> timer are defined to fail open.
    /// Always <c>null</c> for the default full-snapshot poll, which keeps
    /// this value's semantics unchanged from the initial
    /// entitlements-backed contract. Not serialized; mirrors
    /// BravelyIntelligenceCore's <c>EntitlementSnapshot.activationPollLimited</c>.
    /// </summary>
    [JsonIgnore]
    internal bool ActivationPollLimited { get; init; }

    /// <summary>
    /// The wait the server asked for, snapshotted from the first
    /// <c>Retry-After</c> header so a sibling's later responses cannot
    /// retarget it before the caller's own wait elapses. Surfaced as
    /// <see cref="BravelyAccountClientException.RetryAfter"/> when the
    /// signal was raised on a failed poll. <c>null</c> for the default
    /// full-snapshot poll, unchanged. Not serialized; mirrors
    /// BravelyIntelligenceCore's <c>EntitlementSnapshot.retryAfter</c>.
    /// </summary>
    [JsonIgnore]
    internal TimeSpan? RetryAfter { get; init; }
}
