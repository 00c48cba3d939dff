using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// The where-did-my-task-go prompt: shown after a save that filed a task into Inbox instead of Today,
/// listing the reasons so the screen doesn't look like a failed create.
/// </summary>
public static class InboxExplainer
{
    public const string Title = "Where did my task go?";
    public const string Message = "Your task was saved, but it went to Inbox. Here is why:";

    public const string OpenInbox = "Open Inbox";
    public const string GotIt = "Got it";

    /// <summary>
    /// The prompt's close button.
    /// </summary>
    public const string Close = "Close";

    /// <summary>
    /// Whether this save should raise the prompt: the task won't show on Today and it went to Inbox, because
    /// no project was chosen, it has no due date, or it sits in the Inbox project.
    /// </summary>
    public static bool AppliesTo(TLTask task, bool visibleInToday, bool isInInboxProject) =>
        !visibleInToday && (string.IsNullOrEmpty(task.ProjectId) || !task.DueDate.HasValue || isInInboxProject);

    /// <summary>
    /// The two reasons, one bullet apiece.
    /// </summary>
    public static readonly IReadOnlyList<string> Reasons =
    [
        "You're on the Today view, which shows things that are ready to be done today, are overdue, or optionally in the upcoming window of time (which is configurable in Settings if you're the sort of person who likes to tinker).",
        "Inbox collects all things that don't have a project or optionally things that don't have a due date. You can see your task in there!"];
}
