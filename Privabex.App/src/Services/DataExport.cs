using System.Globalization;
using System.Text;
using System.Text.Json;
using Privabex.App.Utilities;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>An export ready to save: its file name, its bytes, how many tasks it holds and its format.</summary>
public sealed record ExportFile(string FileName, byte[] Bytes, int TaskCount, string Format);

/// <summary>
/// The export menu: tasks as CSV and everything as JSON — each an <see cref="ExportFile"/> the
/// platform then saves.
/// </summary>
public static class DataExport
{
    /// <summary>All tasks — shared-project tasks included — as CSV.</summary>
    public static ExportFile TasksCsv(PrivabexDataService data, DateTime localNow)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The list is read once, so the CSV rows and TaskCount come from the same list.
        var tasks = data.AllTasksIncludingShared;
        var content = TaskCsvExporter.Build(tasks, data.Projects, null);
        return new(
            TaskCsvExporter.FileName(localNow),
            TaskCsvExporter.Encode(content),
            tasks.Count,
            "csv");
    }

    /// <summary>Everything — tasks (shared-project tasks included), projects, notes and templates — as indented UTF-8 JSON.</summary>
    public static ExportFile AllDataJson(PrivabexDataService data, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(data);
        var tasks = data.AllTasksIncludingShared;
        // Notes from shared projects are appended after the user's own notes. Tasks already
        // include shared ones.
        var notes = data.Notes.Concat(data.SharedProjects.SelectMany(sp => sp.Notes)).ToList();
        var json = AllDataJson(tasks, data.Projects, notes, data.Templates, now);
        // The file name uses the local date, while exportedAt keeps the full offset. The bytes are
        // UTF-8 with no byte-order mark.
        return new(
            JsonFileName(now.LocalDateTime),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(json),
            tasks.Count,
            "json");
    }

    /// <summary>
    /// Invariant culture keeps the date as ASCII digits in a fixed yyyy-MM-dd form whatever the
    /// user's locale.
    /// </summary>
    public static string JsonFileName(DateTime localToday) =>
        "privabex-export-" + localToday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".json";

    /// <summary>The export document's JSON, indented.</summary>
    public static string AllDataJson(
        IReadOnlyList<TLTask> tasks, IReadOnlyList<Project> projects, IReadOnlyList<TLNote> notes, IReadOnlyList<Template> templates, DateTimeOffset now)
    {
        var document = new
        {
            exportedAt = now,
            app = "privabex",
            version = Constants.Version,
            tasks,
            projects,
            notes,
            templates,
        };
        // No naming policy is set, so the JSON property names are exactly the anonymous type's
        // lower-case names.
        return JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
    }
}
