using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// A place a template can be dropped into — one row of the apply picker.
/// </summary>
/// <remarks>
/// <para>
/// The Inbox row is the odd one out: it has no project id, so it stands for
/// "no project" rather than naming one.
/// </para>
/// </remarks>
public sealed record TemplateApplyTarget(string? ProjectId, string? SharedProjectId,
    string Name, string Emoji)
{
    /// True for the Inbox row, which stands for "no project" rather than naming one.
    public bool IsInbox => string.IsNullOrEmpty(ProjectId);
}

/// <summary>
/// Assembles the apply picker's targets from the projects the store holds — kept out of
/// the View so the list is unit-testable.
/// </summary>
public static class TemplateApplyTargets
{
    /// <summary>
    /// IsInbox looks only at the missing project id, not at this name, so a project named "Inbox"
    /// is still an ordinary target.
    /// </summary>
    public const string InboxName = "Inbox";

    /// The icon the Inbox row's emoji is drawn from.
    public const string InboxIcon = "tray.fill";

    public static IReadOnlyList<TemplateApplyTarget> Build(
        IReadOnlyList<Project> projects,
        IReadOnlyCollection<string>? memberSharedProjectIds = null)
    {
        // The Inbox row always comes first, even when no project is listable, so the result is
        // never empty.
        var targets = new List<TemplateApplyTarget>
        {
            new(null, null, InboxName, ProjectAppearance.EmojiForIcon(InboxIcon)),
        };

        // The shared trees the person joined. Null/empty = "don't know"; then no
        // target carries a shared tree.
        var memberTrees = memberSharedProjectIds is { Count: > 0 }
            ? new HashSet<string>(memberSharedProjectIds, StringComparer.Ordinal)
            : null;

        // Listable runs first and the Create check second, so hidden projects are dropped whatever
        // their permissions.
        foreach (var p in ProjectListVisibility.Listable(projects).Where(CanAddTasks))
        {
            targets.Add(new TemplateApplyTarget(
                p.Id,
                SharedTreeFor(p, memberTrees),
                string.IsNullOrWhiteSpace(p.Name) ? "Untitled project" : p.Name,
                ProjectAppearance.EmojiForIcon(p.Icon)));
        }

        return targets;
    }

    // Adding is the only way a template writes into a project, so a project that
    // refuses Create cannot be a target. A project with no permission read at all
    // is kept.
    static bool CanAddTasks(Project p)
    {
        var me = p.MyPermissions;
        // A null permission set counts as allowed, and so does CanAdd being null; only an explicit
        // false drops the project.
        return me?.CanAdd != false;
    }

    /// The <c>SharedProjects</c> tree a project's tasks are added under:
    /// the project's <c>SharedProjectId</c>, falling back to its own id.
    /// <para>
    /// Only a shared project whose tree is one the person joined gets it; any other
    /// project, and every project when the joined list is unknown, gets <c>null</c>.
    /// </para>
    static string? SharedTreeFor(Project p, HashSet<string>? memberTrees)
    {
        if (!p.IsShared || memberTrees is null)
        {
            return null;
        }

        // An empty SharedProjectId falls back to the project's own id, so a shared project that is
        // its own tree root still matches the joined set.
        var tree = string.IsNullOrEmpty(p.SharedProjectId) ? p.Id : p.SharedProjectId;
        // The comparison is ordinal; a tree id that differs only in case is not counted as joined.
        return memberTrees.Contains(tree) ? tree : null;
    }
}
