namespace Privabex.Sync.Models;

/// <summary>
/// A template row: name, icon and items (TemplateService's fields), plus the sharing marks set
/// when it is shared.
/// </summary>
public sealed class Template
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public List<TemplateItem> Items { get; set; } = new();
    public int SortOrder { get; set; }
    public string? GroupId { get; set; }
    public string? ProjectId { get; set; }
    public string? SharedTemplateId { get; set; }
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}

/// <summary>One line of a template. Wire: id, title, sortOrder.</summary>
public sealed class TemplateItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int SortOrder { get; set; }
}

public sealed class TemplateGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A shared template as the server sends it to the caller.</summary>
public sealed class SharedTemplateEntry
{
    public string Id { get; set; } = "";
    public bool IsOwner { get; set; }
    /// <summary>The caller's rights on the entry.</summary>
    public SharingPermissions? Permissions { get; set; }
    public SharedTemplateMeta Meta { get; set; } = new();
}

/// <summary>The shared template's state and who it is shared with.</summary>
public sealed class SharedTemplateMeta
{
    public string? Name { get; set; }
    public string? Icon { get; set; }
    public List<TemplateItem> Items { get; set; } = new();
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public List<string> MemberIds { get; set; } = new();
    public List<SharedProjectMember> Members { get; set; } = new();
}
