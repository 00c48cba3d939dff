/*
 * Builds and presents a small confirmation window over the owner widget. Keep Editing only closes
 * it, while Discard closes it and then runs the caller's callback.
 */
using BravelyAccountGtk;
using Gtk;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The shared "discard unsaved changes?" confirmation, reused by every editor sheet's
/// close guard.</summary>
internal static class DiscardChangesDialog
{
    public static void Show(global::Gtk.Widget owner, string message, Action onDiscard)
    {
        var dialog = ViewsDialog.Window(owner, "Discard changes?", 400);

        var content = ViewsDialog.Body();
        content.Append(ViewsDialog.Heading("Discard changes?"));
        content.Append(ViewsDialog.Text(message, muted: true));

        var buttons = GtkUi.Box();
        buttons.Halign = Align.End;
        buttons.Append(ViewsDialog.Button("Keep Editing", "td-flat", () => dialog.Close()));
        // The confirmation closes before onDiscard runs, so a callback that closes the editor
        // behind it finds this window already dismissed.
        buttons.Append(ViewsDialog.Button("Discard", "destructive-action", () =>
        {
            dialog.Close();
            onDiscard();
        }));
        content.Append(buttons);

        dialog.SetChild(content);
        dialog.Present();
    }
}
