namespace Privabex.App.Services;

/// <summary>
/// Whether the entitlement refresh should keep retrying: until the app is unlocked or a read has
/// resolved to a definite answer.
/// </summary>
public static class EntitlementGate
{
    /// <summary>
    /// Keeps going only while the app is still locked and the last read gave no definite answer.
    /// </summary>
    public static bool ShouldKeepConfirming(bool isUnlocked, bool lastEntitlementReadResolved) =>
        !isUnlocked && !lastEntitlementReadResolved;
}
