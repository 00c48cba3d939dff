using System.Collections.Generic;
using System.Linq;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// Decides what the template arrangement UI renders: the section
/// titles, their order, and the strings shown in the pickers.
///
/// A template in a deleted group falls back to the default list instead of
/// vanishing, so deleting a group never deletes templates.
/// </summary>
public static class TemplateArrangement
{
    public const string SharedWithMe = "Shared With Me";

    /// <summary>Title of the starter section when the starter group has no
    /// name of its own.</summary>
    public const string DefaultStarterGroupName = "Starter Templates";

    /// <summary>Title of the default list.</summary>
    public const string DefaultGroupTitle = "Templates";
    public const string CreateTemplate = "Create Template";
    public const string NewTemplateGroup = "New Template Group";
    public const string RemoveStarterTitle = "Remove Starter Template";
    public const string RemoveStarterMessage = "Are you sure you want to remove this starter template?";
    public const string Remove = "Remove";
    public const string ShowHiddenStarters = "Show Hidden Starters";
    public const string MakeACopy = "Make a Copy";
    public const string ApplyToProject = "Apply to Project...";
    public const string Delete = "Delete";
    public const string GroupNamePlaceholder = "Group name";
    public const string Create = "Create";
    public const string Cancel = "Cancel";
    public const string Save = "Save";
    public const string EditTemplateGroupTitle = "Edit Template Group";
    public const string DeleteGroup = "Delete Group";
    public const string RenameGroupItem = "Rename Group…";
    public const string MoveGroupUp = "Move Group Up";
    public const string MoveGroupDown = "Move Group Down";
    public const string DeleteGroupItem = "Delete Group…";
    public const string MoveToGroup = "Move to Group";
    public const string DeleteTemplateGroupTitle = "Delete Group";
    public const string ApplyTemplateTitle = "Apply Template";
    public const string UseTemplateTitle = "Use Template";
    public const string MyTemplates = "My Templates";

    /// <summary>
    /// Only exactly 1 is singular, so 0 reads "0 items".
    /// </summary>
    public static string ItemCount(int count) =>
        count == 1 ? "1 item" : $"{count} items";

    /// <summary>The secondary line under a template name: item count, plus
    /// "Starter" for starter templates so they're identifiable at a glance.</summary>
    public static string Detail(int itemCount, bool isStarter) =>
        isStarter ? ItemCount(itemCount) + " · Starter" : ItemCount(itemCount);

    /// <summary>The body copy for the delete-group confirmation. Names the group
    /// and the consequence, so the user knows that deleting the arrangement
    /// does not delete their templates.</summary>
    public static string DeleteTemplateGroupMessage(string groupName) =>
        "“" + groupName + "” will be removed. Its templates move to Templates.";

    /// <summary>
    /// The count is always plural here: 1 gives "Add 1 tasks …", unlike ItemCount.
    /// </summary>
    public static string ApplyPrompt(int itemCount, string templateName) =>
        $"Add {itemCount} tasks from \"{templateName}\" to:";

    public static string AppliedTo(int count, string destination) =>
        $"Added {count} tasks to {destination}.";

    /// <summary>The confirmation after a template has been used.</summary>
    public static string UsedTemplate(string templateName) =>
        templateName + " added!";

    /// <summary>One Use Template picker section per non-empty origin, in the
    /// agreed order: Shared With Me, then My Templates, then the visible
    /// starters. Shared templates head their own section and never
    /// interleave with the user's own. The starter section is titled
    /// "Starter Templates" when My Templates is shown above it, and
    /// "Templates" otherwise.</summary>
    public static IReadOnlyList<(string Title, IReadOnlyList<TemplateListRow> Rows)>
        UseTemplateSections(
            IEnumerable<Template> sharedWithMe,
            IEnumerable<Template> mine,
            IEnumerable<Template> visibleStarters)
    {
        var sections =
            new List<(string Title, IReadOnlyList<TemplateListRow> Rows)>();

        // Shared rows are sorted by their stored order here, but Build lists them in the order
        // given. Each picker keeps its own ordering.
        var shared = InGroupOrder(sharedWithMe).Select(SharedRow).ToList();
        if (shared.Count > 0)
        {
            sections.Add((SharedWithMe, shared));
        }

        var rows = InGroupOrder(mine).Select(t => Row(t, false)).ToList();
        if (rows.Count > 0)
        {
            sections.Add((MyTemplates, rows));
        }

        // Starters keep the order passed in and are not sorted by InGroupOrder.
        var starters = visibleStarters.Select(t => Row(t, true)).ToList();
        if (starters.Count > 0)
        {
            // Without My Templates above it, the starter section is the only list of the user's
            // templates besides shared ones, so it takes the plain "Templates" title. Otherwise it
            // is "Starter Templates", regardless of the starter group's own name.
            sections.Add((rows.Count > 0 ? DefaultStarterGroupName : DefaultGroupTitle, starters));
        }

        return sections;
    }

    /// <summary>The groups in manager order (`sortOrder`, then when made, then
    /// name). Groups without an id are left out.</summary>
    public static IReadOnlyList<TemplateGroup> OrderedGroups(
        IEnumerable<TemplateGroup> groups) =>
        groups
            .Where(g => !string.IsNullOrEmpty(g.Id))
            .OrderBy(g => g.SortOrder)
            .ThenBy(g => g.CreatedAt)
            .ThenBy(g => g.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>Templates in their stored order, then when made, then name.</summary>
    public static IReadOnlyList<Template> InGroupOrder(IEnumerable<Template> templates) =>
        templates
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.CreatedAt)
            .ThenBy(t => t.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>The group a template sits under when that group is still
    /// listed, or none. A template pointing at a deleted group shows in the
    /// default list, so deleting a group never deletes templates.</summary>
    public static string? ListedGroupId(Template template, IReadOnlyCollection<string> groupIds) =>
        !string.IsNullOrEmpty(template.GroupId) && groupIds.Contains(template.GroupId)
            ? template.GroupId
            : null;

    /// <summary>A template, with its item count as the detail line and its own
    /// emoji as decoration, mirroring the project rows.</summary>
    public static TemplateListRow Row(Template template, bool isStarter) =>
        new TemplateListRow(
            template,
            ProjectAppearance.EmojiForIcon(template.Icon),
            Detail(template.Items.Count, isStarter),
            isStarter);

    /// <summary>A shared row: the usual item count, then who shared it.</summary>
    public static TemplateListRow SharedRow(Template template) =>
        new TemplateListRow(
            template,
            ProjectAppearance.EmojiForIcon(template.Icon),
            ItemCount(template.Items.Count) + " · " + SharedTemplateView.SharedBy(template.OwnerName),
            false);

    /// <summary>
    /// The picker's sections. Shared and starter sections appear only when
    /// they have rows; the default list and every custom group are always
    /// listed. The starter section takes the starter group's own name, or
    /// "Starter Templates" when it has none.
    /// </summary>
    public static IReadOnlyList<TemplateListSection> Build(
        IEnumerable<Template> sharedWithMe,
        IEnumerable<Template> visibleStarters,
        string starterGroupName,
        IEnumerable<Template> mine,
        IEnumerable<TemplateGroup> groups)
    {
        var ordered = OrderedGroups(groups);
        // Ordinal comparison, so group ids that differ only in case are distinct groups.
        var ids = ordered.Select(g => g.Id).ToHashSet(System.StringComparer.Ordinal);
        // Materialised once, because each custom group below walks the whole list again.
        var templates = mine.ToList();
        var sections = new List<TemplateListSection>();

        var shared = sharedWithMe.Select(SharedRow).ToList();
        if (shared.Count > 0)
        {
            sections.Add(new TemplateListSection(TemplateSectionKind.SharedWithMe, null, SharedWithMe, true, shared));
        }

        var starters = visibleStarters.Select(t => Row(t, true)).ToList();
        if (starters.Count > 0)
        {
            // A blank or whitespace-only starter group name falls back to the default title, and a
            // real name is shown trimmed.
            var starterName = string.IsNullOrWhiteSpace(starterGroupName)
                ? DefaultStarterGroupName
                : starterGroupName.Trim();

            sections.Add(new TemplateListSection(TemplateSectionKind.Starters, null, starterName, true, starters));
        }

        // Templates with no group, or whose group is no longer listed (deleted or without an id),
        // land here. This is what keeps a group's templates visible after the group is deleted.
        var defaultRows = InGroupOrder(templates.Where(t => ListedGroupId(t, ids) == null))
            .Select(t => Row(t, false))
            .ToList();

        // The default list is always added even when empty. Its visible flag is false when it has
        // no rows, while shared, starter and custom sections pass true.
        sections.Add(new TemplateListSection(
            TemplateSectionKind.Default,
            null,
            DefaultGroupTitle,
            defaultRows.Count > 0,
            defaultRows));

        foreach (var group in ordered)
        {
            // Each group filters the full template list, so the cost is groups × templates. A
            // template matches at most one group, because ListedGroupId returns a single id.
            var rows = InGroupOrder(templates.Where(t => ListedGroupId(t, ids) == group.Id))
                .Select(t => Row(t, false))
                .ToList();

            // Empty custom groups still get a section, so the user can move templates into them.
            sections.Add(new TemplateListSection(TemplateSectionKind.Custom, group, group.Name, true, rows));
        }

        return sections;
    }
}
