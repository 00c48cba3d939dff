using BravelyAccountGtk;
using Gdk;
using GObject;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The dense task-row list shared by Today and the categories: keyed
/// create/update/remove and native GTK reordering in a plain vertical container.
/// Rebuild keeps existing rows alive so hover, popovers and focus survive live
/// edits, and re-orders rows to view-model order so the container reflects a
/// reorder. On drop, the list asks the host to place the task at the computed
/// insertion index.
/// </summary>
internal sealed class TaskRowListBox : Box
{
    private readonly Dictionary<string, TaskRowWidget> _rows = new();
    private readonly List<TaskRowWidget> _order = new();

    public TaskRowListBox(ITaskRowHost host) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 8);
        Host = host;
        ViewsCss.Ensure();

        var drop = DropTarget.New(GObject.Type.String, DragAction.Move);
        drop.OnMotion += (_, e) =>
        {
            // Returning 0 (no action) refuses the drag, and any stale marker is cleared first.
            if (Host is not { CanReorder: true }) { ClearDropMarks(); return 0; }
            MarkDrop(DropIndexAt(e.Y));
            return DragAction.Move;
        };
        drop.OnLeave += (_, _) => ClearDropMarks();
        drop.OnDrop += (_, e) =>
        {
            // Markers are cleared before any early return, so none outlive the drop.
            ClearDropMarks();
            if (Host is not { CanReorder: true }) return false;
            try
            {
                var taskId = e.Value.GetString();
                if (string.IsNullOrEmpty(taskId)) return false;
                Host.DropAt(taskId, DropIndexAt(e.Y));
                return true;
            }
            catch { return false; }
        };
        AddController(drop);
    }

    public ITaskRowHost Host { get; set; }

    /// <summary>Rendered rows, headers included — the "are there any rows" count.</summary>
    public int Count => _rows.Count;

    public void Rebuild(IEnumerable<TaskItemViewModel> items)
    {
        var present = new HashSet<string>();
        Widget after = null;
        // _order is rebuilt from scratch on every pass, and removed rows never re-enter it.
        _order.Clear();
        foreach (var item in items)
        {
            // A duplicate id in the input is skipped, so each id maps to exactly one row and keeps
            // its first position.
            if (!present.Add(item.Id)) continue;
            if (!_rows.TryGetValue(item.Id, out var row))
            {
                row = new TaskRowWidget(this, item);
                _rows[item.Id] = row;
                Append(row.Widget);
            }
            else row.Bind(item);
            // Move each row into view-model order so the container matches after a
            // reorder (and a freshly created row lands in place); ReorderChildAfter
            // moves an existing child without rebuilding it.
            ReorderChildAfter(row.Widget, after);
            after = row.Widget;
            _order.Add(row);
        }

        // ToList snapshots the stale keys first, because removing from _rows while enumerating its
        // Keys would throw.
        foreach (var key in _rows.Keys.Where(k => !present.Contains(k)).ToList())
        {
            Remove(_rows[key].Widget);
            _rows.Remove(key);
        }
    }

    /// <summary>Moves focus to the previous (-1) / next (+1) task card, skipping
    /// date headers; false at either end.</summary>
    public bool FocusNeighbour(TaskRowWidget from, int step)
    {
        var cards = _order.Where(r => !r.Vm.IsHeaderOnly).ToList();
        var i = cards.IndexOf(from);
        var target = i + step;
        // A row that is absent or is a header gives -1 and returns false.
        if (i < 0 || target < 0 || target >= cards.Count) return false;
        cards[target].FocusCard();
        return true;
    }

    /// <summary>Re-applies each row's selection state.</summary>
    public void ApplySelection()
    {
        foreach (var row in _order) row.ApplySelection();
    }

    /// <summary>Rebinds every row so timestamps pick up the current time format.</summary>
    public void RefreshTimeFormat()
    {
        foreach (var row in _order) row.Bind(row.Vm);
    }

    /// <summary>Which insertion slot (0..n over the task cards, date headers
    /// excluded) the pointer is closest to: a pointer in a row's upper half means
    /// before that row; past the last row means the end.</summary>
    private int DropIndexAt(double y)
    {
        var index = 0;
        foreach (var row in _order)
        {
            if (row.Vm.IsHeaderOnly) continue;
            // If the coordinate translation fails, that card is counted as passed rather than
            // matched.
            if (row.Widget.TranslateCoordinates(this, 0, 0, out _, out var rowY) &&
                y < rowY + row.Widget.GetHeight() / 2.0)
                return index;
            // index counts task cards only, so the slot matches the card numbering MarkDrop and
            // Host.DropAt use; with three cards it ranges 0..3.
            index++;
        }

        return index;
    }

    /// <summary>The drop-before line on the slot under the pointer; at the end slot
    /// the bottom edge of the last row instead.</summary>
    private void MarkDrop(int index)
    {
        var cards = _order.Where(r => !r.Vm.IsHeaderOnly).ToList();
        for (var i = 0; i < cards.Count; i++)
            cards[i].SetDropMark(i == index, index >= cards.Count && i == cards.Count - 1);
    }

    private void ClearDropMarks()
    {
        foreach (var row in _order) row.SetDropMark(false, false);
    }
}
