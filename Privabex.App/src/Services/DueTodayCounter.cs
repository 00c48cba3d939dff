using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// How many open tasks are due today – the badge on the Today nav row. Tasks in projects set to
/// hide from Today (<see cref="Project.HideFromToday"/>) are not counted.
/// </summary>
public static class DueTodayCounter
{
    public static int Count(IEnumerable<TLTask> tasks, IEnumerable<Project> projects, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        ArgumentNullException.ThrowIfNull(projects);
        zone ??= TimeZoneInfo.Local;
        // Stays null when no project hides from Today, so the per-task lookup is skipped entirely.
        HashSet<string>? hideIds = null;
        foreach (var project in projects)
        {
            if (project.HideFromToday && !string.IsNullOrEmpty(project.Id))
            {
                (hideIds ??= new(StringComparer.Ordinal)).Add(project.Id!);
            }
        }
        // Both "now" and each due date are converted into the same zone before taking the date, so
        // a due time near midnight counts on the local calendar day, not the UTC one.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var count = 0;
        foreach (var task in tasks)
        {
            // Deleted, completed and undated tasks never count; the pattern also captures the due
            // date and project id for the checks below.
            if (task is not { IsDeleted: false, IsCompleted: false, DueDate: { } due, ProjectId: var projectId })
            {
                continue;
            }
            // A task with a null or empty project id is never excluded, even if some project hides
            // from Today.
            if (projectId?.Length > 0 && hideIds?.Contains(projectId) == true)
            {
                continue;
            }
            if (TimeZoneInfo.ConvertTime(due, zone).Date == today)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// The badge label, exactly as the Today nav row shows it: "N due today".
    /// </summary>
    public static string Label(int count) =>
        count switch
        {
            <= 0 => "Nothing due today",
            1 => "1 due today",
            _ => $"{count} due today",
        };

    /// <summary>
    /// How long until Today flips to tomorrow – the delay for the count refresh, so the badge never keeps
    /// describing a day that has passed. Never less than one second.
    /// </summary>
    public static TimeSpan UntilNextMidnight(DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var local = TimeZoneInfo.ConvertTime(now, zone);
        // Wall-clock difference to the next local midnight; near a clock change this can be an
        // hour off, which only shifts when the refresh fires.
        var delay = local.Date.AddDays(1) - local.DateTime;
        // The one-second floor keeps a refresh timer from firing with a zero delay and looping at
        // the stroke of midnight.
        return delay < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : delay;
    }
}
