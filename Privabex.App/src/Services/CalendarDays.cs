using System.Globalization;
using Privabex.Sync;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>One cell of the 6×7 month grid: the date it shows, and whether it belongs to the month the grid rendered.</summary>
public readonly record struct CalendarCell(DateTime Date, bool InMonth);

/// <summary>
/// Pure calculus behind the month-calendar widget — every instant is passed in — covering the grid
/// ordering, the day grouping, the labels and the new-task due date.
/// </summary>
public static class CalendarDays
{
    /// <summary>Rows in the grid — 6 weeks, so any month fits, leading and trailing days included.</summary>
    public const int Rows = 6;

    /// <summary>
    /// Seven columns, Monday first, in the same order as WeekdayHeaders.
    /// </summary>
    public const int Columns = 7;

    /// <summary>Strings the widget shows.</summary>
    public const string Today = "Today";

    public const string AddForDay = "Add a task for this day";
    public const string AddTooltip = "Add a task for this day";
    public const string ShowCompleted = "Show completed";

    /// <summary>Column headers, locale-free, starting Monday.</summary>
    public static readonly IReadOnlyList<string> WeekdayHeaders = new[] { "Mo", "Tu", "We", "Th", "Fr", "Sa", "Su" };

    /// <summary>Days from the Monday carrying <paramref name="date"/>'s week to that date itself (Monday = 0 … Sunday = 6).</summary>
    public static int DaysFromMonday(DateTime date) => ((int)date.DayOfWeek + 6) % 7;

    /// <summary>Monday 00:00 of the week containing <paramref name="date"/>.</summary>
    public static DateTime WeekStart(DateTime date) => date.Date.AddDays(-DaysFromMonday(date));

    /// <summary>
    /// <paramref name="year"/>/<paramref name="month"/>'s grid: 42 cells from the Monday on or before
    /// the 1st, row-major, Monday-first — <see cref="CalendarCell.InMonth"/> false on the leading and
    /// trailing days borrowed from the neighbouring months.
    /// </summary>
    public static IReadOnlyList<CalendarCell> MonthGrid(int year, int month)
    {
        var first = new DateTime(year, month, 1);
        // The grid starts on the Monday on or before the 1st. If the 1st is a Wednesday,
        // DaysFromMonday is 2, so the first row opens two days earlier.
        var start = WeekStart(first);
        var cells = new CalendarCell[Rows * Columns];
        for (var i = 0; i < cells.Length; i++)
        {
            var date = start.AddDays(i);
            // A cell is in the month only when both its month and its year match the ones asked
            // for.
            cells[i] = new CalendarCell(date, date.Month == month && date.Year == year);
        }
        return cells;
    }

    /// <summary>
    /// Dot overlay for a day's due tasks — completed and deleted entries are ignored, so a day with
    /// nothing but finished work shows no dots at all.
    /// Severity: <paramref name="day"/> behind <paramref name="today"/> → Overdue; ≤2 live → One;
    /// 3+ → Two.
    /// </summary>
    public static CalendarDots DotsFor(IEnumerable<TLTask> dueThatDay, DateTime day, DateTime today)
    {
        // Completed and deleted tasks are dropped first, so they never count toward the overdue
        // check or the severity.
        var live = dueThatDay.Count(t => !t.IsCompleted && !t.IsDeleted);
        if (live == 0)
        {
            return CalendarDots.None;
        }
        // A past day with any live task is Overdue whatever the count. Comparing only .Date
        // ignores the time of day.
        if (day.Date < today.Date)
        {
            return CalendarDots.Overdue;
        }
        // For example, 2 live tasks give One and 3 give Two.
        return live <= 2 ? CalendarDots.One : CalendarDots.Two;
    }

    /// <summary>The tasks due on a local calendar day — deleted entries ignored, the caller's order kept.</summary>
    public static IEnumerable<TLTask> DueOn(IEnumerable<TLTask> tasks, DateTime day) =>
        tasks.Where(t => !t.IsDeleted && t.DueDate is { } due && due.LocalDateTime.Date == day.Date);

    /// <summary>
    /// Tasks grouped by their due date's local calendar day (deleted entries ignored) — the widget
    /// builds this once per render rather than filtering the task list per cell.
    /// </summary>
    public static Dictionary<DateTime, List<TLTask>> ByDay(IEnumerable<TLTask> tasks)
    {
        var groups = new Dictionary<DateTime, List<TLTask>>();
        foreach (var task in tasks)
        {
            if (task.IsDeleted || task.DueDate is not { } due)
            {
                continue;
            }
            // Keys are local midnight dates, the same day DueOn matches. Callers must look up with
            // a .Date value, or the lookup misses.
            var day = due.LocalDateTime.Date;
            if (!groups.TryGetValue(day, out var bucket))
            {
                // The bucket is created on a day's first task, so days with no tasks have no key.
                groups[day] = bucket = new List<TLTask>();
            }
            bucket.Add(task);
        }
        return groups;
    }

    /// <summary>
    /// Panel header: "Today" / "Tomorrow" / "Yesterday", else a locale-formatted date
    /// ("Monday, May 4").
    /// </summary>
    public static string DayHeader(DateTime day, DateTime today, CultureInfo? culture = null) =>
        (day.Date - today.Date).Days switch
        {
            0 => Today,
            1 => "Tomorrow",
            -1 => "Yesterday",
            _ => day.ToString("dddd, MMMM d", culture ?? CultureInfo.CurrentCulture),
        };

    /// <summary>"1 task" / "n tasks" — the widget renders exactly this.</summary>
    public static string TaskCount(int count) => count == 1 ? "1 task" : $"{count} tasks";

    /// <summary>Header title: the month and year in the culture's form.</summary>
    public static string MonthTitle(int year, int month, CultureInfo? culture = null)
    {
        return new DateTime(year, month, 1).ToString("MMMM yyyy", culture ?? CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The due date a task created on <paramref name="day"/> gets (<see cref="DueDates.ForCalendarDay"/>).
    /// </summary>
    public static DateTimeOffset DueDateFor(DateTime day) =>
        DueDates.ForCalendarDay(day.Year, day.Month, day.Day);
}
