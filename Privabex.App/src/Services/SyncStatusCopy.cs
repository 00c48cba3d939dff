namespace Privabex.App.Services;

/// <summary>
/// The wording shown for a <see cref="SyncStatus"/>.
///
/// <para>
/// Provided as a pure function of <see cref="SyncStatus"/> so the exact wording is testable
/// without a window, a thread or Avalonia.
/// </para>
/// </summary>
public static class SyncStatusCopy
{
    /// <summary>The one-line sync label shown in the status bar.</summary>
    /// <remarks>
    /// A changes-not-sent count always wins over the sync label, so a refusal can never be hidden
    /// behind "Syncing…": the user must never assume their work has reached the cloud when it has
    /// not.
    /// </remarks>
    public static string Label(SyncStatus status)
    {
        // Blocked changes are checked before any connection state. A refusal can then be reported
        // while online, offline or stalled, and the label never suggests the work is on its way.
        if (status.BlockedCount > 0)
        {
            // Singular and plural are spelled out, so a count of 1 reads "1 change", not "1
            // changes".
            return status.BlockedCount == 1
                ? "1 change not sent"
                : $"{status.BlockedCount} changes not sent";
        }

        // The default arm covers Unknown and any other connection value. With changes pending it
        // says "waiting" without claiming offline or syncing, because the connection is not known.
        return status.Connection switch
        {
            SyncConnection.Stalled => "Not syncing",
            SyncConnection.Offline => status.PendingCount switch
            {
                0 => "Offline",
                1 => "Offline · 1 change waiting",
                var n => $"Offline · {n} changes waiting",
            },
            SyncConnection.Online => status.PendingCount switch
            {
                0 => "Up to date",
                1 => "Syncing 1 change…",
                var n => $"Syncing {n} changes…",
            },
            _ => status.PendingCount switch
            {
                0 => "Checking…",
                1 => "1 change waiting",
                var n => $"{n} changes waiting",
            },
        };
    }

    /// <summary>
    /// One plain sentence covering work in both directions, for the status detail line.
    /// </summary>
    public static string Detail(SyncStatus status)
    {
        // As in Label, blocked changes take priority over every connection state, so the detail
        // line and the label always describe the same problem.
        if (status.BlockedCount > 0)
        {
            var changes = status.BlockedCount == 1
                ? "One change"
                : $"{status.BlockedCount} changes";
            return changes +
                " could not be sent. Nothing is lost: it is still saved on this computer. Open Settings and send a diagnostic report so we can sort it out for you.";
        }

        // Offline has three cases. Pending changes come first, then whether anything is saved
        // locally, so the sentence never claims saved work exists when HasSavedContent is false.
        return status.Connection switch
        {
            SyncConnection.Stalled =>
                "Your changes are saved on this computer but are not reaching your other devices. Check that you are signed in and that your plan is active.",
            SyncConnection.Offline =>
                status.PendingCount > 0
                    ? "Offline. Your changes are saved on this computer and will sync as soon as you are back online."
                    : status.HasSavedContent
                        ? "Offline. Showing the work saved on this computer."
                        : "Offline. Nothing is saved on this computer yet.",
            SyncConnection.Online =>
                status.PendingCount > 0
                    ? "Your changes are saved and on their way to your other devices."
                    : "Everything is saved and up to date.",
            _ => "Checking for your latest work.",
        };
    }

    /// <summary>
    /// The heading for an empty list while the sync outcome is unknown.
    ///
    /// <para>
    /// An empty list must only be described as settled once this device has confirmed a
    /// successful sync; until then "No tasks here." would be a lie, because sync may still
    /// fail and empty rows may become blocked.
    /// </para>
    /// </summary>
    public static string EmptyListTitle(SyncStatus status) =>
        status.CannotVouchForEmptiness
            ? status.Connection == SyncConnection.Stalled ? "Not syncing" : "Offline"
            : "Nothing here yet";

    /// <summary>
    /// The supporting sentence under <see cref="EmptyListTitle"/>.
    /// </summary>
    public static string EmptyListDetail(SyncStatus status) =>
        status.CannotVouchForEmptiness
            ? status.Connection == SyncConnection.Stalled
                ? "Your work will appear here once we can reach your account. Check that you are signed in and that your plan is active."
                : "Your work will appear here as soon as you are back online."
            : "Add a task above — try \"Email Sam tomorrow 9am !!!\"";
}
