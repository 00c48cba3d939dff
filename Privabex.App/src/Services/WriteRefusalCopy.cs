using Privabex.Sync;

namespace Privabex.App.Services;

/// <summary>
/// Display copy for writes refused before sending, plus the classification of a refused
/// shared-task or shared-note op into the kind of write the user tried.
/// </summary>
public static class WriteRefusalCopy
{
    public const string Add = "You don't have permission to add tasks to this project.";
    public const string Edit = "You don't have permission to edit tasks in this project.";
    public const string Delete = "You don't have permission to delete tasks in this project.";
    public const string Complete = "You don't have permission to complete tasks in this project.";
    public const string Uncomplete = "You don't have permission to modify task completion in this project.";

    /// <summary>
    /// Copy for a refused note write in a project.
    /// </summary>
    public const string NoteAdd = "You don't have permission to add notes to this project.";
    public const string NoteEdit = "You don't have permission to edit notes in this project.";

    /// <summary>
    /// The reason string for a write refused before it was sent.
    /// </summary>
    public const string PermissionDeniedReason = "permission_denied";

    /// <summary>
    /// Values outside the named cases get the task-edit copy, matching the "edit" fallback in
    /// AnalyticsValue.
    /// </summary>
    public static string MessageFor(RefusedWrite write) => write switch
    {
        RefusedWrite.Add => Add,
        RefusedWrite.Edit => Edit,
        RefusedWrite.Delete => Delete,
        RefusedWrite.Complete => Complete,
        RefusedWrite.NoteAdd => NoteAdd,
        RefusedWrite.NoteEdit => NoteEdit,
        RefusedWrite.Uncomplete => Uncomplete,
        _ => Edit,
    };

    /// <summary>
    /// The stable analytics string for a refusal — the kind of write the user just tried.
    /// </summary>
    public static string AnalyticsValue(RefusedWrite write) => write switch
    {
        RefusedWrite.Add => "add",
        RefusedWrite.Edit => "edit",
        RefusedWrite.Delete => "delete",
        RefusedWrite.Complete => "complete",
        RefusedWrite.Uncomplete => "uncomplete",
        RefusedWrite.NoteAdd => "note_add",
        RefusedWrite.NoteEdit => "note_edit",
        _ => "edit",
    };

    /// <summary>
    /// The only keys a shared task's complete/uncomplete op may carry. A payload with any
    /// other key is treated as an edit.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> CompletionKeys = new(System.StringComparer.Ordinal)
    {
        "isCompleted", "completedAt", "completedBy", "completedByName", "updatedAt", "id",
    };

    /// <summary>
    /// Classifies the refused write, or <c>null</c> for a collection that has no refusal copy.
    /// A shared-task create or delete is told by the op alone; otherwise the payload decides
    /// between complete, uncomplete and edit.
    /// </summary>
    public static RefusedWrite? ActionFor(Privabex.Sync.Sync.SyncOp op)
    {
        System.ArgumentNullException.ThrowIfNull(op);

        // Collection names match ordinally. Any collection other than these two yields null, so
        // there is no refusal copy to show.
        switch (op.Collection)
        {
            case "sharedTasks":
                if (op.Op == Privabex.Sync.Sync.SyncOpType.Create)
                {
                    return RefusedWrite.Add;
                }

                if (op.Op == Privabex.Sync.Sync.SyncOpType.Delete)
                {
                    return RefusedWrite.Delete;
                }

                // Update ops land here. A payload with only completion keys and a JSON boolean
                // isCompleted becomes complete or uncomplete. Anything else is an edit.
                return CompletionValue(op.Data) is { } completed
                    ? (completed ? RefusedWrite.Complete : RefusedWrite.Uncomplete)
                    : RefusedWrite.Edit;
            case "sharedNotes":
                // Every op other than Create, delete included, is worded as a note edit.
                return op.Op == Privabex.Sync.Sync.SyncOpType.Create ? RefusedWrite.NoteAdd : RefusedWrite.NoteEdit;
            default:
                return null;
        }
    }

    /// <summary>
    /// For a payload carrying only <see cref="CompletionKeys"/>, the JSON <c>isCompleted</c>
    /// literal: <c>true</c> for complete, <c>false</c> for uncomplete. <c>null</c> when any other
    /// key is present, the value is not a JSON boolean, or the data is not an object.
    /// </summary>
    private static bool? CompletionValue(System.Text.Json.JsonElement? data)
    {
        // Null Data (or a non-object shape) is treated as an edit by the caller.
        if (data is not { ValueKind: System.Text.Json.JsonValueKind.Object } element)
        {
            return null;
        }

        bool? completed = null;

        // An unknown key ends the scan at once, wherever it sits. Example: {id, isCompleted: true,
        // updatedAt} is Complete, and adding title makes it Edit.
        foreach (var property in element.EnumerateObject())
        {
            // The set compares ordinally, so IsCompleted counts as an unknown key.
            if (!CompletionKeys.Contains(property.Name))
            {
                return null;
            }

            if (property.Name == "isCompleted")
            {
                // A repeated isCompleted key keeps the last value. A string "true" or a number
                // gives null.
                completed = property.Value.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    _ => null,
                };
            }
        }

        // Still null when isCompleted was absent, so an empty object or a payload of only id and
        // updatedAt is an edit.
        return completed;
    }
}
