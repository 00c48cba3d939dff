namespace Privabex.App.Services;

/// <summary>
/// The undo bar's user-visible copy, and each <see cref="UndoKind"/>'s name on the
/// <c>undo_used</c> telemetry event.
/// </summary>
public static class UndoCopy
{
    /// <summary>The bar's two buttons.</summary>
    public const string Undo = "Undo";
    public const string UndoAll = "Undo All";

    /// <summary>Single-item messages.</summary>
    public const string TaskCompleted = "Task completed";
    /// <summary>
    /// Deleted(1) returns this constant, so the single and counted forms share one wording.
    /// </summary>
    public const string TaskDeleted = "Task deleted";
    public const string RepeatRemoved = "Repeat removed";
    public const string ProjectDeleted = "Project deleted";
    public const string TemplateDeleted = "Template deleted";
    public const string NoteDeleted = "Note deleted";

    /// <summary>The move destination name for the Inbox.</summary>
    public const string Inbox = "Inbox";

    /// <summary>"Task completed" for one, otherwise "{n} tasks completed".</summary>
    public static string Completed(int count) =>
        count == 1 ? TaskCompleted : count + " tasks completed";

    /// <summary>"Task deleted" for one, otherwise "{n} tasks deleted".</summary>
    public static string Deleted(int count) =>
        count == 1 ? TaskDeleted : count + " tasks deleted";

    /// <summary>"Moved to {destination}" for one, otherwise "{n} tasks moved to {destination}".</summary>
    public static string Moved(int count, string destination) =>
        count == 1 ? "Moved to " + destination : count + " tasks moved to " + destination;

    /// <summary>The kind's telemetry name; an unknown kind reports as "task_completed".</summary>
    public static string AnalyticsKind(UndoKind kind)
    {
        switch (kind)
        {
            // These names are literals, not derived from the enum. Renaming an UndoKind member
            // leaves its telemetry string unchanged.
            case UndoKind.TaskCompleted:
                return "task_completed";
            case UndoKind.TasksCompleted:
                return "tasks_completed";
            case UndoKind.TaskDeleted:
                return "task_deleted";
            case UndoKind.TasksDeleted:
                return "tasks_deleted";
            case UndoKind.TaskMoved:
                return "task_moved";
            case UndoKind.TasksMoved:
                return "tasks_moved";
            case UndoKind.RepeatRemoved:
                return "repeat_removed";
            case UndoKind.ProjectDeleted:
                return "project_deleted";
            case UndoKind.TemplateDeleted:
                return "template_deleted";
            case UndoKind.NoteDeleted:
                return "note_deleted";
            default:
                // Every named UndoKind member has its own arm. Only a value outside them, such as
                // a cast integer, reaches this default.
                return "task_completed";
        }
    }
}
