/*
 * Builds and shows a small window for renaming or deleting a group, with a heading, an optional
 * message, a name entry prefilled with the current name, an optional extra button, and a
 * Delete/Cancel/Save row. Each action button closes the window before it runs its callback. Save
 * fires from the button or from Enter through one local function, which trims the text and ignores
 * blank input. The Save button's sensitivity follows the same trimmed, non-blank rule as the text
 * changes.
 */
using BravelyAccountGtk;
using Gtk;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// Port of macOS TodoGroupManager.swift's EditGroupPopover: rename field, a destructive
/// delete, and Cancel/Save — Save and ⏎ gated by the same non-blank rule the popover uses.
/// <paramref name="extra"/> adds one neutral button above the button row (the host uses
/// it for the "Edit Projects" escape hatch).
/// </summary>
internal static class EditGroupDialog
{
    public static Window Show(Widget owner, string name, Action<string> onSave, Action onDelete, string? title = null, string message = "Rename or delete this group. Deleting moves its projects to the default group.", (string label, Action action)? extra = null)
    {
        Window dialog = ViewsDialog.Window(owner, title ?? "Edit Group", 400);
        Box content = ViewsDialog.Body();
        content.Append(ViewsDialog.Heading(title ?? "Edit Group"));
        if (!string.IsNullOrEmpty(message)) content.Append(ViewsDialog.Text(message, true));

        Entry entry = new() { Hexpand = true };
        entry.AddCssClass("td-input");
        entry.SetPlaceholderText("Group name");
        entry.SetMaxLength(60);
        entry.SetText(name);
        content.Append(entry);

        if (extra is { } more)
        {
            // The dialog closes before the extra action runs, so anything that action opens
            // appears after this window is gone.
            Button button = ViewsDialog.Button(more.label, "td-flat", () => { dialog.Close(); more.action(); });
            button.Halign = Align.Start;
            content.Append(button);
        }
        Box buttons = GtkUi.Box(Orientation.Horizontal, 8);
        Button delete = ViewsDialog.Button("Delete Group", "td-flat", () => { dialog.Close(); onDelete(); });
        if (delete.GetChild() is Label deleteLabel) deleteLabel.AddCssClass("td-danger");
        delete.Hexpand = true;
        delete.Halign = Align.Start;
        buttons.Append(delete);
        buttons.Append(ViewsDialog.Button("Cancel", "td-flat", () => dialog.Close()));
        // Save starts with an empty handler; the real handler is attached below once SaveTapped
        // exists, so clicking and pressing Enter share one path.
        Button save = ViewsDialog.Button("Save", "td-cta", () => { });
        buttons.Append(save);
        content.Append(buttons);

        void SaveTapped()
        {
            // The trimmed text is what gets saved, so "  Home  " saves as "Home" and "   " does
            // nothing.
            string text = entry.GetText().Trim();
            if (text.Length == 0) return;
            dialog.Close();
            onSave(text);
        }

        save.OnClicked += (_, _) => SaveTapped();
        entry.OnActivate += (_, _) => SaveTapped();
        entry.OnNotify += (_, e) =>
        {
            // Only "text" notifications matter here; other property changes on the entry are
            // ignored.
            if (e.Pspec.GetName() == "text") save.Sensitive = entry.GetText().Trim().Length > 0;
        };
        // The initial state comes from the incoming name, because the SetText above ran before
        // this notify handler was attached.
        save.Sensitive = name.Trim().Length > 0;

        dialog.SetChild(content);
        dialog.Present();
        entry.GrabFocus();
        return dialog;
    }
}
