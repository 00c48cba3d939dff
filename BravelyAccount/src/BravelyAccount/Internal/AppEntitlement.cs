/*
 * Per-app entitlement record with init-only properties, serialized through AuthClientJsonContext;
 * Claims, GrantType and Origin start empty, so omitted JSON fields read as empty values rather
 * than null.
 */
using System;
using System.Collections.Generic;

namespace BravelyAccount.Internal;

public sealed class AppEntitlement
{
    public bool IsActive { get; init; }

    public string? Tier { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public string? SubscriptionId { get; init; }

    public List<string> Claims { get; init; } = [];

    public string GrantType { get; init; } = "";

    public string Origin { get; init; } = "";
}
