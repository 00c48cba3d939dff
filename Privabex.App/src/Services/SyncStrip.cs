using System;

namespace Privabex.App.Services;

/// <summary>
/// Everything <see cref="SyncStrip.Resolve"/> needs to decide what to say.
/// </summary>
/// <param name="AccessBannerShown">
/// True while the access banner occupies the slot above the task list. The sync strip's wording
/// overlaps it ("that access, no changes are sent"), so when they coexist the banner speaks.
/// </param>
/// <param name="ParkedCount">
/// Changes the cloud refused and will not accept as they are. They wait on the device so the user
/// can resend or discard them, and nothing has been lost.
/// </param>
/// <param name="ParkedAllPermission">True when every parked refusal was a permission refusal, so
/// the sentence can say why nothing is leaving the device.</param>
/// <param name="Offline">True while the device knows it has no connection.</param>
/// <param name="Reason">
/// Why sync has stopped confirming, or <see cref="NotSyncingReason.None"/>.
/// </param>
/// <param name="PendingCount">Changes read from this device and not yet confirmed by the cloud.</param>
/// <param name="Place">
/// Where the visible work was read from: "this computer", or the name of the device that made it.
/// A blank place falls back to <see cref="SyncStrip.PlaceThisComputer"/>.
/// </param>
public sealed record SyncStripInput(
    bool AccessBannerShown,
    int ParkedCount,
    bool ParkedAllPermission,
    bool Offline,
    NotSyncingReason Reason,
    int PendingCount,
    string Place);

/// <summary>
/// What the always-present strip above the task list says and how, for one <see cref="SyncStripInput"/>.
/// A hidden strip is <see cref="Hidden"/>: the caller collapses its row.
/// </summary>
public sealed record SyncStripState(
    SyncStripKind Kind,
    NotSyncingReason Reason,
    string Text,
    bool ShowsRetry,
    bool ShowsDiscard,
    bool IsWarning)
{
    /// <summary>A strip that is not shown.</summary>
    public static readonly SyncStripState Hidden = new(
        SyncStripKind.Hidden,
        NotSyncingReason.None,
        string.Empty,
        ShowsRetry: false,
        ShowsDiscard: false,
        IsWarning: false);

    /// <summary>True when the strip occupies its row.</summary>
    public bool IsVisible => Kind != SyncStripKind.Hidden;

    /// <summary>True when the strip is claiming tasks are waiting to sync, so each task may be
    /// marked as such.</summary>
    public bool ShowsWaitingMarks => Kind is SyncStripKind.Offline or SyncStripKind.NotSyncing;
}

/// <summary>
/// The policy behind the sync strip, kept out of the window so it is pure and testable: no Avalonia
/// types, no clock and no I/O, exactly like <see cref="SyncStatus"/> and <see cref="SyncStatusCopy"/>.
///
/// <para>
/// It says something different in each case:
/// </para>
/// <list type="bullet">
/// <item><description>A refusal wins over everything: a count, "Try again" and "Discard", warning
/// tone. A change the cloud will not take is the one thing that must never wash away into context,
/// and it can coexist with offline or not-syncing in the same instant.</description></item>
/// <item><description>Otherwise offline wins over a permission stop: offline is the more actionable
/// fact and waiting is the remedy.</description></item>
/// <item><description>Otherwise a not-syncing stop, naming its cause.</description></item>
/// </list>
/// <para>
/// A <b><see cref="NotSyncingReason.Email"/></b> stop says what the user must do and offers
/// "Try again" once they have done it.
/// </para>
/// <para>
/// When access cover is showing (<see cref="SyncStripInput.AccessBannerShown"/>) the strip collapses
/// to <see cref="SyncStripState.Hidden"/>: its wording would either repeat the banner or contradict
/// it ("lapsed, so no changes are syncing" under a *trial* banner). The banner is the more specific
/// thing to say, and it says it once.
/// </para>
/// </summary>
public static class SyncStrip
{
    /// <summary>The fallback place when the device cannot say where the visible work was read from.</summary>
    public const string PlaceThisComputer = "this computer";

    /// <summary>The recovery action's label at rest.</summary>
    public const string TryAgain = "Try again";

    /// <summary>The recovery action's label while the attempt runs.</summary>
    public const string Trying = "Trying…";

    /// <summary>The discard action's label.</summary>
    public const string Discard = "Discard";

    /// <summary>The button that backs out of a confirmation.</summary>
    public const string Cancel = "Cancel";

    /// <summary>The label on a task row while the device is still trying to send it.</summary>
    public const string WaitingToSync = "Waiting to sync";

    /// <summary>
    /// The strip's state for the given facts.
    /// </summary>
    public static SyncStripState Resolve(SyncStripInput input)
    {
        // A null input throws here, before any branch reads it.
        ArgumentNullException.ThrowIfNull(input);
        // A blank or whitespace place falls back to "this computer", so the offline and
        // not-syncing sentences never end in "saved on ." The value is only used in branches with
        // no pending changes.
        var place = string.IsNullOrWhiteSpace(input.Place) ? PlaceThisComputer : input.Place;

        // The banner check comes before the parked check, so even refused changes are hidden while
        // the banner shows. Moving it below the parked branch would let the strip repeat or
        // contradict the banner.
        if (input.AccessBannerShown)
        {
            return SyncStripState.Hidden;
        }

        // Parked refusals win over Offline and Reason, because they can hold at the same time.
        // Both Retry and Discard are offered, and this is the only warning-toned state. Reason is
        // recorded as None here even if sync has also stopped.
        if (input.ParkedCount > 0)
        {
            var n = input.ParkedCount;
            var text = input.ParkedAllPermission
                ? n == 1
                    ? "1 change not sent: you don't have permission to make it."
                    : $"{n} changes not sent: you don't have permission to make them."
                : n == 1
                    ? "1 change not sent. It's still saved on this computer."
                    : $"{n} changes not sent. They're still saved on this computer.";
            return new SyncStripState(
                SyncStripKind.NotSent,
                NotSyncingReason.None,
                text,
                ShowsRetry: true,
                ShowsDiscard: true,
                IsWarning: true);
        }

        // Offline is checked before Reason, so a device that is offline and also stopped for
        // access or email shows only the offline sentence, with no Retry.
        if (input.Offline)
        {
            var text = input.PendingCount > 0
                ? "Offline. Your changes are saved and will sync."
                : $"Offline. Showing the tasks saved on {place}.";
            return new SyncStripState(
                SyncStripKind.Offline,
                NotSyncingReason.None,
                text,
                ShowsRetry: false,
                ShowsDiscard: false,
                IsWarning: false);
        }

        // Access and Email use fixed sentences whatever the pending count. Only Other changes its
        // wording with pending changes, and uses the place when there are none.
        if (input.Reason != NotSyncingReason.None)
        {
            var text = input.Reason switch
            {
                NotSyncingReason.Access =>
                    "Not syncing right now. We couldn't confirm your access.",
                NotSyncingReason.Email =>
                    "Not syncing right now. Confirm your email address, then try again.",
                _ => input.PendingCount > 0
                    ? "Not syncing right now. Your changes are saved and will sync."
                    : $"Not syncing right now. Showing the tasks saved on {place}.",
            };
            return new SyncStripState(
                SyncStripKind.NotSyncing,
                input.Reason,
                text,
                ShowsRetry: true,
                ShowsDiscard: false,
                IsWarning: false);
        }

        // Online or Unknown with nothing parked and no reason shows no strip. Pending changes
        // alone never make it visible.
        return SyncStripState.Hidden;
    }

    /// <summary>
    /// The strip's state from the facts the sync engine already publishes. This is the path the
    /// window drives, and it must agree with <see cref="Resolve"/> by construction: this only
    /// gathers the inputs.
    /// </summary>
    public static SyncStripState ForStatus(SyncStatus status, bool accessBannerShown)
    {
        // Only a Stalled connection carries a reason into the strip. A stored Reason on any other
        // connection is passed on as None, and a stall without a cause becomes Other.
        ArgumentNullException.ThrowIfNull(status);
        // A stall with no recorded cause is still reported as not syncing, for another reason.
        var reason = status.Connection == SyncConnection.Stalled
            ? status.Reason == NotSyncingReason.None
                ? NotSyncingReason.Other
                : status.Reason
            : NotSyncingReason.None;
        // Place is always PlaceThisComputer on this path, and BlockedCount becomes ParkedCount.
        // Keeping this method to gathering inputs means Resolve stays the only place that decides.
        return Resolve(new SyncStripInput(
            accessBannerShown,
            status.BlockedCount,
            status.ParkedAllPermission,
            status.Connection == SyncConnection.Offline,
            reason,
            status.PendingCount,
            PlaceThisComputer));
    }

    /// <summary>
    /// Classify a failed sync response by what the server said, without ever surfacing its words.
    /// </summary>
    public static NotSyncingReason ReasonFor(int status, string? serverError)
    {
        // 401 and 402 are both treated as an access problem, whatever the server text says.
        if (status is 401 or 402)
        {
            return NotSyncingReason.Access;
        }

        // A 403 counts as an email stop only when the server text mentions "email", compared
        // ignoring case. The text is only matched, never returned, so none of the server's words
        // reach the strip or diagnostics.
        if (status == 403 &&
            serverError is not null &&
            serverError.Contains("email", StringComparison.OrdinalIgnoreCase))
        {
            return NotSyncingReason.Email;
        }

        // Every other status, including a 403 without "email" and a null server text, falls to
        // Other.
        return NotSyncingReason.Other;
    }

    /// <summary>The confirmation title for discarding the parked changes.</summary>
    public static string DiscardTitle(int count) =>
        count == 1 ? "Discard 1 change?" : $"Discard {count} changes?";

    /// <summary>The confirmation body for discarding the parked changes.</summary>
    public static string DiscardMessage(int count) =>
        count == 1
            ? "It will be removed from this computer. Your account keeps its current version."
            : "They will be removed from this computer. Your account keeps its current version.";

    /// <summary>The diagnostics' spelling of a strip state.</summary>
    public static string StateValue(SyncStripKind kind) => kind switch
    {
        SyncStripKind.Offline => "offline",
        SyncStripKind.NotSyncing => "not_syncing",
        SyncStripKind.NotSent => "not_sent",
        _ => "hidden",
    };

    /// <summary>The diagnostics' spelling of a reason: one of four fixed values, never the server's
    /// own words.</summary>
    public static string ReasonValue(NotSyncingReason reason) => reason switch
    {
        NotSyncingReason.Access => "access",
        NotSyncingReason.Email => "email",
        NotSyncingReason.Other => "other",
        _ => "none",
    };

    /// <summary>A non-negative count coarsened to the buckets 1, 2-5, 6-20, 21+, for diagnostics.</summary>
    public static string CountBucket(int count) => count switch
    {
        <= 1 => "1",
        <= 5 => "2-5",
        <= 20 => "6-20",
        _ => "21+",
    };
}
