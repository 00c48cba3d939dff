namespace Privabex.App.Services;

#region types

/// <summary>
/// The actions a multi-select can take on its tasks.
/// </summary>
public enum BulkAction { Complete, Delete, Move }
#endregion
