using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// Backstops on project sizes — bounds so a project cannot grow large enough to upset the
/// app. Pure functions.
/// </summary>
public static class ProjectLimits
{
    /// <summary>Longest a project name is allowed, in characters.</summary>
    public const int MaxNameLength = 1000;

    /// <summary>Most columns a project may have.</summary>
    public const int MaxColumns = 50;

    /// <summary>The note shown when the Add column button is disabled at the limit.</summary>
    public const string MaxColumnsHint = "You can have up to 50 columns.";

    /// <summary>
    /// Trims a typed project name to its limit. A current name already longer than the
    /// limit raises the limit to its own length, so it is not cut short by a rename.
    /// </summary>
    public static string LimitName(string? typed, string? current)
    {
        var text = typed ?? "";
        // A current name of 1200 characters lets a rename keep up to 1200; with no current name
        // the limit stays 1000.
        var limit = Math.Max(MaxNameLength, current?.Length ?? 0);
        // Only the end of the typed text is cut; a text within the limit comes back unchanged.
        return text.Length > limit ? text[..limit] : text;
    }

    /// <summary>Whether another column can be added.</summary>
    public static bool CanAddColumn(int columns) => columns < MaxColumns;
}
