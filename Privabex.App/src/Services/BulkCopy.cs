namespace Privabex.App.Services;

/// <summary>
/// The bulk bar's and the selection menu's user-facing strings, kept
/// in one place.
/// </summary>
public static class BulkCopy
{
    public const string SelectTasks = "Select Tasks";
    public const string Complete = "Complete";
    public const string Delete = "Delete";
    public const string Move = "Move";
    public const string SelectAll = "Select All";
    public const string DeselectAll = "Deselect All";
    public const string Done = "Done";
    public const string Cancel = "Cancel";
    public const string MoveSheetTitle = "Move Tasks";

    /// <summary>Sheet heading for the multi-move, e.g. "Move 3 tasks
    /// to:".</summary>
    public static string MoveHeading(int count)
        => count == 1 ? "Move 1 task to:" : $"Move {count} tasks to:";

    /// <summary>The bar's count sentence, e.g. "3 selected".</summary>
    public static string SelectedCount(int count) => $"{count} selected";
}
