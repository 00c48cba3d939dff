/*
 * Shows a one-line text prompt whose entry is re-checked on every text change. Each check enables
 * or disables the confirm control and shows or hides an inline error line. Confirming by click or
 * Enter runs check again, and only when it passes does it close the dialog and hand the text to
 * onConfirm. Cancel just closes.
 */
using BravelyAccountGtk;
using Gtk;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// A one-line text prompt: a heading, a field (prefilled with <paramref name="initial"/>), a live inline
/// error line (<paramref name="check"/> returns the OK flag and the message), and Cancel / confirm
/// controls.
/// </summary>
internal static class TextPromptDialog
{
    public static void Show(Widget owner, string title, string message, string placeholder,
        string confirmLabel, string cancelLabel, string initial,
        Func<string, (bool ok, string? error)> check, Action<string> onConfirm, int maxLength = 0)
    {
        var dialog = ViewsDialog.Window(owner, title, width: 380);
        var body = ViewsDialog.Body();
        body.Append(ViewsDialog.Heading(title));
        if (!string.IsNullOrEmpty(message))
            body.Append(ViewsDialog.Text(message, muted: true));

        var entry = new Entry { Hexpand = true };
        entry.AddCssClass("td-input");
        entry.SetPlaceholderText(placeholder);
        // A maxLength of zero or less skips this call, so the entry keeps its own default limit.
        if (maxLength > 0)
            entry.SetMaxLength(maxLength);
        entry.SetText(initial);
        body.Append(entry);

        var error = ViewsDialog.Text("", muted: false);
        error.AddCssClass("td-danger");
        error.Visible = false;
        body.Append(error);

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        buttons.Append(ViewsDialog.Button(cancelLabel, "td-flat", dialog.Close));
        // The no-op action is a placeholder; the real handler is attached below, once Confirm is
        // defined.
        var confirm = ViewsDialog.Button(confirmLabel, "td-cta", () => { });
        buttons.Append(confirm);
        body.Append(buttons);

        // Validates the field; enables the confirm control and shows/clears the inline error.
        void Validate()
        {
            var (ok, errorText) = check(entry.GetText());
            confirm.Sensitive = ok;
            error.SetText(errorText ?? "");
            // The error line is hidden when the message is null or empty, so check can disable
            // confirm without showing any text.
            error.Visible = !string.IsNullOrEmpty(errorText);
        }

        void Confirm()
        {
            var text = entry.GetText();
            // Pressing Enter in the entry reaches this path even while confirm is insensitive, so
            // the text is checked again here.
            if (!check(text).ok)
                return;
            dialog.Close();
            onConfirm(text);
        }

        confirm.OnClicked += (_, _) => Confirm();
        entry.OnActivate += (_, _) => Confirm();
        entry.OnNotify += (_, e) =>
        {
            // Only changes to the text property trigger validation; other property notifications
            // are ignored.
            if (e.Pspec.GetName() == "text")
                Validate();
        };
        // Validates the prefilled initial value so the confirm state and error line are set before
        // the dialog appears.
        Validate();

        dialog.SetChild(body);
        dialog.Present();
        entry.GrabFocus();
    }
}
