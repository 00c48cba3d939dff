using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// The pure functions behind the web app's task lists — no UI or storage dependencies, so the
/// logic is unit-testable. The Today view:
/// - Overdue tasks get their own leading section.
/// - Tasks due today follow; they carry a "TODAY" header only when an Overdue section sits
///   above them, otherwise the section is plain.
/// - An optional Upcoming window adds future dates after today; otherwise future-dated tasks
///   never appear in Today at all.
/// </summary>
public static class TaskViews
{
    public const string TodayTitle = "Today";
    public const string InboxTitle = "Inbox";
    /// <summary>Future-dated pill (web "Upcoming"), not <c>DayLabel</c> weekday headers.</summary>
    public const string UpcomingPill = "Upcoming";
    /// <summary>Dateless-task pill in All Tasks (web "No Date").</summary>
    public const string NoDatePill = "No Date";
    /// <summary>Web <c>TodayFilter.tsx</c> <c>title="Filter tasks"</c> on the trigger.</summary>
    public const string FilterTooltip = "Filter tasks";
    /// <summary>Web filter popover teal chip clear (<c>Clear</c> — neutral grey).</summary>
    public const string Clear = "Clear";
    /// <summary>Web <c>Now.tsx ALL_PRIORITIES</c> when priority filter is null.</summary>
    public const string AllPriorities = "All Priorities";
    /// <summary>Web <c>Now.tsx ALL_PROJECTS</c> when project filter id is null.</summary>
    public const string AllProjects = "All Projects";
    /// <summary>
    /// Inbox sections (web Inbox.tsx): tasks sitting in the Inbox project vs tasks with no
    /// due date.
    /// </summary>
    public const string NeedsFiling = "NEEDS FILING";
    public const string NoDueDate = "NO DUE DATE";
    /// <summary>Web Today.tsx section literal "TODAY".</summary>
    public const string TodayHeader = "TODAY";
    public const string AllTasksTitle = "All Tasks";
    public const string AllTasksSearchPlaceholder = "Filter tasks...";
    public const string AllTasksEmptyTitle = "No tasks yet";
    public const string AllTasksEmptyDetail = "Tasks you create will appear here.";
    public const string ProjectEmptyTitle = "No tasks yet";
    public const string ProjectEmptyDetail = "Add a task below to get started.";

    public static string OverdueHeader(int count) => $"OVERDUE ({count})";

    /// <summary>Web Today.tsx completed-subsection header "Completed ({n})".</summary>
    public static string CompletedHeader(int count) => $"Completed ({count})";

    /// <summary>Web Now.tsx <c>SORT_LABEL</c>.</summary>
    public static string Label(TodaySort sort) => sort switch
    {
        TodaySort.DueDate => "Due Date",
        TodaySort.Priority => "Priority",
        TodaySort.DueTime => "Due Time",
        TodaySort.Title => "Title",
        _ => "Default",
    };

    /// <summary>All Tasks sort dropdown (separate enum from Today view).</summary>
    public static string Label(AllTasksSort sort) => sort switch
    {
        AllTasksSort.Priority => "Priority",
        AllTasksSort.DueDate => "Due Date",
        AllTasksSort.Title => "Title",
        AllTasksSort.Project => "Project",
        _ => "Default",
    };

    public static string Label(AllTasksStatus status) => status switch
    {
        AllTasksStatus.Overdue => "Overdue",
        AllTasksStatus.DueToday => "Due Today",
        AllTasksStatus.ThisWeek => "This Week",
        AllTasksStatus.NoDate => NoDatePill,
        _ => "All Dates",
    };

    public static string Label(AllTasksGroup group) => group switch
    {
        AllTasksGroup.ByProject => "By Project",
        AllTasksGroup.ByPriority => "By Priority",
        AllTasksGroup.ByDueDate => "By Due Date",
        _ => "Flat",
    };

    public static string PriorityLabel(TaskPriority? priority) => priority switch
    {
        TaskPriority.High => "High",
        TaskPriority.Medium => "Medium",
        TaskPriority.Low => "Low",
        _ => AllPriorities,
    };

    /// <summary>
    /// Web <c>DayLabel(dueDate)</c>: Today / Tomorrow / weekday / "weekday, Mon D", keyed off
    /// the local day relative to the caller's <paramref name="today"/>.
    /// </summary>
    public static string DayLabel(DateTime day, DateTime today, CultureInfo? culture = null)
    {
        int diff = (day.Date - today.Date).Days;
        // Past days also read "Today"; Today only passes past days here as overdue tasks, which
        // carry their own header.
        if (diff <= 0) return TodayTitle;
        if (diff == 1) return "Tomorrow";
        culture ??= CultureInfo.CurrentCulture;
        // Days 2 through 7 ahead show the bare weekday, which stays unambiguous within a week;
        // later days add month and day.
        return diff <= 7
            ? day.ToString("dddd", culture)                 // This Week — bare weekday name
            : day.ToString("dddd, MMM d", culture);         // beyond the week
    }

    /// <summary>
    /// Web Today.tsx partition/sort pipeline → labeled sections. <paramref name="filter"/> is
    /// applied before the partition (like the web filter); tasks in hidden projects are left
    /// out. The "TODAY" label only decorates a populated Overdue section above it —
    /// otherwise the sections are plain.
    /// </summary>
    public static IReadOnlyList<TaskSection> Today(
        IEnumerable<TLTask> tasks,
        DateTimeOffset now,
        bool includeUpcoming,
        int upcomingDays,
        ISet<string>? hiddenFromTodayProjectIds = null,
        TodayFilter? filter = null,
        CultureInfo? culture = null)
    {
        filter ??= new TodayFilter();
        DateTime today = now.LocalDateTime.Date;
        // Clamping matches IsVisibleInToday, so a negative window admits nothing beyond today
        // rather than reaching backward.
        DateTime windowEnd = today.AddDays(Math.Max(0, upcomingDays));
        List<TLTask> candidates = Filter(tasks, filter)
            .Where(t => !t.IsCompleted && t.DueDate is not null)
            .Where(t => t.ProjectId is not { Length: > 0 } || hiddenFromTodayProjectIds is null
                || !hiddenFromTodayProjectIds.Contains(t.ProjectId))
            .ToList();
        // Only candidates with a DueDate reach here, so DueDay's forced unwrap cannot meet a null.
        List<TLTask> overdue = candidates.Where(t => DueDay(t) < today).ToList();
        List<TLTask> dueToday = candidates.Where(t => DueDay(t) == today).ToList();

        List<TaskSection> sections = [];
        if (overdue.Count > 0)
            sections.Add(new TaskSection(OverdueHeader(overdue.Count), TaskSectionKind.Overdue, Sort(overdue, filter.Sort)));
        // The TODAY header exists only to separate today's tasks from a populated Overdue section;
        // without one the section is plain.
        if (dueToday.Count > 0)
            sections.Add(overdue.Count > 0
                ? new TaskSection(TodayHeader, TaskSectionKind.Today, Sort(dueToday, filter.Sort))
                : new TaskSection(null, TaskSectionKind.Plain, Sort(dueToday, filter.Sort)));

        if (includeUpcoming)
        {
            // Upcoming days are grouped per local day and ordered ascending, so each day becomes
            // its own section after today. Tasks past windowEnd are dropped.
            foreach (var group in candidates
                .Where(t => DueDay(t) > today && DueDay(t) <= windowEnd)
                .GroupBy(DueDay).OrderBy(g => g.Key))
                sections.Add(new TaskSection(DayLabel(group.Key, today, culture), TaskSectionKind.Day, Sort(group, filter.Sort)));
        }

        return sections;
    }

    /// <summary>Per-task predicate behind <see cref="Today"/> (exposed for tests).</summary>
    public static bool IsVisibleInToday(
        TLTask task, DateTimeOffset now, bool includeUpcoming, int upcomingDays,
        ISet<string>? hiddenFromTodayProjectIds = null, TodayFilter? filter = null)
    {
        if (task.IsCompleted || task.DueDate is null) return false;
        if (task.ProjectId is { Length: > 0 } pid && hiddenFromTodayProjectIds is not null
            && hiddenFromTodayProjectIds.Contains(pid)) return false;
        // Running the one task through Filter keeps this predicate in step with Today, which
        // filters before partitioning.
        if (filter is not null && !Filter([task], filter).Any()) return false;

        DateTime today = now.LocalDateTime.Date;
        DateTime day = DueDay(task);
        // Overdue and due-today both pass here; only future days depend on the Upcoming window.
        if (day <= today) return true;
        // A negative upcomingDays is clamped to zero, so the window ends at today and no future
        // task passes. Example: upcomingDays 3 on the 10th admits the 11th through the 13th.
        return includeUpcoming && day <= today.AddDays(Math.Max(0, upcomingDays));
    }

    /// <summary>
    /// Web Inbox.tsx behind the native bell: incomplete tasks in the Inbox project
    /// ("Needs filing") plus undated tasks, grouped by which bucket the web page
    /// renders them under.
    ///
    /// "Inbox project" means a project the caller names through <paramref name="isInboxProject"/>;
    /// tasks without a project always count as filed in the Inbox. The headers stay the web's
    /// literal "NEEDS FILING"/"NO DUE DATE" regardless of a custom project name.
    /// </summary>
    public static IReadOnlyList<TaskSection> Inbox(
        IEnumerable<TLTask> tasks,
        bool showNoDate,
        ISet<string>? hiddenFromInboxProjectIds = null,
        TodayFilter? filter = null,
        Func<string, bool>? isInboxProject = null)
    {
        filter ??= new TodayFilter();
        List<TLTask> incomplete = Filter(tasks, filter).Where(t => !t.IsCompleted).ToList();

        // A task with no project counts as filed in the Inbox; with no isInboxProject callback, no
        // named project counts.
        bool Filed(TLTask t) => t.ProjectId is not { Length: > 0 } || (isInboxProject?.Invoke(t.ProjectId) ?? false);

        // Without the No Date option the Inbox is one plain list of the tasks filed in it.
        if (!showNoDate)
        {
            // Without the No Date option the hidden-project set plays no part and undated tasks
            // outside the Inbox are left out.
            List<TLTask> filed = incomplete.Where(Filed).ToList();
            return filed.Count > 0
                ? [new TaskSection(null, TaskSectionKind.Plain, Sort(filed, filter.Sort))]
                : [];
        }

        // With it, the Inbox splits into the filed tasks and the undated tasks; undated tasks
        // outside the Inbox are left out when their project is hidden.
        List<TLTask> needsFiling = incomplete
            .Where(t => Filed(t) && (hiddenFromInboxProjectIds is null
                || t.ProjectId is not { Length: > 0 } || !hiddenFromInboxProjectIds.Contains(t.ProjectId!)))
            .ToList();
        // A task can land in both sections when it is filed and undated, so the badge counts it
        // twice. Hidden projects only exclude undated tasks outside the Inbox.
        List<TLTask> noDueDate = incomplete
            .Where(t => t.DueDate is null && (Filed(t) || hiddenFromInboxProjectIds is null
                || !hiddenFromInboxProjectIds.Contains(t.ProjectId!)))
            .ToList();

        List<TaskSection> sections = [];
        if (needsFiling.Count > 0)
            sections.Add(new TaskSection(NeedsFiling, TaskSectionKind.Inbox, Sort(needsFiling, filter.Sort)));
        if (noDueDate.Count > 0)
            sections.Add(new TaskSection(NoDueDate, TaskSectionKind.Inbox, Sort(noDueDate, filter.Sort)));
        return sections;
    }

    /// <summary>The blue bell badge = everything the Inbox view shows (web SIDEBAR_SMART badgeFor inbox/noDueDate; bell is the Inbox, not Today).</summary>
    public static int InboxBadge(IEnumerable<TLTask> tasks, bool showNoDate, ISet<string>? hiddenFromInboxProjectIds = null, Func<string, bool>? isInboxProject = null) =>
        Inbox(tasks, showNoDate, hiddenFromInboxProjectIds, isInboxProject: isInboxProject).Sum(s => s.Tasks.Count);

    /// <summary>
    /// Web All Tasks page (<c>Now.tsx</c> <c>flatTasks</c> / ungroupedGroups / sorted): search
    /// and filters across every non-completed task, grouped by project / priority / due
    /// bucket, and a separate completed list (same sort, search applied).
    /// </summary>
    public static AllTasksResult AllTasks(
        IEnumerable<TLTask> tasks,
        AllTasksFilter filter,
        DateTimeOffset now,
        Func<string, string> projectName)
    {
        // Reusing a list when the caller passes one avoids re-enumerating the source for both the
        // active and completed passes.
        IReadOnlyList<TLTask> all = tasks as IReadOnlyList<TLTask> ?? tasks.ToList();
        DateTime today = now.LocalDateTime.Date;
        DateTime weekEnd = today.AddDays(7);

        IEnumerable<TLTask> Search(IEnumerable<TLTask> source) =>
            string.IsNullOrEmpty(filter.Search)
                ? source
                : source.Where(t => (t.Title?.Contains(filter.Search!, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (t.Notes?.Contains(filter.Search!, StringComparison.OrdinalIgnoreCase) ?? false));
        // This sort has no tiebreakers, so LINQ's stable ordering keeps the incoming order among
        // equal keys.
        IEnumerable<TLTask> Sort(IEnumerable<TLTask> source) => filter.Sort switch
        {
            AllTasksSort.Priority => source.OrderBy(t => PriorityRank(t.Priority)),
            AllTasksSort.DueDate => source.OrderBy(t => t.DueDate ?? DateTimeOffset.MaxValue),
            AllTasksSort.Title => source.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase),
            AllTasksSort.Project => source.OrderBy(
                t => t.ProjectId is { Length: > 0 } pid ? projectName(pid) ?? "" : "",
                StringComparer.CurrentCultureIgnoreCase),
            _ => source.OrderByDescending(t => t.CreatedAt),
        };

        IEnumerable<TLTask> active = Search(all.Where(t => !t.IsCompleted));
        if (filter.Priority is { } priority) active = active.Where(t => t.Priority == priority);
        // An empty project id means "tasks with no project"; null means no project filter at all.
        if (filter.ProjectId is { } project)
            active = project.Length == 0
                ? active.Where(t => string.IsNullOrEmpty(t.ProjectId))
                : active.Where(t => string.Equals(t.ProjectId, project, StringComparison.Ordinal));
        active = filter.Status switch
        {
            AllTasksStatus.Overdue => active.Where(t => t.DueDate is not null && DueDay(t) < today),
            AllTasksStatus.DueToday => active.Where(t => t.DueDate is not null && DueDay(t) == today),
            AllTasksStatus.ThisWeek => active.Where(t => t.DueDate is not null && DueDay(t) >= today && DueDay(t) < weekEnd),
            AllTasksStatus.NoDate => active.Where(t => t.DueDate is null),
            _ => active,
        };

        List<TLTask> ordered = Sort(active).ToList();
        // Completed tasks get only the search; priority, project and status filters apply to
        // active tasks alone.
        List<TLTask> completed = Sort(Search(all.Where(t => t.IsCompleted))).ToList();

        List<TaskSection> sections = [];
        void AddIfAny(string header, IEnumerable<TLTask> group)
        {
            List<TLTask> list = group.ToList();
            if (list.Count > 0) sections.Add(new TaskSection(header, TaskSectionKind.Group, list));
        }
        switch (filter.Group)
        {
            case AllTasksGroup.ByProject:
                // Tasks without a project, or whose project name comes back null, group under the
                // Inbox title; groups are ordered by name, so two projects with the same name
                // merge.
                foreach (var g in ordered
                    .GroupBy(t => t.ProjectId is { Length: > 0 } pid ? projectName(pid) ?? InboxTitle : InboxTitle)
                    .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
                    sections.Add(new TaskSection(g.Key, TaskSectionKind.Group, g.ToList()));
                break;
            case AllTasksGroup.ByPriority:
                // Grouping filters the already sorted list, so each group keeps the chosen sort
                // order. Empty groups are skipped.
                AddIfAny("High Priority", ordered.Where(t => t.Priority == TaskPriority.High));
                AddIfAny("Medium Priority", ordered.Where(t => t.Priority == TaskPriority.Medium));
                AddIfAny("Low Priority", ordered.Where(t => t.Priority == TaskPriority.Low));
                AddIfAny("No Priority", ordered.Where(t => t.Priority is null));
                break;
            case AllTasksGroup.ByDueDate:
                AddIfAny("Overdue", ordered.Where(t => t.DueDate is not null && DueDay(t) < today));
                AddIfAny(TodayTitle, ordered.Where(t => t.DueDate is not null && DueDay(t) == today));
                // Today is excluded here because it has its own group; the ranges do not overlap,
                // so each dated task appears once.
                AddIfAny("This Week", ordered.Where(t => t.DueDate is not null && DueDay(t) > today && DueDay(t) < weekEnd));
                AddIfAny("Later", ordered.Where(t => t.DueDate is not null && DueDay(t) >= weekEnd));
                AddIfAny(NoDatePill, ordered.Where(t => t.DueDate is null));
                break;
            default:
                if (ordered.Count > 0) sections.Add(new TaskSection(null, TaskSectionKind.Plain, ordered));
                break;
        }
        return new AllTasksResult(sections, completed, ordered.Count, completed.Count);
    }

    // ---- Project detail sorting (web ProjectView.tsx) ----

    /// <summary>Project sort dropdown (web ProjectView's own order list: manual/due/priority/title/created).</summary>
    public enum ProjectSort { Manual, DueDate, Priority, Title, Created }

    /// <summary>Web ProjectView.tsx sortLabel().</summary>
    public static string Label(ProjectSort sort) => sort switch
    {
        ProjectSort.DueDate => "Due Date",
        ProjectSort.Priority => "Priority",
        ProjectSort.Title => "Title",
        ProjectSort.Created => "Created",
        _ => "Manual",
    };

    /// <summary>
    /// Web ProjectView.tsx <c>applyProjectSort</c>: all options are client sorts.
    /// Priority/due sorts fall back to sort order; title is case-insensitive. The priority
    /// chip is applied here too (web filterChips project field).
    /// </summary>
    public static IReadOnlyList<TLTask> ProjectTasks(
        IEnumerable<TLTask> projectTasks, ProjectSort sort, TaskPriority? priority = null)
    {
        IEnumerable<TLTask> active = projectTasks.Where(t => !t.IsCompleted);
        if (priority is { } p) active = active.Where(t => t.Priority == p);
        // Title and Created have no tiebreaker, so equal keys keep the input order.
        IOrderedEnumerable<TLTask> ordered = sort switch
        {
            ProjectSort.DueDate => active.OrderBy(t => t.DueDate ?? DateTimeOffset.MaxValue).ThenBy(t => t.SortOrder),
            ProjectSort.Priority => active.OrderBy(t => PriorityRank(t.Priority)).ThenBy(t => t.SortOrder),
            ProjectSort.Title => active.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase),
            ProjectSort.Created => active.OrderByDescending(t => t.CreatedAt),
            _ => ManualOrdered(active),
        };
        return ordered.ToList();
    }

    /// <summary>Web ProjectView.tsx compareManual(): sort_order → createdAt → id.</summary>
    public static IOrderedEnumerable<TLTask> ManualOrdered(IEnumerable<TLTask> tasks) =>
        tasks.OrderBy(t => t.SortOrder)
            .ThenBy(t => t.CreatedAt)
            .ThenBy(t => t.Id, StringComparer.Ordinal);

    /// <summary>Web ProjectView.tsx completed section rule: completedAt desc, then id.</summary>
    public static IReadOnlyList<TLTask> ProjectCompleted(IEnumerable<TLTask> projectTasks) =>
        projectTasks.Where(t => t.IsCompleted)
            .OrderByDescending(t => t.CompletedAt ?? DateTimeOffset.MinValue)
            .ThenBy(t => t.Id, StringComparer.Ordinal)
            .ToList();

    // ---- Filter predicate + sort (web Now.tsx filterTasks / sortTasks) ----

    /// <summary>Search (title OR notes substring, case-insensitive) + priority + project filters.</summary>
    public static IEnumerable<TLTask> Filter(IEnumerable<TLTask> tasks, TodayFilter filter)
    {
        // A whitespace-only search is ignored, and the query is trimmed before matching; AllTasks'
        // own search does neither.
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            string q = filter.Search.Trim();
            tasks = tasks.Where(t => (t.Title?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                                  || (t.Notes?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        if (filter.Priority is { } priority) tasks = tasks.Where(t => t.Priority == priority);
        // As in AllTasks, an empty project id selects tasks with no project, treating null and
        // empty task project ids alike.
        if (filter.ProjectId is { } project)
            tasks = project.Length == 0
                ? tasks.Where(t => string.IsNullOrEmpty(t.ProjectId))
                : tasks.Where(t => string.Equals(t.ProjectId, project, StringComparison.Ordinal));
        return tasks;
    }

    /// <summary>
    /// Web sortTasks. Default orders by due day (undated last); Priority and Title keep the
    /// due day as their tiebreaker; no-priority items rank last. DueTime leaves the leading
    /// key flat, so the order comes from the due time. Remaining ties break by due time,
    /// sort order, then CreatedAt ascending.
    /// </summary>
    public static IReadOnlyList<TLTask> Sort(IEnumerable<TLTask> tasks, TodaySort sort)
    {
        IOrderedEnumerable<TLTask> ordered = sort switch
        {
            TodaySort.Priority => tasks.OrderBy(t => PriorityRank(t.Priority)).ThenBy(DueDayKey),
            TodaySort.Title => tasks.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ThenBy(DueDayKey),
            TodaySort.DueTime => tasks.OrderBy(_ => 0),
            _ => tasks.OrderBy(DueDayKey),
        };
        // Due time is the first key shared by every sort, so under DueTime it decides the order
        // outright. Example: 09:00 sorts before 14:30 before an untimed task, and equal keys fall
        // to SortOrder and then CreatedAt.
        return ordered.ThenBy(t => TimeKey(t.DueTime), StringComparer.Ordinal)
            .ThenBy(t => t.SortOrder)
            .ThenBy(t => t.CreatedAt)
            .ToList();
    }

    /// <summary>High → Medium → Low, then no priority last.</summary>
    public static int PriorityRank(TaskPriority? priority) => priority switch
    {
        TaskPriority.High => 0,
        TaskPriority.Medium => 1,
        TaskPriority.Low => 2,
        _ => 99,
    };

    /// <summary>Local-day proxy for web <c>dueDayKey</c> (midnight can't be stored).</summary>
    public static DateTime DueDay(TLTask task) => task.DueDate!.Value.LocalDateTime.Date;

    /// <summary>
    /// Undated tasks get DateTime.MaxValue so they sort after every dated day instead of throwing
    /// on the missing DueDate.
    /// </summary>
    private static DateTime DueDayKey(TLTask task) => task.DueDate?.LocalDateTime.Date ?? DateTime.MaxValue;

    /// <summary>"HH:mm" keys sort lexicographically; a null/empty time sorts last (web forward string compare).</summary>
    private static string TimeKey(string? dueTime) => TimeFormat.Normalize(dueTime) ?? "\uFFFF";
}
