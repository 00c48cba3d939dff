namespace Privabex.App.Services;

/// <summary>
/// The delete-confirmation flows' wording — project, group, template, shared project, note and bulk
/// task deletion.
/// </summary>
public static class DeleteCopy
{
    // Primary action on each delete confirmation.
    public const string Delete = "Delete";

    /// <summary>"Delete Project" — project delete confirmation title.</summary>
    public const string ProjectTitle = "Delete Project";

    /// <summary>Project delete confirmation body: "“{name}” and its tasks will be moved to Trash for 7 days."</summary>
    public static string ProjectMessage(string projectName) =>
        $"“{projectName}” and its tasks will be moved to Trash for 7 days.";

    /// <summary>"Delete group?" — group delete confirmation title.</summary>
    public const string GroupTitle = "Delete group?";

    /// <summary>Group delete confirmation body: "“{groupName}” will be removed. Its projects move out of the group (they're not deleted)."</summary>
    public static string GroupMessage(string groupName) =>
        $"“{groupName}” will be removed. Its projects move out of the group (they're not deleted).";

    // The confirmation button for the group delete.
    public const string GroupConfirm = "Delete group";

    /// <summary>"Delete Template" — template delete confirmation title.</summary>
    public const string TemplateTitle = "Delete Template";

    /// <summary>Template delete confirmation body.</summary>
    public const string TemplateMessage = "This template will be moved to Trash for 7 days.";

    /// <summary>"Delete Shared Project" — shared-project delete confirmation title.</summary>
    public const string SharedProjectTitle = "Delete Shared Project";

    /// <summary>Shared-project delete confirmation body: "“{projectName}” and all of its tasks and notes will be deleted for everyone in it. This can't be undone."</summary>
    public static string SharedProjectMessage(string projectName) =>
        $"“{projectName}” and all of its tasks and notes will be deleted for everyone in it. This can't be undone.";

    /// <summary>The confirmation button on the shared-project sheet — "Delete for Everyone".</summary>
    public const string SharedProjectConfirm = "Delete for Everyone";

    /// <summary>"Delete Note" — note delete confirmation title.</summary>
    public const string NoteTitle = "Delete Note";

    /// <summary>Note delete confirmation body.</summary>
    public const string NoteMessage = "Are you sure you want to delete this note?";

    /// <summary>"Delete {count} Tasks" (or "Delete 1 Task" for a single): the bulk-delete confirmation title.</summary>
    public static string BulkTasksTitle(int count) => count == 1 ? "Delete 1 Task" : $"Delete {count} Tasks";

    /// <summary>Bulk-delete confirmation body, singular for one task.</summary>
    public static string BulkTasksMessage(int count) => count == 1
        ? "This task will be moved to Trash for 7 days."
        : "These tasks will be moved to Trash for 7 days.";
}
