using System.Collections.ObjectModel;
using System.Text.Json;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>
/// The editable subtask list: a collection the user reorders, adds to and removes from, plus the
/// pure operations behind every gesture — so the ordering rules are tested without a window.
///
/// Order is the user's, and it is explicit. A stored <c>sortOrder</c> is <i>earned</i> order, so
/// when any stored child lacks one the list reads in stored order instead. Reordering gives every
/// child its index on save, turning the whole list on for that task from then on.
/// </summary>
public sealed class ChecklistModel
{
    /// <param name="items">The editing rows, in display order. Held by reference.</param>
    public ChecklistModel(ObservableCollection<SubtaskEditItem> items)
    {
        Items = items ?? throw new ArgumentNullException(nameof(items));
    }

    /// <summary>In display order. Held by reference so the editor's bindings see every change.</summary>
    public ObservableCollection<SubtaskEditItem> Items { get; }

    /// <summary>Whether <paramref name="delta"/> (±1) would actually move the item.</summary>
    public bool CanMove(SubtaskEditItem item, int delta)
    {
        var index = Items.IndexOf(item);
        // Only the sign of delta is used, so any positive value moves one step down and any
        // negative value moves one step up.
        var step = index + Math.Sign(delta);
        // An item not in the list gives index -1 and is refused, and so is a zero delta.
        return index >= 0 && delta != 0 && step >= 0 && step < Items.Count;
    }

    public bool CanMoveUp(SubtaskEditItem item) => CanMove(item, -1);
    public bool CanMoveDown(SubtaskEditItem item) => CanMove(item, +1);

    /// <summary>Moves one step in either direction; a no-op at the ends.</summary>
    public void Move(SubtaskEditItem item, int delta)
    {
        if (!CanMove(item, delta))
        {
            return;
        }

        var from = Items.IndexOf(item);
        Items.Move(from, from + Math.Sign(delta));
    }

    /// <summary>
    /// Drag &amp; drop: place <paramref name="item"/> so it comes before the row at
    /// <paramref name="beforeIndex"/>, where index <c>Count</c> is the end of the list. The index
    /// counts the moved row itself, so a slot after it lands one lower once the row is taken out.
    /// </summary>
    public void Drop(SubtaskEditItem item, int beforeIndex)
    {
        var from = Items.IndexOf(item);
        if (from < 0)
        {
            return;
        }

        // An out-of-range index is clamped, so a drop past the end lands at the end of the list.
        // For example, with 4 rows, dropping row 1 before index 3 gives a target of 2, which puts
        // it just before the old row 3.
        var target = Math.Clamp(beforeIndex, 0, Items.Count);
        if (target > from)
        {
            target--; // the row itself no longer counts above its slot
        }

        if (target != from)
        {
            Items.Move(from, target);
        }
    }

    // MARK: adding and removing

    /// <summary>
    /// Appends a new, open child with the trimmed title. Returns it, or <c>null</c> when there was
    /// nothing to add (a blank title).
    /// </summary>
    public SubtaskEditItem? Add(string? title)
    {
        // Null, empty and whitespace-only titles all trim to nothing and add no row.
        var trimmed = title?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // The new child gets a fresh GUID as its id, so ToSaved finds no earlier snapshot for it
        // and starts its extra data empty.
        var item = new SubtaskEditItem(Guid.NewGuid().ToString(), trimmed, false);
        Items.Add(item);
        return item;
    }

    public void Remove(SubtaskEditItem item) => Items.Remove(item);

    // MARK: persisting a reorder

    /// <summary>
    /// The children as they should be saved: in display order, each keeping the unmodelled fields
    /// it already had, and a <c>sortOrder</c> on every one — writing it on any child is what makes
    /// the whole list read by that key from then on.
    /// </summary>
    /// <remarks>
    /// Rows with a blank title are dropped.
    /// </remarks>
    public List<SubTask> ToSaved(IReadOnlyList<SubTask>? before)
    {
        var saved = new List<SubTask>();
        foreach (var item in Items)
        {
            if (string.IsNullOrWhiteSpace(item.Title))
            {
                continue;
            }

            // Earlier snapshots are matched by id, so a child's unmodelled fields stay with it
            // when it is moved. This is a linear search for each row.
            var prior = before?.FirstOrDefault(b => b.Id == item.Id);
            saved.Add(new SubTask
            {
                Id = item.Id,
                Title = item.Title.Trim(),
                IsCompleted = item.IsCompleted,
                Unmodelled = WithSortOrder(prior?.Unmodelled, saved.Count),
            });
        }

        return saved;
    }

    // MARK: reading order (pure)

    /// <summary>
    /// Snapshots in their display order. When every child carries a valid <c>sortOrder</c> the key
    /// decides, ties keeping the stored order; otherwise the stored order stands.
    /// </summary>
    public static IReadOnlyList<SubTask> InReadOrder(IReadOnlyList<SubTask>? stored)
    {
        if (stored == null || stored.Count == 0)
        {
            return Array.Empty<SubTask>();
        }

        // If even one child has no valid key, the stored order is used for all of them, so keyed
        // and unkeyed children are never mixed.
        if (stored.Any(s => SortOrderOf(s) == null))
        {
            return stored.ToList();
        }

        return stored
            .Select((s, i) => (subtask: s, index: i, order: SortOrderOf(s)!.Value))
            .OrderBy(x => x.order)
            .ThenBy(x => x.index)
            .Select(x => x.subtask)
            .ToList();
    }

    /// <summary>The child's <c>sortOrder</c>, or <c>null</c> when it has none (a valid order is one
    /// present with a number value — null and absent lack it).</summary>
    public static int? SortOrderOf(SubTask item)
        => item.Unmodelled is { } extra
            && extra.TryGetValue("sortOrder", out var element)
            && element.ValueKind == JsonValueKind.Number
                ? ManualOrder.ReadOrder(element)
                : null;

    /// <summary>
    /// What a child carries after a save: everything else it already had, and its index as its
    /// <c>sortOrder</c>.
    /// </summary>
    public static Dictionary<string, JsonElement> WithSortOrder(
        IReadOnlyDictionary<string, JsonElement>? extra, int index)
    {
        var unmodelled = extra == null
            ? new Dictionary<string, JsonElement>(StringComparer.Ordinal)
            : new Dictionary<string, JsonElement>(extra, StringComparer.Ordinal);
        unmodelled["sortOrder"] = JsonSerializer.SerializeToElement(index);
        return unmodelled;
    }
}
