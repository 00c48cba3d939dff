using System.Globalization;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// One history section: a label (Today / Yesterday / This Week / This Month,
/// or a month heading such as "April 2026") and its completed tasks.
/// </summary>
public sealed record HistoryGroup(string Label, IReadOnlyList<TLTask> Tasks)
{
    /// <summary>Number of tasks in the group, for the section header count.</summary>
    public int Count => Tasks.Count;
}

/// <summary>
/// Date bucketing and filtering for completed-task history. Day boundaries
/// follow the device's local timezone.
/// </summary>
public static class HistoryGroups
{
    /// <summary>Bucket for tasks completed on the local "today".</summary>
    public const string Today = "Today";
    /// <summary>Bucket for tasks completed on the local "yesterday".</summary>
    public const string Yesterday = "Yesterday";
    /// <summary>Bucket for tasks completed in the last seven days (Today/Yesterday excluded).</summary>
    public const string ThisWeek = "This Week";
    /// <summary>Bucket for tasks completed in the last month (finer buckets excluded).</summary>
    public const string ThisMonth = "This Month";

    /// <summary>Empty-state headline.</summary>
    public const string Empty = "No completed tasks";

    /// <summary>Filter-chip label meaning "no project filter".</summary>
    public const string AllChip = "All";
    /// <summary>Filter-chip label for the inbox filter (tasks with no project).</summary>
    public const string InboxChip = "Inbox";

    /// <summary>
    /// The bucket label for a task completed at <paramref name="completedLocal"/>,
    /// where "Today" is <paramref name="nowLocal"/>'s calendar day. Older tasks
    /// fall through to a "MMMM yyyy" month heading in the given culture, or in
    /// <see cref="CultureInfo.CurrentCulture"/> when none is given.
    /// </summary>
    public static string Label(
        DateTime completedLocal,
        DateTime nowLocal,
        CultureInfo? culture = null)
    {
        var today = nowLocal.Date;
        if (completedLocal >= today)
        {
            return Today;
        }

        if (completedLocal >= today.AddDays(-1))
        {
            return Yesterday;
        }

        if (completedLocal >= today.AddDays(-7))
        {
            return ThisWeek;
        }

        if (completedLocal >= today.AddMonths(-1))
        {
            return ThisMonth;
        }

        var effective = culture ?? CultureInfo.CurrentCulture;
        return completedLocal.ToString("MMMM yyyy", effective);
    }

    /// <summary>
    /// Filters <paramref name="tasks"/> to non-deleted completed tasks and
    /// applies the optional project filter. It then buckets the remaining
    /// tasks into sections in <see cref="TLTask.CompletedAt"/> descending
    /// order, falling back to <see cref="TLTask.UpdatedAt"/>.
    /// <paramref name="projectFilter"/> semantics:
    /// <list type="bullet">
    /// <item><description>null: no filter; every project (and inbox).</description></item>
    /// <item><description>"": inbox only; tasks with no project.</description></item>
    /// <item><description>otherwise: only tasks whose <see cref="TLTask.ProjectId"/> matches, case-sensitive.</description></item>
    /// </list>
    /// </summary>
    public static IReadOnlyList<HistoryGroup> Build(
        IEnumerable<TLTask> tasks,
        DateTimeOffset now,
        string? projectFilter = null,
        CultureInfo? culture = null)
    {
        var nowLocal = now.LocalDateTime;

        IEnumerable<TLTask> filtered = tasks.Where(t => t.IsCompleted && !t.IsDeleted);
        if (projectFilter is not null)
        {
            filtered = projectFilter.Length == 0
                ? filtered.Where(t => string.IsNullOrEmpty(t.ProjectId))
                : filtered.Where(t =>
                    string.Equals(t.ProjectId, projectFilter, StringComparison.Ordinal));
        }

        // Order by date key descending, then by Id ascending as a stable
        // tiebreaker, so tasks with the same date keep a consistent order.
        var ordered = filtered
            .OrderByDescending(DateKey)
            .ThenBy(t => t.Id, StringComparer.Ordinal);

        var buckets = new List<(string Label, List<TLTask> Tasks)>();
        var indexByLabel = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var task in ordered)
        {
            var label = Label(DateKey(task).LocalDateTime, nowLocal, culture);
            if (!indexByLabel.TryGetValue(label, out var index))
            {
                index = buckets.Count;
                indexByLabel[label] = index;
                buckets.Add((label, []));
            }

            buckets[index].Tasks.Add(task);
        }

        return buckets
            .Select(b => new HistoryGroup(b.Label, b.Tasks))
            .ToList();
    }

    private static DateTimeOffset DateKey(TLTask task) => task.CompletedAt ?? task.UpdatedAt;
}
