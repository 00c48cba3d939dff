/*
 * Builds the GTK widgets for Smart Input. TodayTips lists the reference tips for the empty Today
 * view. SettingsRows builds the Inbox Toast switch, which writes straight to the shell view model,
 * plus a help button and a button that opens the reference window. The help button opens the modal
 * Alert, which is also public for other callers. Each call creates new widgets and keeps no state.
 */
using BravelyAccountGtk;
using Gsk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

internal static class SmartInputViews
{
    /// <summary>Today empty-state tips (Smart Input reference first three).</summary>
    public static Box TodayTips()
    {
        // One horizontal row per tip, in the order of SmartInputReference.TodayTips; an empty list
        // yields an empty centered box.
        var box = GtkUi.Box(Orientation.Vertical, 4);
        box.Halign = Align.Center;
        box.MarginTop = 14;
        foreach (var tip in SmartInputReference.TodayTips)
        {
            var row = GtkUi.Box(Orientation.Horizontal, 8);
            var em = Label.New(tip.Emoji);
            em.AddCssClass("td-accent");
            // A fixed 22-pixel emoji column keeps every tip's text starting at the same x,
            // whatever the glyph width.
            em.WidthRequest = 22;
            var txt = Label.New(tip.Text);
            txt.AddCssClass("td-muted");
            txt.Halign = Align.Start;
            txt.Xalign = 0;
            row.Append(em);
            row.Append(txt);
            box.Append(row);
        }
        return box;
    }

    /// <summary>Settings pane content for Smart Input: toast switch, inline help, reference button.</summary>
    public static Box SettingsRows(MainWindowViewModel shell)
    {
        // The switch reads shell.ShowInboxToast only once, here at build time; nothing here
        // listens for later changes to that property.
        var box = GtkUi.Box(Orientation.Vertical, 6);

        // Row: Inbox Toast label · [?] · switch (hexpand spacer pushes switch right)
        var row = GtkUi.Box(Orientation.Horizontal, 8);
        var label = Label.New("Inbox Toast");
        label.Halign = Align.Start;
        row.Append(label);

        // [?] inline help button
        var help = Button.NewWithLabel("?");
        help.AddCssClass("td-flat");
        help.Valign = Align.Center;
        help.TooltipText = "About Inbox Toast";
        // Passing the help button as owner lets Alert find the parent window through the button's
        // root.
        help.OnClicked += (_, _) =>
            Alert(
                help,
                "Inbox Toast",
                "When a task created from Today lands in Inbox instead of Today, Todoing.ly explains why the first time. After that, Inbox Toast gives you the quick reminder when a task without a date or project goes to Inbox.",
                "Got it");
        row.Append(help);

        // The empty expanding box soaks up spare width, so the switch ends up at the far end of
        // the row.
        var spacer = GtkUi.Box(Orientation.Horizontal, 0);
        spacer.Hexpand = true;
        row.Append(spacer);

        var sw = new Switch { Valign = Align.Center };
        // The state is set before the handler is attached, so this initial value is not written
        // back to the shell.
        sw.SetActive(shell.ShowInboxToast);
        sw.OnStateSet += (_, e) =>
        {
            shell.ShowInboxToast = e.State;
            // Returning false lets GTK's default handler apply the new state to the switch;
            // returning true would leave the switch's visual state to this handler.
            return false;
        };
        row.Append(sw);
        box.Append(row);

        // Subtext below switch
        var sub = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
        sub.AddCssClass("td-muted");
        sub.SetText("Shows a quick reminder when a task without a date or project goes to Inbox.");
        box.Append(sub);

        // Smart Input Reference button (left-aligned below the sub text)
        var refButton = Button.NewWithLabel("Smart Input Reference");
        refButton.AddCssClass("td-flat");
        refButton.Halign = Align.Start;
        refButton.OnClicked += (_, _) =>
        {
            // GetRoot is cast with as, so a button not inside a Window passes null as the parent.
            SmartInputReferenceWindow.Present(refButton.GetRoot() as global::Gtk.Window);
            shell.TrackSmartInputReferenceOpened();
        };
        box.Append(refButton);

        return box;
    }

    /// <summary>In-app small dialog — heading, body, single action button.</summary>
    public static void Alert(Widget owner, string heading, string body, string buttonLabel)
    {
        // A plain Window made modal and transient for the owner's root window; if the owner isn't
        // rooted in a Window, the parent is null.
        var dialog = global::Gtk.Window.New();
        dialog.SetModal(true);
        dialog.SetTransientFor(owner.GetRoot() as global::Gtk.Window);
        dialog.SetTitle(heading);
        dialog.SetDefaultSize(440, 200);
        dialog.AddCssClass("bravely-root");
        dialog.AddCssClass("td-root");

        var box = GtkUi.Box(Orientation.Vertical, 12);
        box.MarginStart = box.MarginEnd = box.MarginTop = box.MarginBottom = 20;

        var h = Label.New(heading);
        h.AddCssClass("td-h2");
        h.Halign = Align.Start;
        box.Append(h);

        var b = Label.New(body);
        b.Wrap = true;
        b.Xalign = 0;
        b.Halign = Align.Start;
        // A 52-character cap on the label's natural width makes long bodies wrap inside the
        // 440-pixel default width.
        b.MaxWidthChars = 52;
        b.AddCssClass("td-muted");
        box.Append(b);

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        // Vexpand with Valign End pins the button row to the bottom when the dialog is taller than
        // its content.
        buttons.Vexpand = true;
        buttons.Valign = Align.End;
        var ok = Button.NewWithLabel(buttonLabel);
        ok.AddCssClass("td-cta");
        ok.OnClicked += (_, _) => dialog.Close();
        buttons.Append(ok);
        box.Append(buttons);

        dialog.SetChild(box);
        // Present returns at once; Alert does not wait for the user to close the dialog.
        dialog.Present();
    }
}
