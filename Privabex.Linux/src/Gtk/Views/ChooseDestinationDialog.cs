/*
 * Builds and shows a dialog that lists each move target as a flat, left-aligned button under the
 * title and a muted heading line. Clicking a target closes the dialog and then passes that target
 * to onChosen; Cancel only closes it.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The destination chooser dialog: one flat button per destination.</summary>
internal static class ChooseDestinationDialog
{
    public static void Show(Widget owner, string title, string heading,
        IReadOnlyList<MoveTarget> targets, Action<MoveTarget> onChosen)
    {
        var dialog = ViewsDialog.Window(owner, title, width: 400);
        var body = ViewsDialog.Body();
        body.Append(ViewsDialog.Heading(title));
        body.Append(ViewsDialog.Text(heading, muted: true));
        var list = GtkUi.Box(Orientation.Vertical, 2);
        foreach (var target in targets)
        {
            var captured = target;
            var row = Button.NewWithLabel(target.Name);
            row.AddCssClass("td-flat");
            if (row.GetChild() is Label label)
            {
                label.Halign = Align.Start;
                label.Xalign = 0;
            }
            row.OnClicked += (_, _) =>
            {
                // The dialog is closed before onChosen runs, so it is already gone whatever the
                // callback does.
                dialog.Close();
                onChosen(captured);
            };
            list.Append(row);
        }

        // The list keeps its natural height up to 420, then scrolls vertically, with horizontal
        // scrolling turned off.
        var scroll = new ScrolledWindow { PropagateNaturalHeight = true, MaxContentHeight = 420 };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetChild(list);
        body.Append(scroll);

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        buttons.Append(ViewsDialog.Button("Cancel", "td-flat", dialog.Close));
        body.Append(buttons);

        dialog.SetChild(body);
        dialog.Present();
    }
}
