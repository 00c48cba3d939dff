using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// One <c>userTasks</c> row reduced to the fields Privabex's stats use. Feed
/// <see cref="StatsFigures.Compute"/> every live (non-deleted) task — including today's completions
/// and shared tasks.
/// </summary>
/// <param name="IsCompleted">Whether the task has been completed.</param>
/// <param name="CompletedAt">When it was completed; <see langword="null"/> if it is not.</param>
/// <param name="CompletedBy">Who completed it — a friend's id for a shared task.</param>
/// <param name="CreatedAt">When the task was created.</param>
/// <param name="CreatedBy">Who created the task — a friend's id for a shared one.</param>
/// <param name="DueDate">Due date; <see langword="null"/> if none.</param>
/// <param name="ProjectId">Owning project id (for hidden-project filtering).</param>
/// <param name="IsShared">Whether the task is shared with friends.</param>
public sealed record StatsTask(
    bool IsCompleted,
    DateTimeOffset? CompletedAt,
    string CompletedBy,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    DateTimeOffset? DueDate,
    string ProjectId,
    bool IsShared);

/// <summary>The figures the Privabex Stats page shows, with the labels the page shows them under.</summary>
/// <remarks>
/// <para><b>Label parity is a contract.</b> The card groups are <c>Today</c>, <c>This Week</c>,
/// <c>This Month</c>, <c>Streak</c> and <c>All Time</c>, and every group
/// shows a <c>Completed</c> label. Adding a label is
/// fine; renaming one, or reusing it for a different number, is a parity break.</para>
/// <para>These properties hold only raw numbers; the page renders them under the fixed labels in the
/// constants below.</para>
/// </remarks>
public sealed class StatsFigures
{
    /// <summary>The page title.</summary>
    public const string PageTitle = "Stats";

    /// <summary>Card-group title "Today".</summary>
    public const string TodaySection = "Today";

    /// <summary>Card-group title "This Week".</summary>
    public const string WeekSection = "This Week";

    /// <summary>Card-group title "This Month".</summary>
    public const string MonthSection = "This Month";

    /// <summary>Card-group title "Streak".</summary>
    public const string StreakSection = "Streak";

    /// <summary>Card-group title "All Time".</summary>
    public const string AllTimeSection = "All Time";

    /// <summary>Card label "Completed".</summary>
    public const string Completed = "Completed";

    /// <summary>Card label "Remaining".</summary>
    public const string Remaining = "Remaining";

    /// <summary>Card label "Completion Rate".</summary>
    public const string CompletionRate = "Completion Rate";

    /// <summary>Card label "Created".</summary>
    public const string Created = "Created";

    /// <summary>Card label "Longest Streak".</summary>
    public const string LongestStreak = "Longest Streak";

    /// <summary>Card label "Started".</summary>
    public const string Started = "Started";

    /// <summary>Card label "Tasks Completed".</summary>
    public const string TasksCompleted = "Tasks Completed";

    /// <summary>Card label "Tasks Created".</summary>
    public const string TasksCreated = "Tasks Created";

    /// <summary>Card label "Projects".</summary>
    public const string Projects = "Projects";

    /// <summary>Tasks completed today (a shared task counts only when the user completed it).</summary>
    public int TodayCompleted { get; init; }

    /// <summary>Still open and due today or earlier (by <c>DueDate</c>), outside hidden projects.</summary>
    public int TodayRemaining { get; init; }

    /// <summary>"Completed" in the <b>This Week</b> group — tasks completed since the start of the current Mon–Sun week.</summary>
    public int WeekCompleted { get; init; }

    /// <summary>Completion rate (0–100) for the week: the week's completions against those plus the open tasks due this week.</summary>
    public int WeekRate { get; init; }

    /// <summary>"Completed" in the <b>This Month</b> group — the month's completions (max of counter and derived).</summary>
    public int MonthCompleted { get; init; }

    /// <summary>"Created" in the This Month group — the month's creations (max of counter and derived).</summary>
    public int MonthCreated { get; init; }

    /// <summary>Completion rate (0–100) for the month: the month's completions against those plus the open tasks due this month.</summary>
    public int MonthRate { get; init; }

    /// <summary>The streak the page shows: the current streak, but 0 once it has been idle ≥2 calendar days.</summary>
    public int ShownStreak { get; init; }

    /// <summary>The longest streak ever, in days.</summary>
    public int LongestStreakDays { get; init; }

    /// <summary>The date the current streak started, formatted for display, or <c>null</c> when there is none.</summary>
    public string? StartedLabel { get; init; }

    /// <summary>"Tasks Completed" in the <b>All Time</b> group — all-time completed tasks on the account.</summary>
    public int AllTimeCompleted { get; init; }

    /// <summary>"Tasks Created" in the All Time group — all-time created tasks on the account.</summary>
    public int AllTimeCreated { get; init; }

    /// <summary>"Projects" — the number of projects on the account as passed in.</summary>
    public int ProjectCount { get; init; }

    /// <summary>The week completion rate formatted as a percentage, e.g. <c>"63%"</c>.</summary>
    public string WeekRateLabel => Percent(WeekRate);

    /// <summary>The month completion rate formatted as a percentage, e.g. <c>"63%"</c> (This Month).</summary>
    public string MonthRateLabel => Percent(MonthRate);

    /// <summary>The shown streak's noun: <c>"day"</c> for 1, <c>"days"</c> otherwise.</summary>
    public string StreakDayWord => StreakRules.DayWord(ShownStreak);

    /// <summary>The longest streak's noun phrase: <c>"1 day"</c> / <c>"12 days"</c>.</summary>
    public string LongestStreakLabel => $"{LongestStreakDays} {StreakRules.DayWord(LongestStreakDays)}";

    /// <summary>Formats a 0..100 rate as an invariant-culture percentage, e.g. <c>"63%"</c>.</summary>
    /// <param name="rate">The rate, 0..100.</param>
    /// <returns>The percentage text.</returns>
    public static string Percent(int rate) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{rate}%");

    /// <summary>
    /// Computes the figures from the account's <c>userTasks</c> (live rows, any owner, including
    /// today's completions and shared tasks) plus <c>stats</c>/<c>streak</c> and the device clock
    /// bucketed in <paramref name="zone"/>.
    /// </summary>
    /// <param name="tasks">Every live task — any owner, including shared tasks and today.</param>
    /// <param name="stats">The <c>stats</c> counter doc, or <c>null</c> if none exists yet.</param>
    /// <param name="streak">The <c>streak</c> doc, or <c>null</c> if there is none.</param>
    /// <param name="now">The current instant (<c>DateTimeOffset.UtcNow</c> in production).</param>
    /// <param name="zone">The device time zone for day/week/month boundaries; <c>null</c> → local.</param>
    /// <param name="myIds">The signed-in user's ids — who counts for themselves on shared tasks.</param>
    /// <param name="hiddenFromTodayProjectIds">
    /// Projects whose tasks leave the <b>Remaining</b> count; <c>null</c> → none.
    /// </param>
    /// <param name="projectCount">The number of projects on the account; shown as "Projects".</param>
    /// <param name="culture">An explicit format culture for the streak's started date; <c>null</c> → <see cref="StreakRules.StartedLabel(StreakData,System.Globalization.CultureInfo)"/>'s default.</param>
    /// <returns>The figures ready to render under the fixed labels.</returns>
    public static StatsFigures Compute(
        IEnumerable<StatsTask> tasks,
        StatsData? stats,
        StreakData? streak,
        DateTimeOffset now,
        TimeZoneInfo? zone,
        IReadOnlyCollection<string> myIds,
        ISet<string>? hiddenFromTodayProjectIds = null,
        int projectCount = 0,
        System.Globalization.CultureInfo? culture = null)
    {
        // Converts an instant to wall-clock time in the given zone, or in the device zone when
        // none is given. Every day, week and month boundary below goes through this, so a task is
        // bucketed the same way wherever it is compared.
        static DateTime Day(DateTimeOffset moment, TimeZoneInfo? tz) =>
            tz is null ? moment.LocalDateTime : TimeZoneInfo.ConvertTime(moment, tz).DateTime;

        // All windows start from this date at midnight. A completion at 23:30 UTC can fall on the
        // next local day, so the UTC date is never used.
        var today = Day(now, zone).Date;                  // device-local calendar date
        // WeekStart is taken as Monday, so the week window runs from Monday through Sunday;
        // weekEnd is exclusive.
        var weekStart = CalendarDays.WeekStart(today);    // Monday
        var weekEnd = weekStart.AddDays(7);
        // The month window is half-open, from the 1st up to the 1st of the next month. AddMonths
        // handles December rolling over to January of the next year.
        var monthStart = new DateTime(today.Year, today.Month, 1);   // device-local 1st
        var monthEnd = monthStart.AddMonths(1);

        // The list is materialised once because it is enumerated several times below. This also
        // stops a lazy query from running again on each count.
        var list = tasks as IReadOnlyList<StatsTask> ?? tasks.ToList();

        // A shared task counts only when one of the user's ids is the actor.
        bool MineAfterShared(string actor, bool shared) =>
            !shared || (!string.IsNullOrEmpty(actor) && myIds.Contains(actor, StringComparer.Ordinal));
        // A completion needs both the flag and a stamp. A row marked completed with no CompletedAt
        // is left out of every completion count, because it cannot be placed in a day.
        bool Mine(StatsTask t) => t is { IsCompleted: true, CompletedAt: not null } && MineAfterShared(t.CompletedBy, t.IsShared);
        DateTime CDay(StatsTask t) => Day(t.CompletedAt!.Value, zone);

        // These are completion moments in the device zone, not dates. Comparing them with >=
        // against midnight still places each one in the right window.
        var completes = list.Where(Mine).Select(CDay).ToList();

        // The windows are cumulative from their start with no upper bound. A completion stamped in
        // the future, for example from clock skew on another device, still counts in today, week
        // and month.
        var todayCount = completes.Count(c => c >= today);
        var weekCount = completes.Count(c => c >= weekStart);
        var monthDerived = completes.Count(c => c >= monthStart);

        // Creations use the same shared-task rule as completions, with CreatedBy as the actor, and
        // are counted from the start of the month onward.
        bool MineCreated(StatsTask t) => MineAfterShared(t.CreatedBy, t.IsShared) && Day(t.CreatedAt, zone) >= monthStart;

        // Open-in-week / open-in-month are by DueDate.
        DateTime? DueDay(StatsTask t) => t.DueDate is { } due ? Day(due, zone).Date : null;
        // Only open tasks due in the window make up the rate's denominator. An open task with no
        // due date is never counted.
        bool OpenInWeek(StatsTask t) => !t.IsCompleted && DueDay(t) is { } weekDueDay && weekDueDay >= weekStart && weekDueDay < weekEnd;
        bool OpenInMonth(StatsTask t) => !t.IsCompleted && DueDay(t) is { } mDue && mDue >= monthStart && mDue < monthEnd;

        // Remaining covers overdue tasks as well as those due today. A task leaves this count only
        // when its non-empty ProjectId is in the hidden set. A null set hides nothing.
        bool OpenDue(StatsTask t) => !t.IsCompleted && DueDay(t) is { } dueDay && dueDay <= today && !(t.ProjectId is { Length: > 0 } pid && hiddenFromTodayProjectIds is { } hidden && hidden.Contains(pid));

        var monthCreatedDerived = list.Count(MineCreated);
        var monthOpenDue = list.Count(OpenInMonth);
        var weekOpenDue = list.Count(OpenInWeek);
        var remainingToday = list.Count(OpenDue);

        // Counter floor for This Month: the recorded counter survives local purges, so take its max with
        // the derived count.
        var monthCompleted = Math.Max(stats?.Counter(StatsIncrements.MonthCompletedField(today)) ?? 0, monthDerived);
        var monthCreated = Math.Max(stats?.Counter(StatsIncrements.MonthCreatedField(today)) ?? 0, monthCreatedDerived);

        return new StatsFigures
        {
            TodayCompleted = todayCount,
            TodayRemaining = remainingToday,
            WeekCompleted = weekCount,
            WeekRate = Rate(weekCount, weekOpenDue),
            MonthCompleted = monthCompleted,
            MonthCreated = monthCreated,
            MonthRate = Rate(monthCompleted, monthOpenDue),
            ShownStreak = StreakRules.Shown(streak, today),
            LongestStreakDays = Math.Max(0, streak?.LongestStreak ?? 0),
            StartedLabel = StreakRules.StartedLabel(streak, culture),
            // All Time reads the stats counters directly.
            AllTimeCompleted = Math.Max(0, stats?.TotalTasksCompleted ?? 0),
            AllTimeCreated = Math.Max(0, stats?.TotalTasksCreated ?? 0),
            ProjectCount = Math.Max(0, projectCount),
        };
    }

    /// <summary>The completion rate: the percentage of tasks done, 0..100.</summary>
    /// <param name="completed">Tasks completed (numerator).</param>
    /// <param name="openDue">Still-open tasks due in the window; <c>completed + openDue</c> is the <b>denominator</b>.</param>
    /// <returns>0..100; 0 when there are no tasks.</returns>
    public static int Rate(int completed, int openDue)
    {
        // Negative inputs are treated as 0, so a corrupt counter cannot push the rate below 0.
        completed = Math.Max(0, completed);
        openDue = Math.Max(0, openDue);
        // The sum is done in long so that two int.MaxValue inputs cannot overflow.
        var union = (long)completed + openDue;
        // Example: 5 completed and 3 open gives 62.5, which rounds away from zero to 63. The clamp
        // keeps the result within 0..100.
        return union == 0 ? 0 : Math.Clamp((int)Math.Round(completed * 100.0 / union, MidpointRounding.AwayFromZero), 0, 100);
    }
}
