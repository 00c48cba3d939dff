using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// The confirmation copy for deleting a task. Every dialog is a Cancel/Delete pair; the task is moved
/// to Trash for 7 days. A task in a shared project gets the shared wording naming that project.
/// </summary>
public sealed record TaskDeletePrompt(string Title, string Message, string ConfirmLabel, string CancelLabel)
{
    /// <summary>
    /// Personal repeats the text of the Personal* constants; change both together or the two
    /// wordings diverge.
    /// </summary>
    public static TaskDeletePrompt Personal { get; } = new(
        "Delete Task",
        "This task will be moved to Trash for 7 days.",
        ConfirmLabel: "Delete",
        CancelLabel: "Cancel");

    public const string PersonalTitle = "Delete Task";
    public const string PersonalMessage = "This task will be moved to Trash for 7 days.";
    public const string PersonalConfirm = "Delete";
    public const string SharedTitle = "Delete for everyone?";
    public const string SharedConfirm = "Delete for Everyone";
    public const string Cancel = "Cancel";

    public static string SharedMessage(string taskTitle, string projectName) =>
        $"“{taskTitle}” will be moved to Trash for everyone in “{projectName}”. It stays in Trash for 7 days.";

    public static TaskDeletePrompt Shared(string taskTitle, string projectName) =>
        new(SharedTitle, SharedMessage(taskTitle, projectName), ConfirmLabel: SharedConfirm, CancelLabel: Cancel);

    /// <summary>True for the shared wording.</summary>
    public bool IsShared => Title == SharedTitle;

    /// <summary>The prompt for soft-deleting this task: shared wording when the task lives in a shared project.</summary>
    public static TaskDeletePrompt For(PrivabexDataService data, TLTask task)
    {
        // The task's located shared project wins; otherwise the shared project mapped from its
        // ProjectId is used.
        string? directoryId = data.LocateTask(task.Id)?.SharedProjectId ?? data.SharedProjectIdForProject(task.ProjectId);
        if (directoryId is null)
        {
            return Personal;
        }
        // An empty or whitespace name falls back to "this project" rather than printing empty
        // quotes.
        string projectName = data.ProjectName(task.ProjectId) ?? data.SharedTreeName(directoryId);
        return Shared(task.Title.Trim(), string.IsNullOrWhiteSpace(projectName) ? "this project" : projectName);
    }
}
