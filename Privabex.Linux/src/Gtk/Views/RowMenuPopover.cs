/*
 * Turns the items from TaskRowController.BuildMenu into a popover of flat buttons that points at
 * the click position. Show builds the popover, hands each top-level item to Add, and wraps the
 * result in a vertically scrolling window. Add draws separators and flattens submenus into an
 * upper-cased section header followed by indented child rows. It wires every leaf button to close
 * the popover and then pass the item, task, move callback and surface name to
 * TaskRowController.InvokeAsync.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The task row menu: a popover of flat item buttons built from
/// <see cref="TaskRowController.BuildMenu"/>.
/// </summary>
internal static class RowMenuPopover
{
    public static void Show(Widget anchor, double x, double y, TaskRowController rows, TLTask task,
        IReadOnlyList<ColumnTarget>? columns = null, string? currentColumn = null,
        System.Func<TLTask, string, Task>? moveToColumn = null, string surface = "row")
    {
        var items = rows.BuildMenu(task, columns, currentColumn);
        // An empty menu shows nothing rather than an empty popover.
        if (items.Count == 0)
            return;

        var pop = Popover.New();
        pop.SetParent(anchor);
        pop.SetHasArrow(false);
        var box = GtkUi.Box(Orientation.Vertical, 2);
        box.MarginStart = 6;
        box.MarginEnd = 6;
        box.MarginTop = 6;
        box.MarginBottom = 6;
        foreach (var item in items)
            Add(box, item, pop, rows, task, moveToColumn, surface, nested: false);

        // The scroller grows to the menu's natural height up to 520 pixels and scrolls vertically
        // only beyond that.
        var scroll = new ScrolledWindow { PropagateNaturalHeight = true, MaxContentHeight = 520 };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetChild(box);
        pop.SetChild(scroll);
        // Unparented inside the Closed handler, which GTK emits once the popover is hidden, so its
        // surface goes at once: a hidden one left for a later turn can take the pointer focus, and
        // GTK 4.8 then crashes on the next layout after it is gone.
        pop.OnClosed += (_, _) => pop.Unparent();
        // A 1×1 rectangle at the given coordinates makes the popover point at the clicked spot
        // inside anchor rather than at the whole widget.
        pop.SetPointingTo(new Gdk.Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        pop.Popup();
    }

    private static void Add(Box box, RowMenuItem item, Popover pop, TaskRowController rows, TLTask task,
        System.Func<TLTask, string, Task>? moveToColumn, string surface, bool nested)
    {
        if (item.IsSeparator)
        {
            box.Append(Separator.New(Orientation.Horizontal));
            return;
        }
        // A submenu does not open a second popover: its children are appended into the same box
        // under a header, and the recursion passes nested as true so their labels get indented.
        if (item.Children is { } children)
        {
            box.Append(Separator.New(Orientation.Horizontal));
            var subHeader = Label.New(item.Label.ToUpperInvariant());
            subHeader.AddCssClass("td-section");
            subHeader.Halign = Align.Start;
            subHeader.Xalign = 0f;
            subHeader.MarginStart = 6;
            subHeader.MarginTop = 4;
            box.Append(subHeader);
            foreach (var child in children)
                Add(box, child, pop, rows, task, moveToColumn, surface, nested: true);
            return;
        }

        var row = GtkUi.Box(Orientation.Horizontal, 12);
        // A checked item gets a check-mark prefix at any depth; otherwise submenu children get
        // four spaces of indent and top-level items get none.
        var label = Label.New((item.IsChecked ? "✓ " : nested ? "    " : "") + item.Label);
        label.Halign = Align.Start;
        label.Xalign = 0f;
        label.Hexpand = true;
        if (item.IsDestructive)
            label.AddCssClass("td-danger");
        row.Append(label);
        if (!string.IsNullOrEmpty(item.Hint))
        {
            var hint = Label.New(item.Hint);
            hint.AddCssClass("td-menu-hint");
            row.Append(hint);
        }
        var button = Button.New();
        button.SetChild(row);
        button.AddCssClass("td-flat");
        button.Halign = Align.Fill;
        button.OnClicked += (_, _) =>
        {
            // The popover is hidden before the item runs; InvokeAsync is called without awaiting,
            // so the click handler returns at once.
            pop.Popdown();
            rows.InvokeAsync(item, task, moveToColumn, surface);
        };
        box.Append(button);
    }
}
