using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// One template on the management list: who it stands for and how to show it.
/// </summary>
/// <remarks>
/// Carries the model rather than copies of its fields, so the id and name are always
/// read from the template itself.
/// </remarks>
public sealed record TemplateListRow(
    Template Template,
    string Emoji,
    string Detail,
    bool IsStarter)
{
    /// <summary>
    /// These read through to the held template, so a row built before an edit shows whatever that
    /// template object now holds.
    /// </summary>
    public string Id => Template.Id;
    public string Name => Template.Name;
}

/// <summary>
/// One block of the template list — a group, or a starter-set header with its rows under it.
/// </summary>
public sealed record TemplateListSection(
    TemplateSectionKind Kind,
    TemplateGroup? Group,
    string Title,
    bool ShowsHeader,
    IReadOnlyList<TemplateListRow> Rows)
{
    /// <summary>
    /// Null for any section without a group; callers must not take null to mean a particular kind.
    /// </summary>
    public string? GroupId => Group?.Id;

    /// True when the header opens a dialog on tap — the starters' and a custom group's.
    /// A plain section header is inert.
    public bool HeaderOpensDialog =>
        Kind is TemplateSectionKind.Starters or TemplateSectionKind.Custom;

    /// <summary>
    /// Only custom groups get a menu; starters open a dialog but have no menu.
    /// </summary>
    public bool HasGroupMenu => Kind == TemplateSectionKind.Custom;
}
