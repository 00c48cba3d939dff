using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// A live task together with the shared project it belongs to, kept separate from <see cref="TLTask"/>.
/// <see cref="SharedProjectId"/> is null for the user's own tasks.
/// </summary>
public sealed record TaskLocation(TLTask Task, string? SharedProjectId)
{
    /// <summary>
    /// Only a null SharedProjectId means personal; an empty string still counts as shared.
    /// </summary>
    public bool IsShared => SharedProjectId is not null;
}
