using BravelyAccountGtk;
using Gtk;

namespace Privabex.Linux.Gtk.Views;

/// <summary>A row of round initial badges for a task's assignees ("+2" for the rest); read-only.</summary>
internal static class AssigneeBadgeStrip
{
    public static global::Gtk.Box Create(IReadOnlyList<string> letters, string? summary = null)
    {
        var strip = GtkUi.Box(Orientation.Horizontal, 2);
        strip.Valign = Align.Center;
        strip.TooltipText = summary;
        Fill(strip, letters);
        return strip;
    }

    public static void Fill(global::Gtk.Box strip, IReadOnlyList<string> letters)
    {
        // The next sibling is read before Remove, since a removed child no longer links to it.
        for (var child = strip.GetFirstChild(); child != null;)
        {
            var next = child.GetNextSibling();
            strip.Remove(child);
            child = next;
        }
        foreach (var letter in letters)
        {
            var badge = Label.New(letter);
            badge.AddCssClass("td-pill");
            badge.AddCssClass("td-accent-pill");
            badge.Valign = Align.Center;
            strip.Append(badge);
        }
        strip.Visible = letters.Count > 0;
    }
}
