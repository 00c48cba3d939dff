using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>
/// Shape of the "Use Template" sheet shared by every target: its sections of
/// template rows, the chosen template's fresh copy landing in the anchor
/// project on OK. Pure and headless — the native pages read the title and
/// cancel label and list the sections.
/// </summary>
public sealed class UseTemplateSheetModel
{
    public const string Title = "Use Template";
    public const string CancelLabel = "Cancel";

    private readonly TemplateService _templates;
    private readonly string _projectId;

    public UseTemplateSheetModel(PrivabexDataService data, TemplateService templates,
        StarterTemplateStore starters, string projectId)
    {
        // data and starters are used only here to build Sections, so they are checked but not
        // stored.
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(starters);
        _templates = templates ?? throw new ArgumentNullException(nameof(templates));
        _projectId = projectId ?? throw new ArgumentNullException(nameof(projectId));
        // Sections are computed once. Snapshot changes made while the sheet is open do not update
        // them.
        var arrangement = new TemplateArrangementService(data);
        // Sections built from the shared-with-me templates, my own templates
        // and the visible built-in starters.
        Sections = TemplateArrangement.UseTemplateSections(
            arrangement.SharedWithMe, arrangement.Mine, starters.Visible);
    }

    /// <summary>The sections to show, each carrying its own row list, so every
    /// target renders section → rows without recomputing.</summary>
    public IReadOnlyList<(string Title, IReadOnlyList<TemplateListRow> Rows)> Sections { get; }

    public bool IsEmpty => Sections.Count == 0;

    /// <summary>Copies the chosen template into the anchor project and returns
    /// the brief confirmation line for the page's toast.</summary>
    public async Task<string> ApplyAsync(Template template)
    {
        // If the apply throws, no confirmation line is returned. ConfigureAwait(true) returns to
        // the page's context for the toast.
        await _templates.ApplyAsync(template, _projectId).ConfigureAwait(true);
        return TemplateArrangement.UsedTemplate(template.Name);
    }
}
