/*
 * Builds a test window with one card per sample task title and shows it. Each card's label is
 * rendered through the task-title markup. When a marker file is named, link activations and
 * primary-button releases on the card are appended to it as tab-separated "LINK" or "CARD" lines,
 * and links are not opened; otherwise links are wired to open normally.
 */
using System;
using Gio;
using Gtk;
using Pango;
using BravelyAccountGtk;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// Headless verification of the task-link clicking behaviors. When the
/// <c>PRIVABEX_SELFTEST_MARKER</c> environment variable names a marker file, link
/// activations on a card's label and releases on the card itself are appended to it.
/// </summary>
static class TaskLinkSelfTest
{
    public static void Present(global::Gtk.Application app)
    {
        string? marker = Environment.GetEnvironmentVariable("PRIVABEX_SELFTEST_MARKER");
        var win = ApplicationWindow.New(app);
        win.SetTitle("Privabex link selftest");
        win.SetDefaultSize(560, 240);
        var root = GtkUi.Box(Orientation.Vertical, 10);
        root.MarginStart = 16;
        root.MarginEnd = 16;
        root.MarginTop = 16;
        root.MarginBottom = 16;

        // The titles cover a link with a path and query string, markup-sensitive characters (&, <,
        // >) next to a link, and a title with no link.
        string[] cases =
        {
            "Review https://docs.google.com/document/d/EXAMPLE_DOCUMENT_ID/edit?tab=t.0 today",
            "Q3 P&L <review> & sign https://test.com",
            "Buy milk (no link here)",
        };

        foreach (var title in cases)
        {
            var card = GtkUi.Box(Orientation.Horizontal, 10);
            card.AddCssClass("td-card");
            var l = new Label
            {
                Halign = Align.Start,
                Xalign = 0,
                Wrap = true,
                Hexpand = true
            };
            l.MarginStart = 12;
            l.MarginEnd = 12;
            l.MarginTop = 9;
            l.MarginBottom = 9;
            TaskTitleMarkup.Apply(l, title);
            if (marker != null)
            {
                l.OnActivateLink += (_, linkArgs) =>
                {
                    System.IO.File.AppendAllText(marker, "LINK\t" + linkArgs.Uri + "\n");
                    // Returning true marks the activation as handled, so GTK's default handler
                    // does not open the URI.
                    return true;
                };
            }
            else
            {
                TaskTitleMarkup.WireOpen(l);
            }
            card.Append(l);

            var click = GestureClick.New();
            // Button 1 limits the gesture to primary-button clicks.
            click.SetButton(1);
            string captured = title;
            click.OnReleased += (_, _) =>
            {
                // The gesture is always attached, but it records only when a marker file is set.
                if (marker != null)
                    System.IO.File.AppendAllText(marker, "CARD\t" + captured + "\n");
            };
            card.AddController(click);
            root.Append(card);
        }

        win.SetChild(root);
        win.Present();
    }
}
