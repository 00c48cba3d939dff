namespace Privabex.App.Services;

/// <summary>
/// What the app knows about sync right now. The single source of truth for the
/// status label, the connection dot, the Retry command and the diagnostics summary.
///
/// <para>
/// This type is deliberately free of any UI framework so that sync progress can
/// be tested and reasoned about without a window, without threads, and without
/// Avalonia. The view-model only renders it and forwards the user's command.
/// </para>
/// </summary>
public sealed record SyncStatus(
    SyncConnection Connection,
    int PendingCount,
    int BlockedCount,
    bool HasEverSynced,
    bool HasSavedContent,
    NotSyncingReason Reason = NotSyncingReason.None,
    bool ParkedAllPermission = false)
{
    /// <summary>
    /// The state before sync has reported anything: connection unknown, nothing pending or blocked,
    /// and never synced. Because HasEverSynced is false and the connection is not Online,
    /// CannotVouchForEmptiness is true here. An empty list therefore starts with the "Offline"
    /// empty-list wording rather than "Nothing here yet", and Label starts at "Checking…".
    /// </summary>
    public static readonly SyncStatus Initial = new(
        Connection: SyncConnection.Unknown,
        PendingCount: 0,
        BlockedCount: 0,
        HasEverSynced: false,
        HasSavedContent: false,
        Reason: NotSyncingReason.None,
        ParkedAllPermission: false);

    /// <summary>True when the user should be told.</summary>
    public bool NeedsAttention => BlockedCount > 0 || Connection == SyncConnection.Stalled;

    /// <summary>
    /// True while sync has never confirmed on this device. An empty healthy list
    /// is never enough: the first sync may still be running.
    /// </summary>
    public bool CannotVouchForEmptiness => !HasEverSynced && Connection != SyncConnection.Online;
}
