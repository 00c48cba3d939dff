using System.Collections.Generic;
using System.Linq;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>The avatar badges a shared row shows for its assignees.</summary>
public static class AssigneeBadges
{
    /// <summary>
    /// With five assignees the row shows three initials and "+2".
    /// </summary>
    public const int MaxInitials = 3;

    /// <summary>
    /// The badges a shared row shows, capped at <see cref="MaxInitials"/> with a "+N" remainder.
    /// </summary>
    public static IReadOnlyList<string> For(TLTask task)
    {
        var names = Names(task);
        if (names.Count == 0) return System.Array.Empty<string>();

        // Names are taken in assignee-id order, so the same assignees always yield the same
        // badges.
        var badges = names.Take(MaxInitials).Select(Initial).ToList();
        if (names.Count > MaxInitials)
            badges.Add($"+{names.Count - MaxInitials}");
        return badges;
    }

    /// <summary>
    /// The names a shared row shows, resolved from the task's denormalised assignee names;
    /// "Someone" where a name is missing.
    /// </summary>
    public static IReadOnlyList<string> Names(TLTask task)
    {
        // Duplicate ids are not merged; each one yields its own name.
        if (task.AssigneeIds is not { Count: > 0 } ids) return System.Array.Empty<string>();
        // A missing or blank denormalised name shows as "Someone", so the count always matches the
        // assignee ids.
        return ids.Select(id =>
            task.AssigneeNames is { } names && names.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name)
                ? name.Trim()
                : "Someone"
        ).ToList();
    }

    /// <summary>The tooltip's line: who a task is assigned to, for the hover on a shared row.</summary>
    public static string? Summary(TLTask task)
    {
        var names = Names(task);
        return names.Count == 0 ? null : "Assigned to " + string.Join(", ", names);
    }


    /// <summary>First letter of a name, as a badge caption; "?" when the name has none.</summary>
    public static string Initial(string name)
    {
        // Runes, not chars, so a letter outside the basic plane is not split; leading symbols such
        // as "@" or "(" are skipped.
        foreach (var r in name.EnumerateRunes())
        {
            if (System.Text.Rune.IsLetterOrDigit(r))
                return r.ToString().ToUpperInvariant();
        }
        return "?";
    }
}
