using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privabex.Sync.Models;

/// <summary>What a member of a shared project (or template) may do. Wire: canView, canAdd, canEdit, canComplete.</summary>
public sealed class SharingPermissions
{
    public bool CanView { get; set; }
    public bool CanAdd { get; set; }
    public bool CanEdit { get; set; }
    public bool CanComplete { get; set; }

    /// <summary>Every right, as an owner has.</summary>
    public static SharingPermissions All() => new() { CanView = true, CanAdd = true, CanEdit = true, CanComplete = true };
}

public sealed class SharedProjectMember
{
    public string UserId { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public bool IsOwner { get; set; }
    public SharingPermissions? Permissions { get; set; }
}

/// <summary>
/// A shared project's tree as the server sends it to the caller: its members, tasks, notes,
/// recent activity and the owner-set meta (name, icon, color, defaultView, kanbanColumns, ownerId,
/// memberIds, isSharedInbox, isPersonalInbox, isDeleted).
/// </summary>
public sealed class SharedProject
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? OwnerId { get; set; }
    public string? FriendshipId { get; set; }
    public bool IsSharedInbox { get; set; }
    /// <summary>The caller's rights in this tree.</summary>
    public SharingPermissions? Permissions { get; set; }
    public IReadOnlyList<SharedProjectMember> Members { get; set; } = [];
    public IReadOnlyList<TLTask> Tasks { get; set; } = [];
    public IReadOnlyList<TLNote> Notes { get; set; } = [];
    public IReadOnlyList<ActivityEvent> Activity { get; set; } = [];
    public IReadOnlyDictionary<string, JsonElement>? Meta { get; set; }

    /// <summary>The owner's shared name when the meta carries one, else the tree's own name.</summary>
    [JsonIgnore]
    public string EffectiveName =>
        Meta is not null && Meta.TryGetValue("name", out var name) && name.ValueKind == JsonValueKind.String
        && name.GetString() is { } n && !string.IsNullOrWhiteSpace(n)
            ? n
            : Name;
}
