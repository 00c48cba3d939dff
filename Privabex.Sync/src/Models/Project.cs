namespace Privabex.Sync.Models;

/// <summary>A project's default view. Wire: "list" | "kanban".</summary>
public enum ProjectViewMode
{
    List,
    Kanban,
}

/// <summary>
/// A project row. Its own fields are ProjectService's editable set; a shared project's row carries
/// only the per-member fields (sortOrder, groupId, hideFromToday, hideFromInbox) and the sharing
/// marks, while name, icon, colour, view and columns come from the shared record's meta.
/// </summary>
public sealed class Project
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public int SortOrder { get; set; }
    public ProjectViewMode DefaultView { get; set; }
    public List<string> KanbanColumns { get; set; } = new();
    public bool HideFromToday { get; set; }
    public bool HideFromInbox { get; set; }
    public string? GroupId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public bool IsShared { get; set; }
    public string? SharedProjectId { get; set; }
    public bool IsPersonalInbox { get; set; }
    public bool IsSharedInbox { get; set; }
    public string? FriendshipId { get; set; }
    public string? OwnerId { get; set; }
    public bool? AmOwner { get; set; }
    public SharingPermissions? MyPermissions { get; set; }
}

public sealed class ProjectGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
