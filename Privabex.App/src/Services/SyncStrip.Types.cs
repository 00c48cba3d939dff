/*
 * Two enums whose zero defaults are Hidden and Unknown respectively.
 */
namespace Privabex.App.Services;

#region types

public enum SyncStripKind { Hidden, NotSent, Offline, NotSyncing }

public enum SyncConnection { Unknown, Online, Offline, Stalled, SignedOut }
#endregion
