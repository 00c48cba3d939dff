namespace Privabex.App.Services;

/// <summary>
/// The brief hint that a quick-added task landed in the Inbox.
/// </summary>
public static class InboxToast
{
    /// <summary>Shown only for a task the default target filed into the Inbox
    /// with no project and no due date, while the setting is on, the Inbox
    /// isn't already showing, and the explainer hasn't been shown yet.</summary>
    public static bool ShouldShow(bool defaultTargetIsInbox, string? taskProjectId, DateTimeOffset? taskDueDate, bool settingOn, bool showingInbox, bool explainerShown)
        => defaultTargetIsInbox
            && string.IsNullOrEmpty(taskProjectId)
            && !taskDueDate.HasValue
            && settingOn
            && !showingInbox
            && !explainerShown;

    /// <summary>
    /// The hint is visible for 2.5 seconds.
    /// </summary>
    public static readonly TimeSpan VisibleFor = TimeSpan.FromSeconds(2.5);
}
