/*
 * Shows a read-only preview of a starter template: a heading made from the icon's emoji and the
 * template name, an item-count line, and the checklist titles inside a scroll area. Make a Copy
 * and Apply each close the window before running their callback. Cancel only closes it. The window
 * is returned to the caller.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The starter-template preview sheet: a read-only list of the template's checklist
/// plus two actions -- apply it or make a copy of it.
/// Starters are never editable themselves.</summary>
internal static class StarterTemplateDialog
{
    public static Window Show(Widget owner, Template starter, Action onApply, Action onCopy)
    {
        var dialog = ViewsDialog.Window(owner, starter.Name, 420);

        var content = ViewsDialog.Body();
        content.Append(ViewsDialog.Heading(ProjectAppearance.EmojiForIcon(starter.Icon) + "  " + starter.Name));
        content.Append(ViewsDialog.Text(TemplateArrangement.Detail(starter.Items.Count, true), muted: true));

        var items = GtkUi.Box(Orientation.Vertical, 4);
        // Titles are listed by SortOrder, not by their position in the Items collection.
        foreach (var item in starter.Items.OrderBy(i => i.SortOrder))
        {
            items.Append(ViewsDialog.Text("•  " + item.Title, muted: false));
        }
        // The list takes its natural height up to 320 pixels and then scrolls, vertically only.
        var scroll = new ScrolledWindow { PropagateNaturalHeight = true, MaxContentHeight = 320 };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetChild(items);
        content.Append(scroll);

        var buttons = GtkUi.Box();
        buttons.Halign = Align.End;
        buttons.Append(ViewsDialog.Button("Cancel", "td-flat", () => dialog.Close()));
        buttons.Append(ViewsDialog.Button("Make a Copy", "td-flat", () => { dialog.Close(); onCopy(); }));
        buttons.Append(ViewsDialog.Button("Apply to Project...", "td-cta", () => { dialog.Close(); onApply(); }));
        content.Append(buttons);

        dialog.SetChild(content);
        dialog.Present();
        return dialog;
    }
}
