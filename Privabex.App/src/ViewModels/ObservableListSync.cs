using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Privabex.App.ViewModels;

/// <summary>Surgical reconciliation for an <see cref="ObservableCollection{T}"/> a list control is bound to, so a data refresh repaints only what CHANGED instead of a Clear+re-add of every row.</summary>
public static class ObservableListSync
{
    /// <summary>Makes <paramref name="target"/> equal to <paramref name="desired"/> in order, minimizing visible churn: rows gone from the desired state are removed, desired items already present are MOVED into position, and only genuinely new items are inserted fresh. Returns whether anything changed.</summary>
    /// <param name="target">The collection the view model drives bindings with.</param>
    /// <param name="desired">The desired rows in display order, already filtered/sorted by the caller.</param>
    /// <param name="idOf">The row's stable key.</param>
    /// <param name="contentEquals">Whether a row with a matching key already renders as the desired row; if not, it is replaced in place.</param>
    public static bool Reconcile<T>(ObservableCollection<T> target, IReadOnlyList<T> desired, Func<T, string> idOf, Func<T, T, bool> contentEquals)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(desired);
        ArgumentNullException.ThrowIfNull(idOf);
        ArgumentNullException.ThrowIfNull(contentEquals);
        bool changed = false;
        var keep = new HashSet<string>(StringComparer.Ordinal);
        // Ordinal keys: ids that differ only in case are treated as distinct rows.
        foreach (var d in desired) keep.Add(idOf(d));
        // Removals first (index walk backwards), so a move target below a gone row does not shift the insertion point.
        for (int i = target.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(idOf(target[i]))) { target.RemoveAt(i); changed = true; }
        }
        for (int desiredIndex = 0; desiredIndex < desired.Count; desiredIndex++)
        {
            var wanted = desired[desiredIndex];
            var id = idOf(wanted);
            // Search the tail from desiredIndex on and take the FIRST row whose key matches, so rows sharing a key are matched in order.
            var found = -1;
            // Positions below desiredIndex are already final, so only the tail is searched for a
            // match.
            for (int scan = desiredIndex; scan < target.Count; scan++)
            {
                if (string.Equals(idOf(target[scan]), id, StringComparison.Ordinal)) { found = scan; break; }
            }
            if (found < 0)
            {
                // No match in the tail means the row is new and is inserted at its final position.
                target.Insert(desiredIndex, wanted);
                changed = true;
                continue;
            }
            // Move keeps the existing row object, so the control can keep its container and
            // selection instead of rebuilding the row.
            if (found != desiredIndex) { target.Move(found, desiredIndex); changed = true; }
            // A matched row whose content differs is replaced in the same slot rather than removed
            // and re-inserted.
            if (!contentEquals(target[desiredIndex], wanted)) { target[desiredIndex] = wanted; changed = true; }
        }
        // Rows left past the desired length are surplus duplicates. Example: the target holds keys
        // [a, a] and desired holds [a]; the second a is trimmed here.
        while (target.Count > desired.Count) { target.RemoveAt(target.Count - 1); changed = true; }
        return changed;
    }
}
