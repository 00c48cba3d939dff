/*
 * Four reasons on one line; None is value zero and the default.
 */
namespace Privabex.App.Services;

#region types

public enum NotSyncingReason { None, Access, Email, Other }
#endregion
