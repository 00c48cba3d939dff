using Privabex.Sync.Parsing;

namespace Privabex.Linux.Gtk.Views;

/// <summary>A task title as Pango markup: its text escaped and each web link in it an anchor
/// that opens in the browser.</summary>
internal static class TaskTitleMarkup
{
    public static void Apply(global::Gtk.Label label, string title)
    {
        title ??= "";
        var markup = new System.Text.StringBuilder();
        var from = 0;
        foreach (var link in TaskTitleLinks.Links(title))
        {
            // The links come in title order, so each is looked for after the one before.
            var at = title.IndexOf(link.Text, from, StringComparison.Ordinal);
            if (at < 0) continue;
            var url = Escape(link.Url);
            markup.Append(Escape(title[from..at]))
                .Append("<a href=\"").Append(url).Append("\" title=\"").Append(url).Append("\">")
                .Append(Escape(link.Text)).Append("</a>");
            from = at + link.Text.Length;
        }
        markup.Append(Escape(title[from..]));
        label.SetMarkup(markup.ToString());
    }

    public static string Escape(string? text) =>
        string.IsNullOrEmpty(text) ? "" : GLib.Functions.MarkupEscapeText(text, -1);

    /// <summary>A link click opens the address itself; returning true keeps GTK from opening it
    /// a second time and keeps the click from reaching the row under it.</summary>
    public static void WireOpen(global::Gtk.Label label) =>
        label.OnActivateLink += (_, e) =>
        {
            PrivabexUi.OpenUrl(e.Uri);
            return true;
        };
}
