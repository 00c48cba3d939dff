using System;

namespace Privabex.App.Services;

/// <summary>
/// Every property falls back to locked, not signed in or no trial when the account is missing, so
/// callers never need a null check.
/// </summary>
public sealed class SubscriptionService
{
    private readonly BravelyAccountService account;
    private readonly EntitlementService entitlements;

    public SubscriptionService(BravelyAccountService account, EntitlementService entitlements)
    {
        this.account = account;
        this.entitlements = entitlements;
    }

    /// <summary>Whether the signed-in account may use the app fully (trial running or access confirmed).</summary>
    public bool IsUnlocked => account?.HasAppAccess ?? false;

    /// <summary>True while the account's own trial is running.</summary>
    public bool IsTrialActive => account?.TrialActive ?? false;

    /// <summary>Days remaining in the account's trial (0 if expired or unknown).</summary>
    public int TrialDaysRemaining
    {
        get
        {
            var expiresAt = account?.TrialExpiresAt;
            // No known expiry, whether from a missing account or an unset date, reads as 0 days
            // rather than as an error.
            if (expiresAt is not { } at) return 0;
            var remaining = at - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) return 0;
            // Rounds a partial day up, so any time left counts as a whole day. For example, 1 day
            // and 2 hours left shows 2, and 5 minutes left shows 1. Only a remaining time of zero
            // or less gives 0.
            return (int)Math.Ceiling(remaining.TotalDays);
        }
    }

    /// <summary>Whether an account is signed in.</summary>
    public bool IsSignedIn => account?.IsSignedIn ?? false;

    /// <summary>Stable Bravely account ID; useful setup metadata that never grants access by itself.</summary>
    public string? BravelyAccountId => account?.BravelyAccountId;
}
