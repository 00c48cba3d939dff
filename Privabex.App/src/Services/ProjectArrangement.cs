using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// One project as a sidebar row: its icon resolved to a symbol, the emoji
/// for that symbol, its colour hex, plus its note and open counts.
/// </summary>
public sealed record ProjectListRow(
    Project Project, string Symbol, string Emoji, string ColorHex, bool IsShared, int NoteCount, int OpenCount)
{
    /// <summary>The project's own Id.</summary>
    public string Id => Project.Id;

    /// <summary>The project's stored title.</summary>
    public string Name => Project.Name;

    /// <summary>
    /// Whether the trailing note count is worth showing: only when the
    /// project has at least one note.
    /// </summary>
    public bool ShowsNoteCount => NoteCount > 0;
}

/// <summary>
/// One sidebar section: a project group and its projects in display
/// order, or the built-in default group (no <see cref="Group"/>).
/// </summary>
public sealed record ProjectListGroup(
    ProjectGroup? Group, string Title, IReadOnlyList<ProjectListRow> Rows)
{
    /// <summary>True for the built-in default group — never a real one.</summary>
    public bool IsDefault => Group is null;

    /// <summary>A group's stored Id; <c>null</c> for the default group.</summary>
    public string? GroupId => Group?.Id;
}

/// <summary>
/// How projects are arranged in the sidebar: the fixed presentation
/// strings, where each project sits, and what one move does to the
/// whole order.
/// </summary>
public static class ProjectArrangement
{
    /// <summary>The Inbox title.</summary>
    public const string InboxTitle = "Inbox";

    /// <summary>The Inbox glyph.</summary>
    public const string InboxSymbol = "tray.fill";

    /// <summary>The title of the built-in default group.</summary>
    public const string DefaultGroupTitle = "Projects";

    /// <summary>The glyph beside a shared project's name.</summary>
    public const string SharedSymbol = "person.2.fill";

    /// <summary>The note count beside a project row.</summary>
    public const string NotesSymbol = "doc.text";

    /// <summary>The Reorder submenu's header.</summary>
    public const string ReorderSection = "Reorder";

    /// <summary>The Move-to-Group submenu's header.</summary>
    public const string MoveToGroupSection = "Move to Group";

    /// <summary>The Reorder submenu's four entries, in display order.</summary>
    public const string MoveUp = "Move Up", MoveDown = "Move Down",
        MoveToTop = "Move to Top", MoveToBottom = "Move to Bottom";

    /// <summary>The context menu's entry for the project settings.</summary>
    public const string ProjectSettingsItem = "Project Settings…";

    /// <summary>The context menu's delete entry.</summary>
    public const string DeleteProjectItem = "Delete Project…";

    /// <summary>The group sheet's title, placeholder and buttons.</summary>
    public const string NewGroupTitle = "New Project Group";
    public const string GroupNamePlaceholder = "Group name";
    public const string Create = "Create";
    public const string Cancel = "Cancel";
    public const string Save = "Save";

    /// <summary>The edit form for an existing group.</summary>
    public const string EditGroupTitle = "Edit Group";
    public const string EditGroupMessage =
        "Rename or delete this group. Deleting moves its projects to the default group.";

    /// <summary>The edit form's delete button.</summary>
    public const string DeleteGroup = "Delete Group";

    /// <summary>The group context menu's entries.</summary>
    public const string RenameGroupItem = "Rename Group…";
    public const string MoveGroupUp = "Move Group Up";
    public const string MoveGroupDown = "Move Group Down";
    public const string DeleteGroupItem = "Delete Group…";

    /// <summary>The label of a project's reorder action.</summary>
    public static string ReorderLabel(string projectName) => $"Reorder {projectName}";

    /// <summary>The label each move shows.</summary>
    public static string MoveLabel(ProjectMove move) => move switch
    {
        ProjectMove.Up => MoveUp,
        ProjectMove.Down => MoveDown,
        ProjectMove.ToTop => MoveToTop,
        _ => MoveToBottom
    };

    /// <summary>
    /// The custom groups in display order — by sort order, creation time,
    /// then name. Groups with an empty Id or the default group's Id are
    /// skipped, so the default group never renders twice.
    /// </summary>
    public static IReadOnlyList<ProjectGroup> OrderedGroups(IEnumerable<ProjectGroup> groups) =>
        groups.Where(g => !string.IsNullOrEmpty(g.Id) && g.Id != "__default__")
            .OrderBy(g => g.SortOrder)
            .ThenBy(g => g.CreatedAt)
            .ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Projects in display order — by sort order, creation time, then name.
    /// </summary>
    public static IReadOnlyList<Project> InGroupOrder(IEnumerable<Project> projects) =>
        projects.OrderBy(p => p.SortOrder)
            .ThenBy(p => p.CreatedAt)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// The group a project presents under — its own <c>GroupId</c>, when
    /// that names one of <paramref name="customGroupIds"/>; otherwise
    /// <c>null</c>, which places it in the default group.
    /// </summary>
    public static string? ListedGroupId(Project project, IReadOnlyCollection<string> customGroupIds) =>
        !string.IsNullOrEmpty(project.GroupId)
        && project.GroupId != "__default__"
        && customGroupIds.Contains(project.GroupId)
            ? project.GroupId
            : null;

    /// <summary>
    /// Walks <paramref name="listable"/> into the sidebar sections, in how
    /// they stack: the built-in default group first, holding ungrouped
    /// projects and every project no custom group places, then each
    /// custom group.
    /// </summary>
    public static IReadOnlyList<ProjectListGroup> Build(
        IEnumerable<Project> listable, IEnumerable<ProjectGroup> groups,
        Func<Project, int> openCount, Func<Project, int> noteCount)
    {
        var ordered = OrderedGroups(groups);
        // Ordinal matching keeps group Ids case-exact, the same as IndexOf uses for project Ids.
        var ids = ordered.Select(g => g.Id).ToHashSet(StringComparer.Ordinal);
        // The projects are copied once because each section below walks them again, and the input
        // may be a one-pass sequence.
        var projects = listable.ToList();

        ProjectListRow Row(Project p)
        {
            var symbol = ProjectAppearance.ResolvedSymbol(p.Icon);
            return new ProjectListRow(p, symbol, ProjectAppearance.EmojiForSymbol(symbol),
                ProjectAppearance.HexForColor(p.Color), p.IsShared,
                Math.Max(0, noteCount(p)), Math.Max(0, openCount(p)));
        }

        // The default section is always present and first, even when empty, so
        // DefaultHeaderIsPlain can count sections.
        var sections = new List<ProjectListGroup>
        {
            new(null, DefaultGroupTitle, InGroupOrder(projects.Where(p => ListedGroupId(p, ids) is null)).Select(Row).ToList())
        };
        foreach (var group in ordered)
        {
            // Each custom group gets a section even when it holds no projects, in OrderedGroups
            // order.
            sections.Add(new ProjectListGroup(group, group.Name,
                InGroupOrder(projects.Where(p => ListedGroupId(p, ids) == group.Id)).Select(Row).ToList()));
        }

        return sections;
    }

    /// <summary>
    /// Whether the built-in ‹Projects› header is plain: it is whenever it
    /// would be the only section.
    /// </summary>
    public static bool DefaultHeaderIsPlain(IReadOnlyList<ProjectListGroup> groups) =>
        groups.Count <= 1;

    /// <summary>
    /// Whether one step in <paramref name="move"/>'s direction changes
    /// anything for <paramref name="id"/>. A project missing from
    /// <paramref name="idsInOrder"/> cannot move.
    /// </summary>
    public static bool CanMove(IReadOnlyList<string> idsInOrder, string id, ProjectMove move)
    {
        var index = IndexOf(idsInOrder, id);
        if (index < 0)
        {
            return false;
        }

        // ToTop and ToBottom share Up's and Down's test, since moving to an end changes nothing
        // exactly when one step would not.
        return move is ProjectMove.Up or ProjectMove.ToTop ? index > 0 : index < idsInOrder.Count - 1;
    }

    /// <summary>
    /// The whole order after stepping <paramref name="id"/> by
    /// <paramref name="move"/>. Unknown Ids or a no-op (already at that
    /// end) return the order unchanged.
    /// </summary>
    public static List<string> Moved(IReadOnlyList<string> idsInOrder, string id, ProjectMove move)
    {
        var ordered = idsInOrder.ToList();
        // CanMove already rejects unknown Ids and end positions, so the index found next is always
        // valid.
        if (!CanMove(idsInOrder, id, move))
        {
            return ordered;
        }

        var from = IndexOf(ordered, id);
        var to = move switch
        {
            ProjectMove.Up => from - 1,
            ProjectMove.Down => from + 1,
            ProjectMove.ToTop => 0,
            _ => ordered.Count - 1
        };
        // Removing before inserting keeps the target index valid for ToBottom: Count - 1 is
        // computed on the full list and equals the last slot once the item is out.
        ordered.RemoveAt(from);
        ordered.Insert(to, id);
        return ordered;
    }

    /// <summary>
    /// The whole order with <paramref name="id"/> dropped before
    /// <paramref name="beforeIndex"/>, an index into the order before the
    /// item is removed; dropping below its own slot closes the gap it
    /// leaves. An Id the order does not hold, or a drop onto its own
    /// position, returns the order unchanged.
    /// </summary>
    public static List<string> Dropped(
        IReadOnlyList<string> idsInOrder, string id, int beforeIndex)
    {
        var ordered = idsInOrder.ToList();
        var from = IndexOf(ordered, id);
        if (from < 0)
        {
            return ordered;
        }

        // Clamping lets a drop below the last row (beforeIndex == Count) or an out-of-range index
        // land at an end instead of throwing.
        var raw = Math.Clamp(beforeIndex, 0, ordered.Count);
        // A raw slot past the item's own index shifts down by one because removing the item first
        // closes its gap; e.g. from 1, beforeIndex 3 gives to 2.
        var to = raw > from ? raw - 1 : raw;
        // Dropping just before or just after itself lands on the same slot, so the order is
        // returned unchanged.
        if (to == from)
        {
            return ordered;
        }

        ordered.RemoveAt(from);
        ordered.Insert(to, id);
        return ordered;
    }

    /// <summary>
    /// The dense sort order an order is persisted as — every position its
    /// own number — reporting only the rows whose stored order differs
    /// from their position.
    /// </summary>
    public static List<(string Id, int SortOrder)> Renumber(
        IReadOnlyList<string> idsInOrder, Func<string, int> storedOrder)
    {
        var updates = new List<(string Id, int SortOrder)>();
        for (var i = 0; i < idsInOrder.Count; i++)
        {
            // Only rows whose stored value differs are returned, so a move writes as few rows as
            // it can; sparse or duplicate stored values are rewritten to the dense 0..Count-1.
            if (storedOrder(idsInOrder[i]) != i)
            {
                updates.Add((idsInOrder[i], i));
            }
        }

        return updates;
    }

    /// <summary>
    /// Where an appended or moved-to-the-end row sits among
    /// <paramref name="sortOrders"/> — one past the highest (0 when there
    /// are none), capped at <see cref="int.MaxValue"/>.
    /// </summary>
    public static int EndOf(IEnumerable<int> sortOrders) =>
        sortOrders.DefaultIfEmpty(-1).Max() is var max and < int.MaxValue ? max + 1 : int.MaxValue;

    /// <summary>
    /// Whether one step in <paramref name="delta"/>'s direction moves the
    /// group: unknown Ids, a zero delta, or a step past either end cannot.
    /// </summary>
    public static bool CanMoveGroup(
        IReadOnlyList<ProjectGroup> ordered, string groupId, int delta)
    {
        var list = ordered.ToList();
        var from = list.FindIndex(g => g.Id == groupId);
        // Only the sign of delta counts, so a delta of 5 still steps one place.
        var to = from + Math.Sign(delta);
        // from >= 0 is checked here because with from at -1 and a positive delta, to becomes 0 and
        // would pass the range test alone.
        return from >= 0 && delta != 0 && to >= 0 && to < ordered.Count;
    }

    /// <summary>
    /// The group Ids in order after stepping <paramref name="groupId"/> one
    /// place in <paramref name="delta"/>'s direction; unchanged when the
    /// group cannot move.
    /// </summary>
    public static List<string> MovedGroup(
        IReadOnlyList<ProjectGroup> ordered, string groupId, int delta)
    {
        // Ids are returned in the given order, which the caller is expected to have produced with
        // OrderedGroups.
        var ids = ordered.Select(g => g.Id).ToList();
        if (!CanMoveGroup(ordered, groupId, delta))
        {
            return ids;
        }

        var from = ids.IndexOf(groupId);
        ids.RemoveAt(from);
        // After RemoveAt the neighbour has shifted into the vacated slot, so inserting at from ± 1
        // swaps the two groups.
        ids.Insert(from + Math.Sign(delta), groupId);
        return ids;
    }

    /// <summary>The matching row's position, ordinal (Ids are case-exact).</summary>
    private static int IndexOf(IReadOnlyList<string> ids, string id)
    {
        // A linear scan is used; with a duplicate Id the first match wins.
        for (var i = 0; i < ids.Count; i++)
        {
            if (string.Equals(ids[i], id, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }
}
