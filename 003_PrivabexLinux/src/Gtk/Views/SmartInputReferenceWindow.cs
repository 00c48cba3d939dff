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
        var heading = Label.New("Smart Input Reference");
        heading.AddCssClass("td-h2");
        heading.Halign = Align.Start;
        body.Append(heading);

        foreach (var section in SmartInputReference.Sections)
        {
            var title = Label.New(section.Emoji + "  " + section.Title);
            title.AddCssClass("td-h3");
            title.Halign = Align.Start;
            body.Append(title);
            var grid = Grid.New();
            grid.ColumnSpacing = 16;
            grid.RowSpacing = 4;
            for (var i = 0; i < section.Rows.Count; i++)
            {
                var keyword = Label.New(section.Rows[i].Keyword);
                keyword.AddCssClass("td-accent");
                keyword.Halign = Align.Start;
                keyword.Xalign = 0;
                grid.Attach(keyword, 0, i, 1, 1);
                var description = Label.New(section.Rows[i].Description);
                description.AddCssClass("td-muted");
                description.Halign = Align.Start;
                description.Xalign = 0;
                description.Wrap = true;
                grid.Attach(description, 1, i, 1, 1);
            }
            body.Append(grid);
        }

        var tips = Label.New("Tips");
        tips.AddCssClass("td-h3");
        tips.Halign = Align.Start;
        body.Append(tips);
        foreach (var tip in SmartInputReference.Tips)
        {
            var line = Label.New(tip.Emoji + "  " + tip.Text);
            line.AddCssClass("td-muted");
            line.Halign = Align.Start;
            line.Xalign = 0;
            line.Wrap = true;
            body.Append(line);
        }

        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetChild(body);
        return scroller;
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
