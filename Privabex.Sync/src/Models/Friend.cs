using System.Globalization;
using System.Text.Json.Serialization;

namespace Privabex.Sync.Models;

/// <summary>A friendship as the caller sees it; Id is the friendship id.</summary>
public sealed class Friend
{
    public string Id { get; set; } = "";
    public string? UserId { get; set; }
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? FriendCode { get; set; }
    public DateTimeOffset? Since { get; set; }

    /// <summary>"Friends since Mar 4, 2026", or null when the date is unknown.</summary>
    [JsonIgnore]
    public string? FriendsSinceLabel => Since is { } since
        ? "Friends since " + since.LocalDateTime.ToString("MMM d, yyyy", CultureInfo.CurrentCulture)
        : null;
}

/// <summary>A friend request, incoming or outgoing.</summary>
public sealed class FriendRequestView
{
    public string Id { get; set; } = "";
    public string? FromUserId { get; set; }
    public string? ToUserId { get; set; }
    public string? FromDisplayName { get; set; }
    public string? FromEmail { get; set; }
    public string? ToDisplayName { get; set; }
    public string? ToEmail { get; set; }

    /// <summary>Who sent the request, for an incoming row.</summary>
    [JsonIgnore]
    public string IncomingLabel => Label(FromDisplayName, FromEmail);

    /// <summary>Who was asked, for an outgoing row.</summary>
    [JsonIgnore]
    public string OutgoingLabel => Label(ToDisplayName, ToEmail);

    private static string Label(string? name, string? email) =>
        !string.IsNullOrWhiteSpace(name) ? name.Trim()
        : !string.IsNullOrWhiteSpace(email) ? email.Trim()
        : "Someone";
}

/// <summary>The server's directory of the caller's friend requests.</summary>
public sealed class FriendRequestsView
{
    public IReadOnlyList<FriendRequestView> Incoming { get; set; } = [];
    public IReadOnlyList<FriendRequestView> Outgoing { get; set; } = [];
}
