/*
 * Factory helpers that give every task dialog the same shape. Window creates a modal, fixed-size
 * window over the owner's top-level window that closes on Escape, and Body, Heading, Text and
 * Button create the padded content box and its styled children.
 */
using BravelyAccountGtk;
using Gtk;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The shared shell of the task dialogs.</summary>
internal static class ViewsDialog
{
    /// <summary>Modal dialog transient over <paramref name="owner"/>'s window.</summary>
    public static global::Gtk.Window Window(Widget owner, string title, int width)
    {
        var dialog = global::Gtk.Window.New();
        dialog.SetModal(true);
        // If the owner's root is not a Window, the as cast yields null and the dialog gets no
        // transient parent.
        dialog.SetTransientFor(owner.GetRoot() as global::Gtk.Window);
        dialog.SetTitle(title);
        // A height of -1 leaves the height to the content's natural size.
        dialog.SetDefaultSize(width, -1);
        dialog.SetResizable(false);
        var keys = global::Gtk.EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Returning true stops further handling of the key.
            if (e.Keyval == Gdk.Constants.KEY_Escape)
            {
                dialog.Close();
                return true;
            }
            return false;
        };
        // Escape closes the window without calling any dialog callback, which is how these dialogs
        // cancel.
        dialog.AddController(keys);
        return dialog;
    }

    public static global::Gtk.Box Body()
    {
        var box = GtkUi.Box(Orientation.Vertical, 10);
        box.MarginStart = 20;
        box.MarginEnd = 20;
        box.MarginTop = 18;
        box.MarginBottom = 18;
        return box;
    }

    public static global::Gtk.Label Heading(string text)
    {
        var label = global::Gtk.Label.New(text);
        label.AddCssClass("td-h2");
        label.Halign = global::Gtk.Align.Start;
        label.Xalign = 0f;
        return label;
    }

    public static global::Gtk.Label Text(string text, bool muted = false)
    {
        var label = global::Gtk.Label.New(text);
        label.Wrap = true;
        label.Xalign = 0f;
        label.Halign = global::Gtk.Align.Start;
        // Capping the natural width at 56 characters makes long texts wrap instead of widening the
        // dialog.
        label.MaxWidthChars = 56;
        if (muted)
            label.AddCssClass("td-muted");
        return label;
    }

    public static global::Gtk.Button Button(string label, string css, System.Action onClick)
    {
        var button = global::Gtk.Button.NewWithLabel(label);
        button.AddCssClass(css);
        button.OnClicked += (_, _) => onClick();
        return button;
    }
}
