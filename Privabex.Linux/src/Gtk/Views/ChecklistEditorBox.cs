using BravelyAccountGtk;
using Gdk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The shared checklist editor: each row carries a drag handle, an optional completed toggle, a title
/// field, a more menu (move up / move down) and a delete button; "Add item…" at the bottom adds a row.
/// Drag a row by the handle on its leading edge to reorder it.
/// <para>Reorders and removes call the model's methods directly; title edits are written to the item
/// as they are typed.</para>
/// <para>canToggle / canEdit freeze the controls for a read-only rendering: with canEdit false the
/// handle, more and delete buttons and the add row are hidden and the title fields are insensitive.</para>
/// </summary>
internal sealed class ChecklistEditorBox : Box
{
    private readonly ChecklistModel _model;
    private readonly Box _rows;
    private readonly Entry _add;
    private readonly bool _showsToggle, _canToggle, _canEdit;
    /// <summary>
    /// Kept in display order and rebuilt together with the child widgets; hit-testing and drop
    /// marking use it as the row order.
    /// </summary>
    private readonly List<(SubtaskEditItem item, Widget row)> _rowWidgets = [];

    public ChecklistEditorBox(ChecklistModel model, bool showsToggle = true,
        string? addPlaceholder = null, bool canToggle = true, bool canEdit = true)
        : base(GtkUi.NoArgs)
    {
        _model = model;
        _showsToggle = showsToggle;
        _canToggle = canToggle;
        _canEdit = canEdit;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 6);
        ViewsCss.Ensure();

        _rows = GtkUi.Box(Orientation.Vertical, 6);
        // Drop over the list finds its slot from the pointer's height.
        var drop = DropTarget.New(GObject.Type.String, Gdk.DragAction.Move);
        // The insertion mark follows the pointer, and the Move action is accepted at every
        // position.
        drop.OnMotion += (_, e) => { MarkDrop(DropIndexAt(e.Y)); return Gdk.DragAction.Move; };
        drop.OnLeave += (_, _) => MarkDrop(-1);
        drop.OnDrop += (_, e) =>
        {
            MarkDrop(-1);
            try
            {
                var id = e.Value.GetString();
                // The payload is an item id. An empty id or one no longer in the list rejects the
                // drop.
                if (id is not { Length: > 0 } || _model.Items.FirstOrDefault(i => i.Id == id) is not { } dragged)
                    return false;
                // The slot is recomputed at the drop point rather than reusing the last motion
                // mark.
                _model.Drop(dragged, DropIndexAt(e.Y));
                return true;
            }
            catch { return false; }
        };
        _rows.AddController(drop);
        Append(_rows);

        var addRow = GtkUi.Box(Orientation.Horizontal, 6);
        _add = new Entry { Hexpand = true };
        _add.AddCssClass("td-input");
        _add.SetPlaceholderText(addPlaceholder ?? "Add item…");
        _add.OnActivate += (_, _) => AddTyped();
        addRow.Append(_add);
        var plus = Button.NewFromIconName("list-add-symbolic");
        plus.AddCssClass("td-flat");  // icon-only: the accessibility tree needs an explicit name
        GtkA11y.Name(plus, addPlaceholder ?? "Add item…");
        plus.OnClicked += (_, _) => AddTyped();
        addRow.Append(plus);
        addRow.Visible = canEdit;  // the frozen render shows existing items only
        Append(addRow);

        Rebuild();
        // Subscribed after the first build, so the initial rows are not built twice.
        _model.Items.CollectionChanged += OnItemsChanged;
        OnUnrealize += (_, _) => _model.Items.CollectionChanged -= OnItemsChanged;
    }

    /// <summary>The live row count.</summary>
    public int RowCount => _rowWidgets.Count;

    private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => UiDispatcher.Post(Rebuild);

    private void AddTyped()
    {
        // A null result means the model refused the text; the entry then keeps what was typed.
        if (_model.Add(_add.GetText()) is null) return;
        _add.SetText("");
        _add.GrabFocus();
    }

    private void Rebuild()
    {
        // The next sibling is read before Remove, because a removed child no longer links to its
        // siblings.
        for (var child = _rows.GetFirstChild(); child is not null;)
        {
            var next = child.GetNextSibling();
            _rows.Remove(child);
            child = next;
        }
        _rowWidgets.Clear();
        foreach (var item in _model.Items)
        {
            var row = BuildRow(item);
            _rows.Append(row);
            _rowWidgets.Add((item, row));
        }
    }

    private Widget BuildRow(SubtaskEditItem item)
    {
        var row = GtkUi.Box(Orientation.Horizontal, 6);

        var handle = Label.New("≡");
        handle.AddCssClass("td-menu-hint");
        handle.TooltipText = "Drag to reorder";
        var source = DragSource.New();
        source.SetActions(Gdk.DragAction.Move);
        // The drag carries only the item id as a string; the drop target looks the item up by that
        // id.
        source.OnPrepare += (_, _) => ContentProvider.NewForValue(new GObject.Value(item.Id));
        handle.AddController(source);
        handle.Visible = _canEdit;
        row.Append(handle);

        if (_showsToggle)
        {
            var check = new CheckButton { Valign = Align.Center };
            check.SetActive(item.IsCompleted);
            check.SetSensitive(_canToggle);
            GtkA11y.SetLabel(check, item.Title);
            check.OnToggled += (_, _) => item.IsCompleted = check.GetActive();
            row.Append(check);
        }

        var entry = new Entry { Hexpand = true };
        entry.AddCssClass("td-input");
        entry.SetText(item.Title);
        entry.SetSensitive(_canEdit);
        // Every text change is written to the item, one write per keystroke, with no separate
        // commit step.
        entry.OnNotify += (_, e) => { if (e.Pspec.GetName() == "text") item.Title = entry.GetText(); };
        row.Append(entry);

        var more = Button.NewFromIconName("view-more-symbolic");
        more.AddCssClass("td-flat");
        GtkA11y.Name(more, "More");
        more.Visible = _canEdit;
        more.OnClicked += (_, _) => ShowMenu(more, item);
        row.Append(more);

        var delete = Button.NewFromIconName("window-close-symbolic");
        delete.AddCssClass("td-flat");
        GtkA11y.Name(delete, string.IsNullOrWhiteSpace(item.Title) ? "Delete item" : "Delete " + item.Title);
        delete.Visible = _canEdit;
        delete.OnClicked += (_, _) => _model.Remove(item);
        row.Append(delete);

        return row;
    }

    private void ShowMenu(Widget anchor, SubtaskEditItem item)
    {
        var pop = Popover.New();
        // The popover is parented to the anchor only while it is open.
        pop.SetParent(anchor);
        var box = GtkUi.Box(Orientation.Vertical, 2);
        box.MarginStart = box.MarginEnd = box.MarginTop = box.MarginBottom = 6;
        foreach (var (name, delta) in new[] { ("Move Up", -1), ("Move Down", 1) })
        {
            var button = Button.NewWithLabel(name);
            button.AddCssClass("td-flat");
            button.Sensitive = _model.CanMove(item, delta);  // greyed at either end
            // The popover is closed before Move, because the move rebuilds rows and the anchor may
            // be removed.
            button.OnClicked += (_, _) => { pop.Popdown(); _model.Move(item, delta); };
            box.Append(button);
        }
        pop.SetChild(box);
        pop.OnClosed += (_, _) => pop.Unparent();
        pop.Popup();
    }

    /// <summary>The insertion slot for a pointer height: 0 over the first row's top half, count at/below the last row's bottom half.</summary>
    private int DropIndexAt(double y)
    {
        for (int slot = 0; slot < _rowWidgets.Count; slot++)
        {
            var row = _rowWidgets[slot].row;
            // A row whose position cannot be translated is skipped. Dropping above a row's
            // midpoint inserts before that row.
            if (row.TranslateCoordinates(_rows, 0, 0, out _, out var top) && y < top + row.GetHeight() / 2.0)
                return slot;
        }
        // Below every midpoint, or with no rows, the drop goes at the end.
        return _rowWidgets.Count;
    }

    /// <summary>Marks the insertion point: before the row at the index, or after the last row; -1 clears it.</summary>
    private void MarkDrop(int index)
    {
        for (int slot = 0; slot < _rowWidgets.Count; slot++)
        {
            var row = _rowWidgets[slot].row;
            row.RemoveCssClass("td-drop-before");
            row.RemoveCssClass("td-drop-after");
            // With a negative index each row is only cleared.
            if (index < 0) continue;
            // An index past the last row marks the last row's bottom edge, because there is no
            // following row to mark.
            if (slot == index) row.AddCssClass("td-drop-before");
            else if (index >= _rowWidgets.Count && slot == _rowWidgets.Count - 1) row.AddCssClass("td-drop-after");
        }
    }
}
