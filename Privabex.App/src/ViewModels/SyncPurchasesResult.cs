using System;
using System.Collections.Generic;

namespace Privabex.App.ViewModels;

/// <summary>
/// Result wording for the Sync purchases line in the Account card, pure on plain bools.
/// `unlocked` renders the success line; otherwise `readAnswered` splits the no-entitlement
/// line: a definitive answer reads as "no purchase found" plus a retry nudge, a failed read
/// as "couldn't check just now".
/// </summary>
public static class SyncPurchasesResult
{
    /// <summary>The retry delays (1–6 s), one entry per retry.</summary>
    public static readonly IReadOnlyList<TimeSpan> Backoff =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(6),
    ];

    /// <summary>The line shown after a sync attempt.</summary>
    public static string Line(bool unlocked, bool readAnswered) =>
        unlocked
            ? "Your purchases are synced."
            : readAnswered
                ? "No purchase found yet. It can take a moment to arrive, so try Sync purchases again shortly."
                : "Couldn't check your purchases just now. Please try again in a moment.";
}
