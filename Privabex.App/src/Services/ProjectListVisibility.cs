using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// Which projects are shown in the in-app listings — deleted projects and inboxes, personal
/// or shared, never take part. Pure functions.
/// </summary>
public static class ProjectListVisibility
{
    /// <summary>Whether a project belongs in the project listing — live, and not an inbox.</summary>
    public static bool IsListable(Project? p)
        => p is not null && !p.IsDeleted && !p.IsPersonalInbox && !p.IsSharedInbox;

    /// <summary>The listable projects, as the app shows them.</summary>
    public static IReadOnlyList<Project> Listable(IEnumerable<Project> projects)
        => (projects ?? Array.Empty<Project>()).Where(IsListable).OrderBy(p => p.SortOrder).ToList();

    /// <summary>
    /// The listable projects, plus the current project when it is not deleted — so the
    /// picker can still show the project a task already belongs to, even an inbox.
    /// </summary>
    public static IReadOnlyList<Project> ForPicker(IEnumerable<Project> projects, string? currentProjectId)
        => (projects ?? Array.Empty<Project>())
            .Where(p => IsListable(p)
                        || (!p.IsDeleted && !string.IsNullOrEmpty(currentProjectId)
                            && string.Equals(p.Id, currentProjectId, StringComparison.Ordinal)))
            .OrderBy(p => p.SortOrder).ToList();
}
