using System;

namespace BravelyAccount;

/// <summary>
/// Event data for entitlements that were served from the offline cache.
/// </summary>
public sealed class OfflineEntitlementEventArgs : EventArgs
{
    /// <summary>The cached snapshot that was returned to the caller.</summary>
    public EntitlementCache.CachedEntitlements Served { get; }

    /// <summary>The app slug associated with the cache file.</summary>
    public string AppSlug { get; }

    /// <summary>
    /// Arguments are stored without null checks, so handlers receive whatever the raiser passed and
    /// should not assume Served or AppSlug is set.
    /// </summary>
    public OfflineEntitlementEventArgs(
        EntitlementCache.CachedEntitlements served,
        string appSlug)
    {
        Served = served;
        AppSlug = appSlug;
    }
}
