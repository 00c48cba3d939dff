namespace BravelyAccount;

/// <summary>
/// The lane every call to one underlying store runs on.
/// </summary>
internal sealed partial class StorageLane
{
    /// <summary>The clock storage waits are measured on.</summary>
    internal static TimeProvider Clock { get; set; } = TimeProvider.System;

    /// <summary>
    /// The identity a store reports through IBravelyStoreIdentity; null when it reports none.
    /// </summary>
    internal static string? IdentityOf(IBravelyStorage storage) =>
        (storage as IBravelyStoreIdentity)?.StoreIdentity;
}
