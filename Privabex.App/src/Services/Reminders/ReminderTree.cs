using Privabex.Sync.Models;

namespace Privabex.App.Services.Reminders;

/// <summary>A project as the reminder planner needs to see it.</summary>
public sealed record ReminderProject(string Id, string Name, bool IsDeleted,
    bool HideFromToday, bool IsInbox);

/// <summary>
/// One project or shared list, and the tasks on it.
/// </summary>
public sealed class ReminderTree
{
    /// <summary>The shared project id, or null for the personal list.</summary>
    public string? SharedProjectId { get; init; }

    /// <summary>The tree id used to group and clear reminders for this tree.</summary>
    public string TreeId => SharedProjectId ?? ReminderPayload.PersonalTree;

    /// <summary>The display name of the project.</summary>
    public string? Name { get; init; }

    /// <summary>The project's sharing permissions. Null for the personal list.</summary>
    public SharingPermissions? Permissions { get; init; }

    /// <summary>Whether the project has been deleted.</summary>
    public bool IsDeleted { get; init; }

    /// <summary>Whether the project is the inbox.</summary>
    public bool IsInbox { get; init; }

    /// <summary>The tasks this tree holds.</summary>
    public IReadOnlyList<TLTask> Tasks { get; init; } = Array.Empty<TLTask>();

    /// <summary>
    /// Whether the tree came from a cache entry with a real task list.
    /// </summary>
    public bool IsLoaded { get; init; } = true;
}
