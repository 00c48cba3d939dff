using System.Globalization;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

public static class TaskSections
{
    /// <summary>
    /// Hidden projects are excluded only when the task has a ProjectId. Inbox tasks always stay.
    /// </summary>
    public static IEnumerable<TLTask> Today(IEnumerable<TLTask> tasks, DateTimeOffset now, ISet<string>? hiddenProjectIds = null) =>
        tasks.Where(t => !t.IsCompleted && IsTodayOrOverdue(t, now) &&
                         !(t.ProjectId is { } pid && hiddenProjectIds is { } h && h.Contains(pid)));

    /// <summary>Tasks due after today within the next <paramref name="windowDays"/> days (dueDate only, no time yet).</summary>
    public static IEnumerable<TLTask> Upcoming(IEnumerable<TLTask> tasks, DateTimeOffset now, int windowDays, ISet<string>? hiddenProjectIds = null) =>
        tasks.Where(t => !t.IsCompleted && IsUpcoming(t, now, windowDays) &&
                         !(t.ProjectId is { } pid && hiddenProjectIds is { } h && h.Contains(pid)));

    /// <summary>
    /// A null and an empty ProjectId both count as Inbox.
    /// </summary>
    public static IEnumerable<TLTask> InboxResident(IEnumerable<TLTask> tasks) =>
        tasks.Where(t => !t.IsCompleted && string.IsNullOrEmpty(t.ProjectId));

    /// <summary>Appears under Inbox because it has a due date (it happens to live in Inbox). Browse-only.</summary>
    public static IEnumerable<TLTask> InboxNeedsFiling(IEnumerable<TLTask> tasks) =>
        InboxResident(tasks).Where(t => t.DueDate is not null);

    /// <summary>Inbox tasks with no due date at all.</summary>
    public static IEnumerable<TLTask> InboxNoDueDate(IEnumerable<TLTask> tasks, ISet<string>? hiddenFromInboxProjectIds = null) =>
        tasks.Where(t => !t.IsCompleted && t.DueDate is null &&
                         !(t.ProjectId is { Length: > 0 } pid && hiddenFromInboxProjectIds is { } h && h.Contains(pid)));

    /// <summary>
    /// The Inbox as one merged, Todoist-style list: dated inbox tasks first, then tasks with no
    /// due date. With <paramref name="showNoDate"/> false only the inbox-resident tasks are shown.
    /// The two parts are <i>not</i> duplicates — one has a due date, the other does not.
    /// </summary>
    public static IEnumerable<TLTask> Inbox(IEnumerable<TLTask> tasks, bool showNoDate = true,
        ISet<string>? hiddenFromInboxProjectIds = null) =>
        showNoDate
            ? InboxNeedsFiling(tasks).Concat(InboxNoDueDate(tasks, hiddenFromInboxProjectIds))
            : InboxResident(tasks);

    public static IEnumerable<TLTask> Completed(IEnumerable<TLTask> tasks) =>
        tasks.Where(t => t.IsCompleted).OrderByDescending(t => t.CompletedAt ?? DateTimeOffset.MinValue);

    public static IEnumerable<TLTask> ForProject(IEnumerable<TLTask> tasks, string projectId) =>
        tasks.Where(t => !t.IsCompleted && t.ProjectId == projectId);

    public static IEnumerable<TLTask> OnDay(IEnumerable<TLTask> tasks, DateTimeOffset day) =>
        tasks.Where(t => t.DueDate is { } due && due.LocalDateTime.Date == day.LocalDateTime.Date);

    /// <summary>
    /// Apply a section + filter + sort to the canonical task list.
    /// </summary>
    /// <param name="upcomingDays">
    /// For <see cref="SidebarSection.Upcoming"/> only: how many days after today are included.
    /// </param>
    public static IReadOnlyList<TLTask> Build(
        IReadOnlyList<TLTask> all,
        SidebarSection section,
        TaskFilter filter,
        DateTimeOffset now,
        int upcomingDays = Utilities.Constants.Sync.DefaultUpcomingDays,
        ISet<string>? hiddenProjectIds = null,
        bool inboxShowNoDate = true,
        ISet<string>? hiddenFromInboxProjectIds = null)
    {
        // Inbox is two segments — give it its own fixed layout rather than the sort-driven
        // "segment then due date" rule, so "Sort by None" can't merge its segments together.
        if (section == SidebarSection.Inbox && inboxShowNoDate)
        {
            // Each inbox part is filtered and sorted separately, so dated tasks stay ahead of
            // undated ones under every sort.
            var needsFiling = ApplySort(ApplyFilter(InboxNeedsFiling(all), filter), filter.Sort);
            var noDate = ApplySort(ApplyFilter(InboxNoDueDate(all, hiddenFromInboxProjectIds), filter), filter.Sort);
            return needsFiling.Concat(noDate).ToList();
        }

        if (section == SidebarSection.Upcoming)
        {
            var today = Today(all, now, hiddenProjectIds);
            var upcoming = Upcoming(all, now, upcomingDays, hiddenProjectIds);

            // Priority and Title sorts give one flat list over Today plus Upcoming, dropping the
            // per-day groups.
            if (IsFlatSort(filter.Sort))
                return ApplySort(ApplyFilter(today.Concat(upcoming), filter), filter.Sort).ToList();

            // Today first (time-sorted), then each future day as its own group in ascending order.
            var result = new List<TLTask>(ApplySort(ApplyFilter(today, filter), filter.Sort));
            // Upcoming only keeps tasks with a due date, so the null-forgiving DueDate is always
            // set here. Groups are keyed by local calendar day and ordered oldest first, and each
            // day is sorted on its own.
            foreach (var group in ApplyFilter(upcoming, filter).GroupBy(t => t.DueDate!.Value.LocalDateTime.Date).OrderBy(g => g.Key))
                result.AddRange(ApplySort(group, filter.Sort));
            return result;
        }

        IEnumerable<TLTask> scoped = section switch
        {
            SidebarSection.Today => Today(all, now, hiddenProjectIds),
            SidebarSection.Inbox => InboxResident(all),
            SidebarSection.Completed => Completed(all),
            _ => filter.IncludeCompleted ? all : all.Where(t => !t.IsCompleted),
        };

        var filtered = ApplyFilter(scoped, filter);

        // Completed list is always newest-first — don't let the user's sort (e.g. Priority) scramble it.
        return section == SidebarSection.Completed ? filtered.ToList() : ApplySort(filtered, filter.Sort).ToList();
    }

    public static IEnumerable<TLTask> ApplyFilter(IEnumerable<TLTask> tasks, TaskFilter filter)
    {
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The query is trimmed, so leading and trailing spaces never stop a match. Title and
            // Notes match case-insensitively, and a null field counts as no match.
            var q = filter.Search.Trim();
            tasks = tasks.Where(t =>
                (t.Title?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (t.Notes?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        if (filter.Priority is { } p)
            tasks = tasks.Where(t => t.Priority == p);

        if (filter.ProjectId is { } pid)
        {
            // Empty string = explicit Inbox (tasks with no project)
            tasks = pid.Length == 0 ? tasks.Where(t => string.IsNullOrEmpty(t.ProjectId)) : tasks.Where(t => t.ProjectId == pid);
        }

        return tasks;
    }

    public static IEnumerable<TLTask> ApplySort(IEnumerable<TLTask> tasks, TaskSort sort) => sort switch
    {
        TaskSort.DueDate => tasks.OrderBy(t => t.DueDate ?? DateTimeOffset.MaxValue).ThenBy(t => t.SortOrder),
        TaskSort.DueTime => tasks
            .OrderBy(t => t.DueDate is { } d ? d.LocalDateTime.Date : DateTime.MaxValue)
            .ThenBy(t => string.IsNullOrEmpty(t.DueTime) ? "\uFFFF" : t.DueTime, StringComparer.Ordinal)
            .ThenBy(t => t.SortOrder),
        TaskSort.Priority => tasks.OrderBy(t => PriorityRank(t.Priority)).ThenBy(t => t.SortOrder),
        TaskSort.Created => tasks.OrderByDescending(t => t.CreatedAt),
        TaskSort.Title => tasks.OrderBy(t => t.Title, StringComparer.OrdinalIgnoreCase),
        _ => tasks.OrderBy(t => t.SortOrder),
    };

    /// <summary>
    /// True when the user picked a sort that should replace the default Upcoming layout (Today first,
    /// then each future day as its own section). Priority and Title are flat lists with no date groups.
    /// </summary>
    public static bool IsFlatSort(TaskSort sort) => sort is TaskSort.Priority or TaskSort.Title;

    public static bool IsTodayOrOverdue(TLTask t, DateTimeOffset now)
    {
        if (t.DueDate is not { } due)
            return false;

        var dueDay = due.LocalDateTime.Date;
        var today = now.LocalDateTime.Date;
        return dueDay <= today;
    }

    public static bool IsUpcoming(TLTask t, DateTimeOffset now, int windowDays)
    {
        if (t.DueDate is not { } due)
            return false;

        var dueDay = due.LocalDateTime.Date;
        var today = now.LocalDateTime.Date;
        if (dueDay <= today)
            return false; // today is the Today segment; overdue is also shown on Today, not here
        // A negative window is clamped to zero, which leaves nothing upcoming because today is
        // already excluded. With a window of 14 and today the 1st, tasks due on the 2nd through
        // the 15th are kept.
        var last = today.AddDays(Math.Max(0, windowDays));
        return dueDay <= last;
    }

    /// <summary>"Today", "Tomorrow", or "Friday, Jan 3" for a local due date.</summary>
    public static string UpcomingDayLabel(DateTimeOffset due, DateTimeOffset now)
    {
        // Days are counted between local calendar dates rather than elapsed hours, so 23:59 today
        // to 00:01 tomorrow counts as 1 day. Past dates fall into "Today".
        var days = (due.LocalDateTime.Date - now.LocalDateTime.Date).Days;
        if (days <= 0) return "Today";
        if (days == 1) return "Tomorrow";
        if (days <= 7) return due.LocalDateTime.ToString("dddd", CultureInfo.CurrentCulture);
        return due.LocalDateTime.ToString("dddd, MMM d", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Null and unknown priorities rank last, after Medium.
    /// </summary>
    private static int PriorityRank(TaskPriority? p) => p switch
    {
        TaskPriority.Urgent => 0,
        TaskPriority.High => 1,
        TaskPriority.Medium => 2,
        _ => 3,
    };
}
