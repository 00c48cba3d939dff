using System.Globalization;
using System.Text;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// Settings → Advanced → Export tasks: writes the user's tasks as one flat CSV table, in the user's
/// local timezone throughout, with RFC-4180 escaping plus formula neutralization.
/// </summary>
/// <remarks>
/// The one <c>TimeZoneInfo.Local</c> read in the whole path is the <paramref name="zone"/> default of
/// <see cref="Build"/>.
/// </remarks>
public static class TaskCsvExporter
{
    /// <summary>The fixed column header, in order:
    /// Title,Status,Due Date,Due Time,Priority,Project,Notes,Subtasks,Created,Completed.</summary>
    public const string Header = "Title,Status,Due Date,Due Time,Priority,Project,Notes,Subtasks,Created,Completed";

    // No BOM.
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>A local-calendar-date file name: Privabex_Export_yyyy-MM-dd.csv.</summary>
    public static string FileName(DateTime localToday) =>
        "Privabex_Export_" + localToday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv";

    /// <summary>Encodes the built text to its exact on-disk bytes.</summary>
    public static byte[] Encode(string csv) => Utf8NoBom.GetBytes(csv);

    /// <summary>One row per non-deleted task, listed once (a duplicated id keeps its newest state), created-ascending.</summary>
    public static string Build(IEnumerable<TLTask> tasks, IEnumerable<Project> projects, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        ArgumentNullException.ThrowIfNull(projects);
        zone ??= TimeZoneInfo.Local;

        var projectNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Project p in projects)
        {
            if (!string.IsNullOrEmpty(p.Id))
            {
                // TryAdd keeps the first project seen for a repeated id; a null name becomes
                // empty.
                projectNames.TryAdd(p.Id, p.Name ?? string.Empty);
            }
        }

        // Deleted tasks are dropped before grouping, so a deleted later copy does not hide an
        // earlier live one. Last() takes the last occurrence in input order as the newest; ties on
        // creation time fall back to ordinal id order so output is deterministic.
        IOrderedEnumerable<TLTask> rows = tasks
            .Where(t => !t.IsDeleted)
            .GroupBy(t => t.Id, StringComparer.Ordinal)
            .Select(g => g.Last())
            .OrderBy(t => t.CreatedAt.UtcTicks)
            .ThenBy(t => t.Id, StringComparer.Ordinal);

        var csv = new StringBuilder();
        csv.Append(Header).Append('\n');
        foreach (TLTask t in rows)
        {
            string title = t.Title ?? string.Empty;
            string status = t.IsCompleted ? "Completed" : "Active"; // in-Trash tasks excluded above
            // The due date is shown as the calendar date in the chosen zone, so an instant near
            // midnight UTC can land on the neighbouring day.
            string dueDate = t.DueDate is { } due ? Local(due, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
            string dueTime = t.DueTime ?? string.Empty;
            string priority = t.Priority switch
            {
                TaskPriority.High => "High",
                TaskPriority.Medium => "Medium",
                TaskPriority.Low => "Low",
                _ => string.Empty,
            };
            string project = !string.IsNullOrEmpty(t.ProjectId) && projectNames.TryGetValue(t.ProjectId, out string? pn) ? pn : string.Empty;
            // Only bare line feeds are flattened; a carriage return is left to the quoting in
            // Cell.
            string notes = (t.Notes ?? string.Empty).Replace("\n", " ", StringComparison.Ordinal);
            string subtasks = t.Subtasks is { Count: > 0 } subs
                ? string.Join("; ", subs.Select(s => (s.IsCompleted ? "[x] " : "[ ] ") + s.Title))
                : string.Empty;
            string created = Stamp(t.CreatedAt, zone);
            // A completion time is written only for completed tasks, so a stale CompletedAt on a
            // reopened task is omitted.
            string completed = t.IsCompleted && t.CompletedAt is { } done ? Stamp(done, zone) : string.Empty;
            string[] fields = [title, status, dueDate, dueTime, priority, project, notes, subtasks, created, completed];
            // Every field goes through Cell, so all cells are quoted and neutralized, including
            // fixed words like Status.
            csv.Append(string.Join(",", fields.Select(Cell))).Append('\n');
        }

        return csv.ToString();
    }

    private static DateTimeOffset Local(DateTimeOffset instant, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(instant, zone);

    private static string Stamp(DateTimeOffset instant, TimeZoneInfo zone) =>
        Local(instant, zone).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Formula Injection defence (OWASP CSV Injection): a value Excel/Calc/Sheets would read as a
    /// formula gets a leading apostrophe. User content such as titles and project names is a live
    /// injection vector here.</summary>
    public static string Neutralized(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // Null and empty both become an empty string, which is then written as a quoted empty
            // cell.
            return value ?? string.Empty;
        }
        // One apostrophe is prefixed only for these leading characters; e.g. "=SUM(A1)" becomes
        // "'=SUM(A1)".
        return value[0] is '=' or '+' or '-' or '@' or '\t' or '\r' ? "'" + value : value;
    }

    /// <summary>RFC-4180 cell escaping: neutralize FIRST, then double every embedded quote and wrap always,
    /// so a value beginning with an apostrophe cannot break the wrap.</summary>
    public static string Cell(string? value) =>
        "\"" + Neutralized(value).Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
