using Privabex.Sync.Parsing;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// The `#project` autocomplete model — what list to offer and which row the
/// arrow keys have highlighted, kept pure so both can be tested.
/// </summary>
public static class ProjectTagAutocomplete
{
    /// <summary>The "make a new project by this name" row's emoji.</summary>
    public const string CreateEmoji = "➕";

    /// <summary>The rows offered while a tag is being typed: every listable
    /// project whose name contains what's typed (case-insensitive), then, when
    /// that text is non-empty but isn't already a listable project's name, a
    /// final row to create one by that name.
    ///
    /// <paramref name="canAdd"/>: when given, projects it rejects are left out
    /// of the existing-project rows. The create row is not gated by it.</summary>
    public static IReadOnlyList<ProjectTagSuggestion> Suggestions(string? query, IReadOnlyList<Project> projects, Func<Project, bool>? canAdd = null)
    {
        // Null and surrounding spaces both become empty text, which offers every listable, addable
        // project and no create row.
        var q = (query ?? string.Empty).Trim();
        var listable = ProjectListVisibility.Listable(projects);
        // Matching uses Contains, so any substring counts. For example, "ho" matches "Home" and
        // "Photos".
        var suggestions = listable
            .Where(p => canAdd?.Invoke(p) ?? true)
            .Where(p => q.Length == 0 || (p.Name ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(p => new ProjectTagSuggestion(p.Id, p.Name ?? string.Empty, ProjectAppearance.EmojiForIcon(p.Icon), false))
            .ToList();

        // Case-insensitive: no create row when the typed text already names a
        // listable project.
        var exactMatch = listable.Any(p => string.Equals(p.Name, q, StringComparison.OrdinalIgnoreCase));
        // The exact-match check runs over all listable projects, not just the ones canAdd accepts.
        // So a name the caller can't add to still suppresses the create row.
        if (q.Length > 0 && !exactMatch)
        {
            // The create row uses the trimmed text as its name. Its id is a fixed marker rather
            // than a project id, and the final true flags it as the create row.
            suggestions.Add(new ProjectTagSuggestion("__create__", q, CreateEmoji, true));
        }

        // When the create row is present it is always last, so it comes after every
        // existing-project row.
        return suggestions;
    }

    /// <summary>Clamps a highlight index to the list, so a stale index from a
    /// longer list becomes a valid row rather than an out-of-range read.</summary>
    public static int NormalizeHighlight(int highlight, int count)
        => count <= 0 ? 0 : Math.Min(Math.Max(highlight, 0), count - 1);

    /// <summary>Moves the highlight by <paramref name="delta"/> rows, wrapping at
    /// both ends.</summary>
    public static int MoveHighlight(int highlight, int delta, int count)
        => count <= 0 ? 0 : ((NormalizeHighlight(highlight, count) + delta) % count + count) % count;

    /// <summary>Removes the project <c>#tag</c> atom the grammar consumes from
    /// <paramref name="text"/> (<see cref="NLParser.StripConsumedTag"/>);
    /// <paramref name="skipping"/> passes other atoms through.</summary>
    public static string StripProjectTag(string text, IEnumerable<string>? skipping = null)
        => NLParser.StripConsumedTag(text, skipping);
}
