/*
 * Builds a scrollable Smart Input reference card from SmartInputReference's sections and tips, and
 * shows it in a window of its own. Build stacks a heading, then for each section a title line and
 * a two-column grid of keywords and descriptions, then the tips. Present puts Build's result in a
 * new window over the given parent. Every label goes through Text, which left-aligns and wraps it.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The Smart Input reference card: each section's keywords with what they do, then the
/// tips; opened from Settings in a window of its own.</summary>
internal static class SmartInputReferenceWindow
{
    public static Widget Build()
    {
        var body = GtkUi.Box(Orientation.Vertical, 14);
        body.MarginStart = body.MarginEnd = body.MarginTop = body.MarginBottom = 18;
        body.Append(Text("Smart Input Reference", "td-h2"));

        foreach (var section in SmartInputReference.Sections)
        {
            body.Append(Text(section.Emoji + "  " + section.Title, "td-h3"));
            var grid = Grid.New();
            grid.ColumnSpacing = 16;
            grid.RowSpacing = 4;
            // Row i holds the keyword in column 0 and its description in column 1, so all keywords
            // line up in one column.
            for (var i = 0; i < section.Rows.Count; i++)
            {
                grid.Attach(Text(section.Rows[i].Keyword, "td-accent"), 0, i, 1, 1);
                grid.Attach(Text(section.Rows[i].Description, "td-muted"), 1, i, 1, 1);
            }
            body.Append(grid);
        }

        body.Append(Text("Tips", "td-h3"));
        foreach (var tip in SmartInputReference.Tips)
            body.Append(Text(tip.Emoji + "  " + tip.Text, "td-muted"));

        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        // With no horizontal scrolling, long labels wrap to the window's width; a vertical
        // scrollbar appears only when the content is taller than the window.
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetChild(body);
        return scroller;
    }

    private static Label Text(string text, string css)
    {
        var label = Label.New(text);
        label.AddCssClass(css);
        label.Halign = Align.Start;
        // Halign puts the label at the start of its cell, and Xalign 0 also left-aligns each
        // wrapped line inside it.
        label.Xalign = 0;
        label.Wrap = true;
        return label;
    }

    public static void Present(global::Gtk.Window? parent)
    {
        var window = global::Gtk.Window.New();
        window.SetTransientFor(parent);
        window.SetTitle("Smart Input Reference");
        window.SetDefaultSize(520, 640);
        window.AddCssClass("bravely-root");
        window.AddCssClass("td-root");
        window.SetChild(Build());
        window.Present();
    }
}
