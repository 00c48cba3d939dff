using System;
using System.Collections.Generic;
using System.Linq;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>Shared two-person inbox discovery and grouping for Today.</summary>
public static class SharedInboxes
{
    /// <summary>Native personal inbox project for the caller, or null when unavailable.</summary>
    public static Project? OwnInbox(IEnumerable<Project>? projects) =>
        projects?.FirstOrDefault(p => p is { IsPersonalInbox: true, IsDeleted: false });

    /// <summary>Project ids for every live shared two-person inbox (<c>isSharedInbox</c>).</summary>
    public static ISet<string> FriendshipInboxIds(IEnumerable<Project>? projects)
    {
        // Ordinal comparison matches the exact-id checks used elsewhere in grouping.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var project in projects ?? Array.Empty<Project>())
        {
            if (project is { IsSharedInbox: true, IsDeleted: false })
                ids.Add(project.Id);
        }

        return ids;
    }

    /// <summary>
    /// Undated, not "No date" — the Inbox section's bucket. Excludes every friendship inbox
    /// whether or not it is hidden from Today; a hidden no-date item surfaces under "No date".
    /// </summary>
    public static IReadOnlyList<TLTask> BuildInbox(
        IReadOnlyList<TLTask> all,
        TaskFilter filter,
        bool showNoDate,
        ISet<string> hiddenFromInboxProjectIds,
        IEnumerable<Project>? projects)
    {
        // Materialized once because it is enumerated by both lookups below.
        var projectList = projects?.ToList() ?? new List<Project>();
        var ownInboxId = OwnInbox(projectList)?.Id;
        var friendshipIds = FriendshipInboxIds(projectList);

        // With no-date hidden, the inbox is just projectless tasks plus the caller's own inbox,
        // dated or not.
        if (!showNoDate)
        {
            return TaskSections.ApplySort(
                TaskSections.ApplyFilter(
                    all.Where(t => !t.IsCompleted
                        && (string.IsNullOrEmpty(t.ProjectId)
                            || (ownInboxId != null
                                && string.Equals(t.ProjectId, ownInboxId, StringComparison.Ordinal)))),
                    filter),
                filter.Sort)
                .ToList();
        }

        // Projectless open tasks come first, whatever their dates, followed by the no-due-date
        // bucket.
        var regular = TaskSections.ApplySort(
            TaskSections.ApplyFilter(
                all.Where(t => !t.IsCompleted && string.IsNullOrEmpty(t.ProjectId)),
                filter),
            filter.Sort);

        var inbox = TaskSections.ApplySort(
            TaskSections.ApplyFilter(
                TaskSections.InboxNoDueDate(all, hiddenFromInboxProjectIds)
                    .Where(t => !(t.ProjectId is { Length: > 0 } pid && friendshipIds.Contains(pid))),
                filter),
            filter.Sort);

        // Both lists are sorted separately, so the combined order is not one sort across them.
        return regular.Concat(inbox).ToList();
    }

    /// <summary>
    /// One non-empty section per visible shared inbox (project order), for Today's "From &lt;Name&gt;"
    /// rows. The name comes from <see cref="FriendName"/>.
    /// </summary>
    public static IReadOnlyList<Section> FriendshipSections(
        IEnumerable<Project>? projects,
        Func<string, IReadOnlyList<TLTask>> tasksFor,
        IReadOnlyList<SharedProject>? trees,
        IReadOnlyList<Friend>? friends,
        Func<string, bool> isCaller,
        TaskFilter filter)
    {
        var sections = new List<Section>();
        // Sorted by SortOrder so sections keep the user's project order.
        foreach (var project in (projects ?? Array.Empty<Project>()).OrderBy(p => p.SortOrder))
        {
            // Deleted or Today-hidden shared inboxes are skipped before their tasks are fetched.
            if (project is not { IsSharedInbox: true } or { IsDeleted: true } or { HideFromToday: true })
                continue;

            var visible = TaskSections.ApplySort(
                TaskSections.ApplyFilter(
                    tasksFor(project.Id).Where(t => !t.IsCompleted),
                    filter),
                filter.Sort)
                .ToList();

            // Empty sections are dropped, so a friend with no open tasks gets no header.
            if (visible.Count == 0)
                continue;

            sections.Add(new Section(project.Id, FriendName(project, trees, friends, isCaller), visible));
        }

        return sections;
    }

    /// <summary>
    /// Best friend label for a shared-inbox project: the addressed friend, the paired member, the
    /// email local part, then a generic fallback.
    /// </summary>
    public static string FriendName(
        Project reference,
        IReadOnlyList<SharedProject>? trees,
        IReadOnlyList<Friend>? friends,
        Func<string, bool> isCaller)
    {
        var tree = trees?.FirstOrDefault(t => string.Equals(t.Id, reference.Id, StringComparison.Ordinal));
        // Friendship id sources in order: the project, its shared tree, then an id of the form
        // "inbox_<id>", e.g. "inbox_f42" gives "f42".
        string? friendshipId = reference.FriendshipId
            ?? tree?.FriendshipId
            ?? (reference.Id.StartsWith("inbox_", StringComparison.Ordinal)
                ? reference.Id["inbox_".Length..]
                : null);

        // With no friendship id no friend matches, even one whose id is empty.
        var friend = friends?.FirstOrDefault(f =>
            !string.IsNullOrEmpty(friendshipId)
            && string.Equals(f.Id, friendshipId, StringComparison.Ordinal));

        if (friend is { DisplayName: { Length: > 0 } name })
            return name;

        // Skips the caller and blank names so the label never shows the user themself.
        var member = tree?.Members.FirstOrDefault(m => !isCaller(m.UserId) && !string.IsNullOrWhiteSpace(m.DisplayName));
        if (member != null)
            return member.DisplayName;

        // Email is only reachable when a friend matched but had no display name.
        var localPart = friend?.Email is { } email ? DisplayNameRule.LocalPart(email) : null;
        return localPart ?? "a friend";
    }

    public sealed record Section(string ProjectId, string FriendName, IReadOnlyList<TLTask> Tasks)
    {
        /// <summary>
        /// The count is of visible open tasks after filtering, e.g. "From Sam (3)".
        /// </summary>
        public string Header => $"From {FriendName} ({Tasks.Count})";
    }
}
