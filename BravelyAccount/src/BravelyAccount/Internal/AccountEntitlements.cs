/*
 * Three JSON data shapes for entitlement reads: AccountEntitlements groups a string-keyed map of
 * EntitlementSnapshot values with a list of ActiveEntitlementDetail rows, and all three types are
 * registered with the source-generated AuthClientJsonContext.
 */
using System;
using System.Collections.Generic;

namespace BravelyAccount.Internal;

public sealed class EntitlementSnapshot
{
    public bool IsActive { get; init; }

    public string? Tier { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public string? SubscriptionId { get; init; }
}

public sealed class ActiveEntitlementDetail
{
    public string AppSlug { get; init; } = "";

    public string Tier { get; init; } = "";

    public DateTimeOffset? ExpiresAt { get; init; }

    public string GrantType { get; init; } = "";

    public string Origin { get; init; } = "";

    public string? SubscriptionId { get; init; }
}

public sealed class AccountEntitlements
{
    /// <summary>
    /// Both collections start empty, so a payload that omits them reads as an empty map or list
    /// rather than null.
    /// </summary>
    public Dictionary<string, EntitlementSnapshot> Apps { get; init; } = new();

    public List<ActiveEntitlementDetail> ActiveEntitlements { get; init; } = new();
}
