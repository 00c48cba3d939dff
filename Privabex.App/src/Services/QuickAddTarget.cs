using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// Which project a quick-add submit files its tasks into: an existing project
/// by id, one created on the fly by name, or the account's implicit default.
/// </summary>
public readonly record struct QuickAddTarget(QuickAddTargetKind Kind, string? ProjectId = null, string? NewProjectName = null);

/// <summary>One row in the quick-add target picker: a project (id-backed) with
/// its library emoji; the Inbox row has no id.</summary>
public sealed record QuickAddTargetOption(string? ProjectId, string Name, string Emoji)
{
    /// <summary>
    /// Only the Inbox row has no id. Every project row carries its project's id.
    /// </summary>
    public bool IsInbox => ProjectId is null;
}

/// <summary>Pure helpers for the quick-add target picker — which projects are interesting,
/// what each row shows, and how the user's typed <c>#tag</c> resolves to a target. Free of
/// services/state so it's unit-testable.</summary>
public static class QuickAddTargets
{
    /// <summary>The Inbox row's emoji.</summary>
    public const string InboxEmoji = "📥";

    /// <summary>The listable projects (<see cref="ProjectListVisibility.Listable"/>),
    /// narrowed to those <paramref name="canAdd"/> accepts when it is given.</summary>
    public static IReadOnlyList<Project> Addable(IEnumerable<Project> projects, Func<Project, bool>? canAdd)
        => ProjectListVisibility.Listable(projects)
            .Where(p => canAdd?.Invoke(p) ?? true)
            .ToList();

    /// <summary>The picker's rows, in order: the Inbox row first, then every
    /// addable project with its library emoji.</summary>
    public static IReadOnlyList<QuickAddTargetOption> PickerOptions(IEnumerable<Project> projects, Func<Project, bool>? canAdd)
    {
        // The Inbox row is always first and always present, even when no project is addable.
        var options = new List<QuickAddTargetOption> { new(null, "Inbox", InboxEmoji) };
        options.AddRange(Addable(projects, canAdd).Select(p => new QuickAddTargetOption(p.Id, p.Name ?? string.Empty, ProjectAppearance.EmojiForIcon(p.Icon))));
        return options;
    }

    /// <summary>
    /// A pin counts only when it names a project that is both listable and addable. A null or empty
    /// pin is always invalid.
    /// </summary>
    public static bool IsPinValid(string? pinnedProjectId, IEnumerable<Project> projects, Func<Project, bool>? canAdd)
        => !string.IsNullOrEmpty(pinnedProjectId) && Addable(projects, canAdd).Any(p => p.Id == pinnedProjectId);

    /// <summary>
    /// Resolves a quick-add target to submit to, given the pinned project id
    /// and the user's typed <c>#tag</c> (already stripped of its <c>#</c>).
    /// Pin wins; otherwise a case-insensitive name match against a listed
    /// project the caller can add to; a listed same-named project the caller
    /// can't add to is refused; an unknown name requests a new project.
    /// No tag resolves to <see cref="QuickAddTargetKind.Default"/>.
    /// </summary>
    public static QuickAddTarget Resolve(string? pinnedProjectId, string? tag, IEnumerable<Project> projects, Func<Project, bool>? canAdd)
    {
        // A pinned id is returned without checking it against the project list. Callers that need
        // that check use IsPinValid.
        if (!string.IsNullOrEmpty(pinnedProjectId))
            return new QuickAddTarget(QuickAddTargetKind.Project, pinnedProjectId);

        // The tag is trimmed here, so a whitespace-only tag resolves to Default rather than
        // requesting a create with a blank name.
        var name = tag?.Trim();
        if (string.IsNullOrEmpty(name))
            return new QuickAddTarget(QuickAddTargetKind.Default);

        // Every *listed* project of that name — ownership alone can't disambiguate.
        var matches = ProjectListVisibility.Listable(projects).Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        // The first addable match wins, in Listable's order. Later same-named addable projects are
        // never chosen.
        if (matches.FirstOrDefault(p => canAdd?.Invoke(p) ?? true) is { } exact) return new QuickAddTarget(QuickAddTargetKind.Project, exact.Id);
        // A listed same-named project the caller can't add to is a real
        // collision: refuse rather than request a create.
        if (matches.Count > 0)
            return new QuickAddTarget(QuickAddTargetKind.Refuse);
        // Unknown to the session: request a create by this name.
        return new QuickAddTarget(QuickAddTargetKind.Create, null, name);
    }
}
