/*
 * Lists templates under section headings, with each row a flat button showing emoji, name and
 * detail. Clicking a row applies that template through the model on the UI dispatcher, closes the
 * window, and passes the heading returned by ApplyAsync to onApplied. Cancel just closes.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The "Apply to Project..." picker: templates listed by section, one click applies
/// and closes.</summary>
internal static class UseTemplateDialog
{
    public static Window Show(Widget owner, UseTemplateSheetModel model, Action<string> onApplied)
    {
        var dialog = ViewsDialog.Window(owner, "Use Template", 400);

        var content = ViewsDialog.Body();
        content.Append(ViewsDialog.Heading("Use Template"));

        var listing = GtkUi.Box(Orientation.Vertical, 2);
        // There is one flag for the whole window, so the first row clicked wins. Nothing resets
        // it, because the window closes once ApplyAsync returns.
        bool applying = false;
        foreach (var (title, rows) in model.Sections)
        {
            var heading = Label.New(title);
            heading.AddCssClass("td-section");
            heading.Halign = Align.Start;
            heading.Xalign = 0;
            // The top margin of 8 separates each section heading from the rows above it.
            heading.MarginTop = 8;
            listing.Append(heading);

            foreach (var row in rows)
            {
                var inner = GtkUi.Box(Orientation.Horizontal, 10);
                inner.Append(Label.New(row.Emoji));
                var text = GtkUi.Box(Orientation.Vertical, spacing: 0);
                var name = Label.New(row.Name);
                name.Halign = Align.Start;
                name.Xalign = 0;
                text.Append(name);
                var detail = Label.New(row.Detail);
                detail.AddCssClass("td-muted");
                detail.Halign = Align.Start;
                detail.Xalign = 0;
                text.Append(detail);
                inner.Append(text);

                var button = Button.New();
                button.SetChild(inner);
                button.AddCssClass("td-flat");
                var template = row.Template;
                button.OnClicked += (_, _) =>
                {
                    if (applying) return;
                    applying = true;
                    UiDispatcher.Post(async () =>
                    {
                        // The heading string from ApplyAsync reaches onApplied only after the
                        // window has closed.
                        var appliedHeading = await model.ApplyAsync(template);
                        dialog.Close();
                        onApplied(appliedHeading);
                    });
                };
                listing.Append(button);
            }
        }
        // The list takes its natural height up to 420 pixels, then scrolls vertically only.
        var scroll = new ScrolledWindow { PropagateNaturalHeight = true, MaxContentHeight = 420 };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetChild(listing);
        content.Append(scroll);

        var buttons = GtkUi.Box();
        buttons.Halign = Align.End;
        buttons.Append(ViewsDialog.Button("Cancel", "td-flat", () => dialog.Close()));
        content.Append(buttons);

        dialog.SetChild(content);
        dialog.Present();
        return dialog;
    }
}
