using System.Text.Json;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.Services;

/// <summary>
/// Plain-language toast text for a dropped write whose project has no write
/// access for the caller. One source of truth for the wording, so every
/// surface that refuses a write says the same thing.
/// </summary>
public static class RefusedWriteMessage
{
    public const string Title = "Permission Denied";

    /// <summary>What the refused write was trying to do: the toast text and a
    /// short action key.</summary>
    public readonly record struct Refusal(string Message, string Action);

    public const string AddTask = "You don't have permission to add tasks to this project.";
    public const string EditTask = "You don't have permission to edit tasks in this project.";
    public const string DeleteTask = "You don't have permission to delete tasks in this project.";
    public const string CompleteTask = "You don't have permission to complete tasks in this project.";
    public const string UncompleteTask = "You don't have permission to modify task completion in this project.";
    public const string MoveOut = "You don't have permission to move tasks out of this project.";
    public const string AddNote = "You don't have permission to add notes to this project.";
    public const string EditNote = "You don't have permission to edit notes in this project.";
    public const string RepeatNeedsAdd = "You can't complete this repeating task because you can't add tasks to this project.";
    /// <summary>Edit access ran out before the action could go ahead.</summary>
    public const string NoLongerEdit = "You no longer have permission to edit tasks in this project.";
    /// <summary>
    /// A blank or whitespace name falls back to the words "this project" inside the quotes.
    /// </summary>
    public static string CouldNotRemove(string projectName)
        => $"This task couldn't be removed from “{(string.IsNullOrWhiteSpace(projectName) ? "this project" : projectName)}”.";

    public static string CouldNotRemoveNote(string projectName)
        => $"This note couldn't be removed from “{(string.IsNullOrWhiteSpace(projectName) ? "this project" : projectName)}”.";

    /// <summary>
    /// Each Refusal is built anew on every read. The action keys are short fixed strings.
    /// </summary>
    public static Refusal Add => new(AddTask, "add");
    public static Refusal Edit => new(EditTask, "edit");
    public static Refusal Delete => new(DeleteTask, "delete");
    public static Refusal Complete => new(CompleteTask, "complete");
    public static Refusal Uncomplete => new(UncompleteTask, "uncomplete");
    public static Refusal Out => new(MoveOut, "move_out");
    public static Refusal NoteAdd => new(AddNote, "note_add");
    public static Refusal NoteEdit => new(EditNote, "note_edit");

    /// <summary>The refusal matching a dropped op — create and remove get
    /// their own wording; other task ops are classified by their patch.
    /// <paramref name="isMoveSource"/> marks a remove from the old project of
    /// a move, which reports the move rather than a delete.
    /// Null for collections that aren't notes or tasks.</summary>
    public static Refusal? For(SyncOp op, bool isMoveSource = false) => op.Collection switch
    {
        // Notes: only create and edit refuse.
        "sharedNotes" or "notes"
            => op.Op == SyncOpType.Create ? NoteAdd : NoteEdit,
        // Task collections, including shared templates, speak the task vocabulary.
        "sharedTasks" or "sharedTemplates" or "tasks"
            => op.Op == SyncOpType.Remove ? (isMoveSource ? Out : Delete)
                : op.Op == SyncOpType.Create ? Add
                : ForTaskMerge(op.Data),
        _ => null,
    };

    /// <summary>Classifies a task merge by its patch's shape: a patch made only
    /// of completion keys with a boolean <c>isCompleted</c> is a
    /// (un)completion, one made only of soft-delete keys with
    /// <c>isDeleted: true</c> is a delete; anything else is an edit.</summary>
    private static Refusal ForTaskMerge(JsonElement? data)
    {
        // A missing or non-object patch can't be classified, so it is reported as an edit.
        if (data is not { ValueKind: JsonValueKind.Object } d) return Edit;
        var completionish = true;
        var deleteish = true;
        bool? completed = null, deleted = null;
        foreach (var p in d.EnumerateObject())
        {
            // A single key outside the set rules the patch out. For example, isCompleted plus a
            // title change reads as an edit.
            if (!CompletionKeys.Contains(p.Name)) completionish = false;
            if (!SoftDeleteKeys.Contains(p.Name)) deleteish = false;
            // A non-boolean isCompleted leaves completed null, so the patch falls through to the
            // later checks and becomes an edit.
            if (p.Name == "isCompleted" && p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False) completed = p.Value.GetBoolean();
            if (p.Name == "isDeleted" && p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False) deleted = p.Value.GetBoolean();
        }
        // A patch of only completion keys with no usable isCompleted is not a completion. For
        // example, {"updatedAt": …} alone reads as an edit.
        if (completionish && completed.HasValue) return completed.Value ? Complete : Uncomplete;
        // isDeleted: false among soft-delete keys is not a delete, so an undelete patch is
        // reported as an edit.
        if (deleteish && deleted == true) return Delete;
        return Edit;
    }

    /// <summary>
    /// updatedAt appears in both sets, so a patch of only updatedAt passes both shape checks. It
    /// still needs its flag key to be classified.
    /// </summary>
    private static readonly HashSet<string> CompletionKeys = new(StringComparer.Ordinal)
        { "isCompleted", "completedAt", "updatedAt", "completedBy", "completedByName" };
    private static readonly HashSet<string> SoftDeleteKeys = new(StringComparer.Ordinal)
        { "isDeleted", "deletedAt", "updatedAt" };

}
