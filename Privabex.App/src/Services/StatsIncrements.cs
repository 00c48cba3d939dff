using System.Text.Json;
using System.Text.RegularExpressions;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.Services;

/// <summary>
/// Stats counter deltas — the only way the shared <c>stats</c> doc may change.
/// </summary>
/// <remarks>
/// <para><c>stats</c> is non-conflicting and non-merging; the only thing Privabex may do to it is an
/// atomic increment. Losing these writes can never “un-complete” a task, but it does
/// under-count the user’s Stats, so the client must get them right.</para>
/// <para>Counters: <list type="bullet">
/// <item><c>totalTasksCompleted += 1</c> on each completion.</item>
/// <item><c>totalTasksCreated += 1</c> when a new task is saved.</item>
/// <item>Monthly fields use <c>yyyy_MM</c> (device-local): <c>tasksCompleted_yyyy_MM</c>,
/// <c>tasksCreated_yyyy_MM</c>.</item>
/// <item>Signed deltas: <c>-1</c> on uncompletion.</item>
/// </list></para>
/// <para>Deltas, not absolutes — a paused client resuming later must not reset everyone else's
/// count.</para>
/// </remarks>
public static class StatsIncrements
{
    /// <summary>The <c>stats</c> collection name.</summary>
    public const string Collection = "stats";

    /// <summary>The single bookkeeping document id.</summary>
    public const string DocId = "stats";

    /// <summary>The all-time completed-tasks counter field.</summary>
    public const string TotalCompleted = "totalTasksCompleted";

    /// <summary>The all-time created-tasks counter field.</summary>
    public const string TotalCreated = "totalTasksCreated";

    /// <summary>Month prefix for completion counters on the Stats page: <c>tasksCompleted_yyyy_MM</c> (see <see cref="MonthCompletedField"/>).</summary>
    public const string MonthCompletedPrefix = "tasksCompleted_";

    /// <summary>Month prefix for creation counters on the Stats page: <c>tasksCreated_yyyy_MM</c> (see <see cref="MonthCreatedField"/>).</summary>
    public const string MonthCreatedPrefix = "tasksCreated_";

    /// <summary>
    /// The largest change one increment may carry.
    /// </summary>
    public const int MaxDelta = 100_000;

    /// <summary>The allowed fields: only the all-time counters and the monthly counters — nothing else under <c>stats</c>.</summary>
    public static readonly Regex AllowedField =
        new("^(totalTasksCompleted|totalTasksCreated|tasksCompleted_\\d{4}_(0[1-9]|1[0-2])|tasksCreated_\\d{4}_(0[1-9]|1[0-2]))$", RegexOptions.CultureInvariant);

    /// <summary>The monthly completion counter field for a local moment: <c>tasksCompleted_yyyy_</c><b><c>MM</c></b> (zero-padded month, e.g. <c>tasksCompleted_2026_06</c>).</summary>
    /// <param name="local">The user's wall-clock time.</param>
    /// <returns>The field name.</returns>
    public static string MonthCompletedField(DateTime local) => MonthCompletedPrefix + local.ToString("yyyy_MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The monthly creation counter field for a local moment: <c>tasksCreated_yyyy_</c><b><c>MM</c></b> (see <see cref="MonthCompletedField"/>).</summary>
    /// <param name="local">The user's wall-clock time.</param>
    /// <returns>The field name.</returns>
    public static string MonthCreatedField(DateTime local) => MonthCreatedPrefix + local.ToString("yyyy_MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A shared read-only empty map. It is returned for every no-change result, so callers must not
    /// cast it back to Dictionary and mutate it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> Empty = new Dictionary<string, int>();

    /// <summary>Deltas for <paramref name="count"/> newly-created tasks, or none if <c>count</c> is not positive.</summary>
    /// <param name="count">How many tasks were created; ≤0 → <see cref="None"/>.</param>
    /// <param name="now">The current moment.</param>
    /// <param name="zone">The device time zone; <c>null</c> → local.</param>
    /// <returns><c>totalTasksCreated = +count</c> plus the current month's creation counter; or <see cref="None"/>.</returns>
    public static IReadOnlyDictionary<string, int> Created(int count, DateTimeOffset now, TimeZoneInfo? zone = null) => count <= 0
        ? Empty
        : new Dictionary<string, int>(StringComparer.Ordinal)
        {
            [TotalCreated] = count,
            [MonthCreatedField(Local(now, zone))] = count,
        };

    /// <summary>Deltas for <paramref name="count"/> completed tasks, or none if <c>count</c> is not positive.</summary>
    /// <param name="count">How many tasks were completed; ≤0 → <see cref="None"/>.</param>
    /// <param name="now">The current moment.</param>
    /// <param name="zone">The device time zone; <c>null</c> → local.</param>
    /// <returns><c>totalTasksCompleted = +count</c> plus the current month's completion counter; or <see cref="None"/>.</returns>
    public static IReadOnlyDictionary<string, int> Completed(int count, DateTimeOffset now, TimeZoneInfo? zone = null) => count <= 0
        ? Empty
        : new Dictionary<string, int>(StringComparer.Ordinal)
        {
            [TotalCompleted] = count,
            [MonthCompletedField(Local(now, zone))] = count,
        };

    /// <summary>
    /// Deltas for a completion that was just removed.
    /// </summary>
    /// <param name="completedAt">When the task was completed (drives the month bucket); <c>null</c> → only the all-time counter.</param>
    /// <param name="zone">The device time zone; <c>null</c> → local.</param>
    /// <returns><c>totalTasksCompleted = -1</c>, plus <c>tasksCompleted_yyyy_MM = -1</c> if <c>completedAt</c> is known.</returns>
    public static IReadOnlyDictionary<string, int> Uncompleted(DateTimeOffset? completedAt, TimeZoneInfo? zone = null)
    {
        // The all-time counter is always decremented, even when the completion time is unknown.
        var deltas = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            [TotalCompleted] = -1,
        };
        // The month bucket comes from the original completion time, not the current time.
        // Uncompleting a task finished last month therefore decrements last month's field, which
        // is the field its completion incremented.
        if (completedAt is { } at)
        {
            deltas[MonthCompletedField(Local(at, zone))] = -1;
        }

        return deltas;
    }

    /// <summary>The sum of plain uncompletion deltas for every changed occurrence in a multi-change edit.</summary>
    /// <param name="completedAts">The completion stamp of each occurrence being uncompleted.</param>
    /// <param name="zone">The device time zone; <c>null</c> → local.</param>
    /// <returns>The overall uncompletion deltas.</returns>
    public static IReadOnlyDictionary<string, int> Uncompleted(IEnumerable<DateTimeOffset?> completedAts, TimeZoneInfo? zone = null) =>
        Sum(completedAts.Select(at => Uncompleted(at, zone)));

    /// <summary>The empty delta set (no counter changes).</summary>
    public static IReadOnlyDictionary<string, int> None => Empty;

    /// <summary>Adds together any number of delta dictionaries, summing counts; zeros are dropped.</summary>
    /// <param name="parts">Zero or more delta dictionaries.</param>
    /// <returns>The combined deltas.</returns>
    public static IReadOnlyDictionary<string, int> Sum(IEnumerable<IReadOnlyDictionary<string, int>> parts)
    {
        var total = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var part in parts)
        {
            foreach (var (field, delta) in part)
            {
                // Deltas for the same field from different parts are added together. Example: +1
                // and -1 give 0, which the loop below removes.
                total[field] = total.TryGetValue(field, out var existing) ? existing + delta : delta;
            }
        }

        // Any counter that lands back on zero is dropped: a zero entry is no change.
        foreach (var field in total.Where(kv => kv.Value == 0).Select(kv => kv.Key).ToList())
        {
            total.Remove(field);
        }

        return total;
    }

    /// <summary>
    /// Serialises deltas as an increment op (one wire write; every field lands in one batch).
    /// </summary>
    /// <param name="deltas">The per-field deltas.</param>
    /// <returns>The op, or <c>null</c> when there is nothing to change.</returns>
    /// <remarks>Cancelling deltas should be dropped before they reach here (see <see cref="Sum"/>).</remarks>
    public static SyncOp? Op(IReadOnlyDictionary<string, int> deltas)
    {
        // An empty delta map sends no op, which avoids an increments write with nothing in it.
        if (deltas.Count == 0)
        {
            return null;
        }

        // All fields go into one JSON object, so they land in a single op against the one stats
        // document.
        var data = JsonSerializer.SerializeToElement(deltas, SyncJson.Options);
        return new SyncOp(Collection, DocId, SyncOpType.Increments, data);
    }

    /// <summary>Whether <paramref name="op"/> is an increments op aimed at the stats doc.</summary>
    /// <param name="op">The op.</param>
    /// <returns><c>true</c> if it is an <see cref="SyncOpType.Increments"/> op for <see cref="Collection"/>.</returns>
    public static bool IsIncrement(SyncOp op) =>
        op.Op == SyncOpType.Increments && string.Equals(op.Collection, Collection, StringComparison.Ordinal);

    /// <summary>Reads the field→delta map back out of an increments op's data (ignoring non-numeric values).</summary>
    /// <param name="op">The op (non-null data of kind <see cref="System.Text.Json.JsonValueKind.Object"/> is read; anything else → empty).</param>
    /// <returns>The deltas (empty if there are none).</returns>
    public static IReadOnlyDictionary<string, int> DeltasOf(SyncOp op)
    {
        var deltas = new Dictionary<string, int>(StringComparer.Ordinal);
        // Data that is missing or is not a JSON object gives an empty map rather than an error.
        if (op.Data is not { ValueKind: JsonValueKind.Object } data)
        {
            return deltas;
        }

        foreach (var property in data.EnumerateObject())
        {
            // Only 32-bit integer values are deltas; anything else is skipped.
            if (property.Value.ValueKind == JsonValueKind.Number &&
                property.Value.TryGetInt32(out var delta))
            {
                deltas[property.Name] = delta;
            }
        }

        return deltas;
    }

    /// <summary>
    /// Applies deltas to a stats document <i>locally</i>, so a counter follows work done
    /// offline (the server's increments land later). Each result is saturated to the
    /// <see cref="int"/> range.
    /// </summary>
    /// <param name="stats">The stats doc, or <c>null</c> if there is none.</param>
    /// <param name="deltas">The deltas to apply (each field may be new and is treated as 0).</param>
    /// <returns>A new stats doc with the deltas applied, preserving any unknown <see cref="StatsData.Counters"/> extension members.</returns>
    public static StatsData Apply(StatsData? stats, IReadOnlyDictionary<string, int> deltas)
    {
        // The Counters map is copied so the caller's stats document is never mutated. Unknown
        // members in it are carried over.
        var doc = new StatsData
        {
            TotalTasksCompleted = stats?.TotalTasksCompleted ?? 0,
            TotalTasksCreated = stats?.TotalTasksCreated ?? 0,
            UpdatedAt = stats?.UpdatedAt,
            Counters = stats?.Counters is { } existing ? new Dictionary<string, JsonElement>(existing, StringComparer.Ordinal) : null,
        };
        foreach (var (field, delta) in deltas)
        {
            switch (field)
            {
                case TotalCompleted:
                    // The sum is done in long and then saturated, so a large delta stops at
                    // int.MaxValue or int.MinValue instead of wrapping to the opposite sign.
                    doc.TotalTasksCompleted = Saturate((long)doc.TotalTasksCompleted + delta);
                    break;
                case TotalCreated:
                    doc.TotalTasksCreated = Saturate((long)doc.TotalTasksCreated + delta);
                    break;
                // Any field that is not an all-time total goes into Counters, including names that
                // AllowedField would reject. This method does not check field names.
                default:
                    // Monthly counters live in Counters; the named doc properties
                    // above carry the all-time totals.
                    doc.Counters ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                    // A field not yet present reads as 0 through Counter, so a new month field
                    // starts from its first delta.
                    var value = Saturate((long)doc.Counter(field) + delta);
                    doc.Counters[field] = JsonSerializer.SerializeToElement(value);
                    break;
            }
        }

        return doc;
    }

    /// <summary>
    /// The wall-clock time for <paramref name="moment"/> in <paramref name="zone"/>, or in the
    /// device's local zone when none is given.
    /// </summary>
    /// <param name="moment">The instant.</param>
    /// <param name="zone">The target zone; <c>null</c> → local.</param>
    /// <returns>The wall-clock time in <paramref name="zone"/>.</returns>
    private static DateTime Local(DateTimeOffset moment, TimeZoneInfo? zone) =>
        zone is null ? moment.LocalDateTime : TimeZoneInfo.ConvertTime(moment, zone).DateTime;

    private static int Saturate(long value) => value switch
    {
        > int.MaxValue => int.MaxValue,
        < int.MinValue => int.MinValue,
        _ => (int)value,
    };
}
