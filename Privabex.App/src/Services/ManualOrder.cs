using System.Globalization;
using System.Text.Json;

namespace Privabex.App.Services;

/// <summary>
/// Manual To Do ordering, as pure functions over plain rows. Every answer here is
/// computed from the full desired arrangement.
/// </summary>
public static class ManualOrder
{
    /// <summary>Distance between neighbouring integers when everything is renumbered.</summary>
    public const int Gap = 1024;

    /// <summary>
    /// The integer dropped between <paramref name="above"/> and <paramref name="below"/>, or
    /// <c>null</c> when they are adjacent (no integer fits strictly between them). An edge
    /// drop needs only the one neighbour.
    /// </summary>
    public static int? DropValue(int? above, int? below)
    {
        // With no neighbours at all, the first row simply takes 0.
        if (above is null && below is null) return 0;
        if (above is int a && below is int b)
        {
            // The gap is taken as a long so two values at opposite ends of int cannot overflow;
            // e.g. above 1024, below 2048 gives 1536, while above 5, below 6 gives null.
            long midpoint = b - (long)a;
            return midpoint >= 2 ? (int)(a + midpoint / 2) : null;
        }
        // An edge drop sits one Gap past its only neighbour, computed in long and rejected once it
        // leaves the int range, which forces a renumber.
        long target = above is int x ? x + (long)Gap : below!.Value - (long)Gap;
        return target >= int.MinValue && target <= int.MaxValue ? (int)target : null;
    }

    /// <summary>Re-spaced values for <paramref name="count"/> rows: 0, 1024, 2048…</summary>
    public static IReadOnlyList<int> Renumber(int count) =>
        [.. Enumerable.Range(0, System.Math.Max(0, count))
                      .Select(i => (int)System.Math.Min(int.MaxValue, i * (long)Gap))];

    /// <summary>
    /// The next manual value after everything existing, so earlier tasks keep their slots.
    /// </summary>
    public static int NewTaskOrder(IEnumerable<int> existing)
    {
        long? max = null;
        foreach (int value in existing)
            if (max is null || value > max) max = value;
        // The max is held as long so int.MaxValue + 1 is clamped rather than wrapping; an empty
        // list starts at 0.
        return max is null ? 0 : (int)System.Math.Min(int.MaxValue, max.Value + 1);
    }

    /// <summary>
    /// Values for <paramref name="count"/> new tasks appended after everything existing,
    /// consecutive so the first row keeps the slot it is told to hold. Capped where
    /// the column ends.
    /// </summary>
    public static IReadOnlyList<int> NewTaskOrders(IEnumerable<int> existing, int count)
    {
        // Consecutive values from the first free slot; e.g. existing {0, 1024} and count 3 give
        // 1025, 1026, 1027.
        long first = NewTaskOrder(existing);
        return [.. Enumerable.Range(0, System.Math.Max(0, count))
                             .Select(i => (int)System.Math.Min(int.MaxValue, first + i))];
    }

    /// <summary>
    /// One task's integer <c>sortOrder</c>, in whatever form it arrives: an int, a long, a
    /// double, or the same digits as a string. A missing or unreadable value reads as 0.
    /// </summary>
    public static int ReadOrder(object? raw) => raw switch
    {
        int i => i,
        long l => Clamp(l),
        double d => FromDouble(d),
        float f => FromDouble(f),
        decimal m => FromDouble((double)m),
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? FromDouble(parsed)
            : 0,
        JsonElement json => FromJson(json),
        _ => 0,
    };

    /// <summary>
    /// Where a drop lands, as the smallest set of rewrites. <paramref name="targetIndex"/>
    /// uses the platform insertion convention: the index in the list minus the dragged row.
    /// </summary>
    public static ReorderPlan PlanDrop(IReadOnlyList<OrderedRow> visible, string movedId, int targetIndex)
    {
        int from = IndexOf(visible, movedId);
        if (from < 0) return ReorderPlan.Nothing;

        var without = visible.ToList();
        var moved = without[from];
        without.RemoveAt(from);

        // Removing the dragged row shifts later indices down by one, so a target below the source
        // is reduced to match.
        int to = targetIndex > from ? targetIndex - 1 : targetIndex;
        to = System.Math.Clamp(to, 0, without.Count);
        // Dropping a row back where it was is a no-op and must send no writes.
        if (to == from) return ReorderPlan.Nothing;

        without.Insert(to, moved);
        int? above = to > 0 ? without[to - 1].SortOrder : null;
        int? below = to < without.Count - 1 ? without[to + 1].SortOrder : null;
        int? value = DropValue(above, below);
        if (value is int wanted)
            return wanted == moved.SortOrder
                ? ReorderPlan.Nothing
                : new ReorderPlan([new OrderedRow(moved.Id, wanted)], Renumbered: false);

        // When no integer fits, the whole visible list is respaced, but only rows whose value
        // actually differs are written.
        var fresh = Renumber(without.Count);
        var writes = new List<OrderedRow>();
        for (int i = 0; i < without.Count; i++)
            if (without[i].SortOrder != fresh[i])
                writes.Add(new OrderedRow(without[i].Id, fresh[i]));
        return new ReorderPlan(writes, Renumbered: true);
    }

    /// <summary>Alt+Up / Alt+Down: one step, the same rules as a drop.</summary>
    public static ReorderPlan PlanStep(IReadOnlyList<OrderedRow> visible, string movedId, int delta)
    {
        int from = IndexOf(visible, movedId);
        if (from < 0 || delta == 0) return ReorderPlan.Nothing;
        // Only the sign of delta is used, so any larger value still moves exactly one row.
        int to = from + System.Math.Sign(delta);
        if (to < 0 || to >= visible.Count) return ReorderPlan.Nothing;
        // PlanDrop expects the insertion convention, so a downward step targets one past the new
        // index.
        return PlanDrop(visible, movedId, delta > 0 ? to + 1 : to);
    }

    /// <summary>
    /// Where a row moved from another section lands, and the rewrites it costs. The
    /// destination list excludes the moved row; <paramref name="targetIndex"/> is the slot
    /// between the two neighbours, so no insertion convention applies.
    /// </summary>
    public static ReorderPlan PlanInsert(IReadOnlyList<OrderedRow> destination, OrderedRow moved, int targetIndex)
    {
        // The moved row is dropped by id even when the caller included it, so it can never be its
        // own neighbour.
        var without = destination.Where(r => !string.Equals(r.Id, moved.Id, StringComparison.Ordinal)).ToList();
        int to = System.Math.Clamp(targetIndex, 0, without.Count);
        int? above = to > 0 ? without[to - 1].SortOrder : null;
        // Unlike PlanDrop, the row is not yet in the list, so the row below is at to, not to + 1.
        int? below = to < without.Count ? without[to].SortOrder : null;
        // The row already reads as between its new neighbours, so there is nothing to write.
        if ((above is not int a || moved.SortOrder > a) && (below is not int b || moved.SortOrder < b))
            return ReorderPlan.Nothing;
        if (DropValue(above, below) is int wanted)
            return new ReorderPlan([new OrderedRow(moved.Id, wanted)], Renumbered: false);

        // Renumbering needs the moved row in place so that it gets a fresh value as well.
        without.Insert(to, moved);
        var fresh = Renumber(without.Count);
        var writes = new List<OrderedRow>();
        for (int i = 0; i < without.Count; i++)
            if (without[i].SortOrder != fresh[i])
                writes.Add(new OrderedRow(without[i].Id, fresh[i]));
        return new ReorderPlan(writes, Renumbered: true);
    }

    private static int IndexOf(IReadOnlyList<OrderedRow> rows, string id)
    {
        for (int i = 0; i < rows.Count; i++)
            if (string.Equals(rows[i].Id, id, StringComparison.Ordinal)) return i;
        return -1;
    }

    private static int FromJson(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => e.TryGetInt64(out long l) ? Clamp(l) : FromDouble(e.GetDouble()),
        JsonValueKind.String => ReadOrder(e.GetString()),
        _ => 0,
    };

    private static int FromDouble(double value)
    {
        if (double.IsNaN(value)) return 0;
        // Midpoints round away from zero, so 2.5 reads as 3 and -2.5 as -3; out-of-range values
        // saturate at the int limits.
        double rounded = System.Math.Round(value, System.MidpointRounding.AwayFromZero);
        if (rounded >= int.MaxValue) return int.MaxValue;
        if (rounded <= int.MinValue) return int.MinValue;
        return (int)rounded;
    }

    private static int Clamp(long value) => value > int.MaxValue
        ? int.MaxValue
        : value < int.MinValue ? int.MinValue : (int)value;
}

/// <summary>One task's manual position: its id and integer <c>sortOrder</c> column.</summary>
public readonly record struct OrderedRow(string Id, int SortOrder);

/// <summary>
/// The exact set of rows a move must rewrite. An empty plan sends nothing: a no-op drop
/// must never mark a task changed.
/// </summary>
public sealed record ReorderPlan(IReadOnlyList<OrderedRow> Writes, bool Renumbered)
{
    /// <summary>
    /// One shared empty plan; IsEmpty is what callers test, not reference equality.
    /// </summary>
    public static readonly ReorderPlan Nothing = new([], Renumbered: false);
    public bool IsEmpty => Writes.Count == 0;
}
