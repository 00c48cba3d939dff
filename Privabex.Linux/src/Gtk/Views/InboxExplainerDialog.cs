/*
 * Shows a dialog with a fixed heading and one bullet line for each entry in
 * InboxExplainer.Reasons. Close and Got it both just close the dialog.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The "why did my task go to Inbox?" explainer, with a suggested-action button to Inbox.</summary>
internal static class InboxExplainerDialog
{
    public static void Show(Widget owner, Action onOpenInbox)
    {
        var dialog = ViewsDialog.Window(owner, "Where did my task go?", width: 460);
        var body = ViewsDialog.Body();
        body.Append(ViewsDialog.Heading("Where did my task go?"));
        body.Append(ViewsDialog.Text("Your task was saved, but it went to Inbox. Here is why:"));
        foreach (var reason in InboxExplainer.Reasons)
            body.Append(ViewsDialog.Text("•  " + reason));

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        buttons.Append(ViewsDialog.Button("Close", "td-flat", dialog.Close));
        buttons.Append(ViewsDialog.Button("Got it", "td-ghost", dialog.Close));
        // Only this control calls back, and it closes the dialog first.
        buttons.Append(ViewsDialog.Button("Open Inbox", "td-cta", () => { dialog.Close(); onOpenInbox(); }));
        body.Append(buttons);

        dialog.SetChild(body);
        dialog.Present();
    }
}
