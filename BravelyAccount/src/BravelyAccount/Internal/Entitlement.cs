using System;
using System.Collections.Generic;

namespace BravelyAccount.Internal;

/// <summary>
/// Resolved entitlement for an (account id, <c>appSlug</c>) pair. The account id is the immutable
/// Ulid <c>Id</c> of the account record; <c>appSlug</c> is the short slug
/// (<c>bravelydesckey</c>, <c>rdpdekey</c>, <c>keystonekey</c>).
///
/// <para>
/// Multi-tier model: <see cref="ActivePaidTier"/> is the synthesized "user-visible tier" the
/// consumer app branches on. It is computed per the tier-collapse rule:
/// <c>paid_tier_activated &gt; trial_grant &gt; none</c>. Runtime claim names live in
/// <see cref="Claims"/>.
/// </para>
///
/// <para>
/// Backward-compatibility ("R7 legacy mirror"): <see cref="LegacyTier"/>, <see cref="LegacyIsActive"/>
/// and <see cref="LegacyExpiresAt"/> read the pre-multi-tier columns as recorded; they do NOT collapse
/// through the tier-collapse rule.
/// </para>
/// </summary>
public sealed class Entitlement
{
    /// <summary>"base" or "full" — the user-visible tier after collapse. Base means Extension-only or Free.</summary>
    public string ActivePaidTier { get; init; } = EntitlementTierLits.Base;

    /// <summary>True when there is any active paid grant (Base OR Full) OR an active trial.</summary>
    public bool IsPaid { get; init; }

    /// <summary>"none" | "trial_grant" | "paid_tier_activated" — the discriminator on the activated arrangement.</summary>
    public string AcquisitionPath { get; init; } = EntitlementAcquisitionPathLits.None;

    /// <summary>"Base" | "Full" | null — populated only on arrangement-1 paths.</summary>
    public string? AcquisitionFamily { get; init; }

    /// <summary>Active trial-duration slot. True iff there is an active trial grant; orthogonal to <see cref="ActivePaidTier"/>.</summary>
    public bool TrialActive { get; init; }

    /// <summary>When the trial runs out. <c>null</c> if no active trial.</summary>
    public DateTimeOffset? TrialExpiresAt { get; init; }

    /// <summary>"Base" | "Full" | null - the tier the active trial grants. Null if no trial.</summary>
    public string? TrialTier { get; init; }

    /// <summary>Runtime claims for app consumers. Always non-null (defaults to <c>[]</c>).</summary>
    public IReadOnlyList<string> Claims { get; init; } = System.Array.Empty<string>();

    // ---- R7 backward-compatibility ("legacy mirror") ------------------------------------------
    // direct read-off from app_entitlements columns. These do NOT collapse, do NOT consult
    // the extension table / trial table / paid_tiers map.

    /// <summary>"base" | "full" | null. Pre-multi-tier behavior: returns whatever the row said.</summary>
    public string? LegacyTier { get; init; }

    /// <summary>Pre-multi-tier behavior: stored <c>is_active</c> boolean as-is.</summary>
    public bool LegacyIsActive { get; init; }

    /// <summary>Pre-multi-tier behavior: stored <c>expires_at</c> as-is.</summary>
    public DateTimeOffset? LegacyExpiresAt { get; init; }
}
