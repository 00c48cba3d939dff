namespace Privabex.App.Services;

/// <summary>
/// Multi-selection state for the task list: whether selection mode is
/// on, which task ids are selected, and the anchor that Shift-click
/// ranges start from. Every change raises <see cref="Changed"/>.
/// </summary>
public sealed class TaskSelection
{
    /// <summary>
    /// Ordinal comparison so ids differing only in case stay distinct, matching the ordinal lookups
    /// in IndexOf and Prune.
    /// </summary>
    private readonly HashSet<string> _selected =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Raised on every change to the selection — enter, exit, toggle,
    /// range, prune.
    /// </summary>
    public event Action? Changed;

    /// <summary>True while bulk selection mode is on.</summary>
    public bool IsSelecting { get; private set; }

    /// <summary>The click anchor — the range's other end when a
    /// Shift-click lands. Null until the first anchored click.</summary>
    public string? Anchor { get; private set; }

    /// <summary>The selected task ids, in no particular order.</summary>
    public IReadOnlyCollection<string> Selected => _selected.ToList();

    /// <summary>How many tasks are selected.</summary>
    public int Count => _selected.Count;

    /// <summary>True when <paramref name="id"/> is a selection member.</summary>
    public bool Contains(string id) => _selected.Contains(id);

    /// <summary>
    /// Shift-click selects the range from the anchor (added to the
    /// selection when Ctrl is held too); Ctrl-click, or a plain click
    /// while selection mode is on, toggles the row. Any such click turns
    /// selection mode on. Returns true when the click was taken.
    /// </summary>
    public bool Click(
        string id,
        bool shift,
        bool ctrl,
        IReadOnlyList<string> displayOrder)
    {
        // A plain click outside selection mode is left to the caller, so normal row opening still
        // works.
        if (!shift && !ctrl && !IsSelecting)
            return false;
        IsSelecting = true;
        if (shift)
            SelectRangeCore(id, ctrl, displayOrder);
        else if (!_selected.Remove(id))
            _selected.Add(id);
        // Every taken click, Shift-range included, moves the anchor, so consecutive Shift-clicks
        // pivot from the last clicked row.
        Anchor = id;
        Raise();
        return true;
    }

    /// <summary>
    /// Toggles one row, turns selection mode on and makes the row the
    /// anchor, so a later Shift-range starts from here.
    /// </summary>
    public void Toggle(string id)
    {
        IsSelecting = true;
        if (!_selected.Remove(id))
            _selected.Add(id);
        Anchor = id;
        Raise();
    }

    /// <summary>
    /// Select All / Deselect All over the shown order: when every shown
    /// id is selected the whole selection is cleared, otherwise every
    /// shown id is added.
    /// </summary>
    public void ToggleAll(IReadOnlyList<string> displayOrder)
    {
        IsSelecting = true;
        // An empty shown order is never "all selected", so it takes the add branch, which adds
        // nothing.
        if (AllSelected(displayOrder))
        {
            _selected.Clear();
        }
        else
        {
            foreach (var id in displayOrder)
                _selected.Add(id);
        }
        Raise();
    }

    /// <summary>True when <paramref name="displayOrder"/> is non-empty
    /// and every id in it is a member — the single truth both the menu
    /// sentence and <see cref="ToggleAll"/> branch on.</summary>
    public bool AllSelected(IReadOnlyCollection<string> displayOrder)
        => displayOrder.Count > 0 && displayOrder.All(_selected.Contains);

    /// <summary>The Select All item's label.</summary>
    public string SelectAllLabel(IReadOnlyCollection<string> displayOrder)
        => AllSelected(displayOrder) ? BulkCopy.DeselectAll : BulkCopy.SelectAll;

    /// <summary>
    /// Called after the shown order changes: the selection keeps only
    /// ids still shown, and an anchor no longer shown is dropped so a
    /// later range can't bridge to rows nobody selected.
    /// </summary>
    public void Prune(IEnumerable<string> shownIds)
    {
        var shown = new HashSet<string>(shownIds, StringComparer.Ordinal);
        var removed = _selected.RemoveWhere(id => !shown.Contains(id));
        // A dropped anchor makes the next Shift-click select just the clicked row, as
        // SelectRangeCore falls back to it.
        if (Anchor is { } a && !shown.Contains(a))
            Anchor = null;
        // Only a change to the members raises; an anchor cleared alone stays silent.
        if (removed > 0)
            Raise();
    }

    /// <summary>
    /// Bulk selection mode off and selection cleared.
    /// </summary>
    public void Exit()
    {
        // Already off and empty: no change, so no event.
        if (!IsSelecting && _selected.Count == 0)
            return;
        IsSelecting = false;
        _selected.Clear();
        Anchor = null;
        Raise();
    }

    /// <summary>Turns selection mode on without selecting
    /// anything.</summary>
    public void Enter()
    {
        if (IsSelecting)
            return;
        IsSelecting = true;
        Raise();
    }

    private void SelectRangeCore(
        string id,
        bool adding,
        IReadOnlyList<string> order)
    {
        var at = IndexOf(order, id);
        // A clicked id not in the shown order leaves the selection untouched, though Click still
        // sets the anchor and raises.
        if (at < 0)
            return;
        var anchorId = Anchor;
        var pivot = anchorId is { } a ? IndexOf(order, a) : -1;
        // No anchor, or one no longer shown, makes the range just the clicked row, e.g. indexes 5
        // to 5.
        if (pivot < 0)
            pivot = at;
        // Without Ctrl the range replaces the selection; with it, it is added.
        if (!adding)
            _selected.Clear();
        // Inclusive from the lower index, so anchor 2 and click 5 select indexes 2, 3, 4 and 5 in
        // either direction.
        for (var i = Math.Min(pivot, at); i <= Math.Max(pivot, at); i++)
            _selected.Add(order[i]);
    }

    private static int IndexOf(IReadOnlyList<string> order, string id)
    {
        for (var i = 0; i < order.Count; i++)
            if (string.Equals(order[i], id, StringComparison.Ordinal))
                return i;
        return -1;
    }

    private void Raise()
    {
        // Handler exceptions are swallowed so state already changed stays consistent with the
        // caller's input handling.
        try { Changed?.Invoke(); }
        catch { /* a repaint failure must never unwind the input */ }
    }
}
