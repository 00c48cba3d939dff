using BravelyAccount.Onboarding;

namespace BravelyAccount.Internal;

/// <summary>
/// Turns an entitlement snapshot into the entitlement list the access rules read. The snapshot's
/// Active flag is the source of truth for the app's own access: when it is false the app and
/// bundle keys are dropped, when it is true and neither is listed the app key is added, dated by
/// the override, subscription or trial that carries it.
/// </summary>
internal static class EntitlementWire
{
    internal sealed record Projection(IReadOnlyList<Entitlement> Entitlements, bool HasPaidMarker, bool SawTrialsMirror);

    /// <summary>
    /// previous, the app entitlement applied before, lends its store and end to an app key the
    /// snapshot lists without detail, while the current state is Entitled.
    /// </summary>
    internal static Projection Project(EntitlementSnapshot snapshot, DateTimeOffset now,
        AccessState? current = null, Entitlement? previous = null)
    {
        var appKey = snapshot.AppSlug + "_pro";
        var list = new List<Entitlement>();
        foreach (var key in snapshot.ActiveEntitlements.Distinct(StringComparer.Ordinal))
        {
            if (!snapshot.Active && IsAccessKey(key, snapshot.AppSlug))
                continue;
            var detail = snapshot.ActiveEntitlementDetails.FirstOrDefault(d => string.Equals(d.LookupKey, key, StringComparison.Ordinal));
            var entitlement = new Entitlement { LookupKey = key, Active = true, ExpiresAt = detail?.ExpiresAt, Store = detail?.Store };
            if (detail is null && previous is not null && current?.Kind == AccessStateKind.Entitled
                && string.Equals(previous.LookupKey, key, StringComparison.Ordinal))
                entitlement = entitlement with { ExpiresAt = previous.ExpiresAt, Store = previous.Store };
            list.Add(entitlement);
        }

        if (snapshot.Active && !list.Any(e => IsAccessKey(e.LookupKey, snapshot.AppSlug)))
        {
            var overrideActive = snapshot.Override is { Active: true } o && (o.ExpiresAt is not { } end || end > now);
            list.Add(new Entitlement
            {
                LookupKey = appKey,
                Active = true,
                ExpiresAt = overrideActive ? snapshot.Override!.ExpiresAt
                    : snapshot.Subscription is { Active: true } s ? s.ExpiresAt
                    : snapshot.Trial?.ExpiresAt,
                Store = overrideActive ? "override" : snapshot.Subscription is { Active: true } sub ? sub.Platform : null,
            });
        }

        return new Projection(list, HasPaidMarker(list, snapshot.AppSlug), HasTrialMirror(list, snapshot.Trial, snapshot.AppSlug));
    }

    internal static bool IsPaidStore(string? store) => store is not null && BravelyAccountManager.PaidStores.Contains(store);

    /// <summary>An active app or bundle entitlement billed by a paid store.</summary>
    internal static bool HasPaidMarker(IReadOnlyList<Entitlement> list, string appSlug) =>
        list.Any(e => e.Active && IsAccessKey(e.LookupKey, appSlug) && IsPaidStore(e.Store));

    /// <summary>
    /// The app entitlement, not billed by a paid store, ends within TrialMirrorExpiryTolerance of
    /// the trial.
    /// </summary>
    internal static bool HasTrialMirror(IReadOnlyList<Entitlement> list, TrialStatus? trial, string appSlug) =>
        trial?.ExpiresAt is { } trialEnd
        && list.Any(e => string.Equals(e.LookupKey, appSlug + "_pro", StringComparison.Ordinal)
                         && !IsPaidStore(e.Store)
                         && e.ExpiresAt is { } end
                         && (end - trialEnd).Duration() <= BravelyAccountManager.TrialMirrorExpiryTolerance);

    private static bool IsAccessKey(string key, string appSlug) =>
        string.Equals(key, appSlug + "_pro", StringComparison.Ordinal)
        || string.Equals(key, BravelyAccountManager.BundleEntitlementKey, StringComparison.Ordinal);
}
