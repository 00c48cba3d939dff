using System.Text.Json;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>The owner's id for a shared project.</summary>
public static class SharedProjectOwner
{
    public static string? UidOf(SharedProject shared)
    {
        // The owner id first, then the member marked as owner, then the ownerId in Meta.
        if (!string.IsNullOrEmpty(shared.OwnerId)) return shared.OwnerId;
        var member = shared.Members.FirstOrDefault(m => m.IsOwner);
        if (!string.IsNullOrEmpty(member?.UserId)) return member.UserId;
        // Meta is only read when the value is a JSON string; any other kind yields null.
        return shared.Meta is { } meta && meta.TryGetValue("ownerId", out var id)
            && id.ValueKind == JsonValueKind.String
                ? id.GetString() : null;
    }
}
