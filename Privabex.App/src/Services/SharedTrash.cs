using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>What the trash shows and purges for deleted tasks in shared projects, with a
/// seven-day retention.</summary>
public static class SharedTrash
{
    /// <summary>How long a deleted task in an owned tree is kept before it is purged.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    /// <summary>A shared tree as fetched: its tasks, the caller's permissions in it, and whether
    /// the caller owns it.</summary>
    public sealed record Tree(
        string TreeId,
        IReadOnlyList<TLTask> Tasks,
        SharingPermissions? Permissions,
        bool CallerOwns);

    /// <summary>The deleted tasks the trash shows. A tree the caller neither owns nor may edit is
    /// skipped, and a task that is live again locally is left out.</summary>
    public static IReadOnlyList<(TLTask Task, string TreeId)> Visible(
        IEnumerable<Tree> trees, IReadOnlySet<string> liveIds)
    {
        var rows = new List<(TLTask, string)>();
        foreach (var tree in trees)
        {
            // A tree with null permissions is still shown; only an explicit CanEdit of false hides
            // a tree the caller does not own.
            if (!tree.CallerOwns && tree.Permissions is { CanEdit: false })
                continue;
            foreach (var task in tree.Tasks)
            {
                // A task whose id is live locally has been restored, so it is not listed as
                // deleted.
                if (!task.IsDeleted || liveIds.Contains(task.Id)) continue;
                rows.Add((task, tree.TreeId));
            }
        }
        return rows;
    }

    /// <summary>The deleted tasks to purge: only in trees the caller owns, and only once they have
    /// been deleted for longer than the retention.</summary>
    public static IReadOnlyList<(string TaskId, string TreeId)> Sweep(
        DateTimeOffset now, IEnumerable<Tree> serverConfirmed)
    {
        var purge = new List<(string, string)>();
        foreach (var tree in serverConfirmed)
        {
            // Trees the caller does not own are never purged, whatever their permissions.
            if (!tree.CallerOwns) continue;
            foreach (var task in tree.Tasks)
            {
                if (!task.IsDeleted) continue;
                var deleted = task.DeletedAt;
                // A deleted task with no DeletedAt is never purged, and one deleted exactly seven
                // days ago is kept until the span exceeds Retention.
                if (deleted is { } at && now - at > Retention)
                    purge.Add((task.Id, tree.TreeId));
            }
        }
        return purge;
    }

    public static string DeleteForeverMessage(string title, string projectName)
        => $"Delete “{title}” for everyone in “{projectName}”? This can't be undone.";

    /// <summary>Puts the shared-items sentence before the undo warning; a message with none gets it
    /// at the end.</summary>
    public static string WithSharedItemsSentence(string message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The first marker found wins; both spellings are checked so either message wording gets
        // the sentence before it.
        foreach (var marker in new[] { "This cannot be undone.", "This can't be undone." })
        {
            var index = message.IndexOf(marker, StringComparison.Ordinal);
            if (index >= 0)
                return message[..index] + SharedItemsSentence + " " + message[index..];
        }
        // Trailing whitespace is trimmed so the sentence is joined by a single space.
        return message.TrimEnd() + " " + SharedItemsSentence;
    }

    public const string SharedItemsSentence = "Items from shared projects are deleted for everyone.";
}
