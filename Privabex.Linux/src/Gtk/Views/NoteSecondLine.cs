using System;
using Gtk;
using Pango;

namespace Privabex.Linux.Gtk.Views;

/// <summary>A note card's second line — the preview text and the author's name, display-truncated,
/// on one line. The truncated name carries the full name as its tooltip.</summary>
internal static class NoteSecondLine
{
    /// <summary>The author column's ceiling, in label characters — not a pixel width, so it holds
    /// up under high DPI or a large font.</summary>
    private const int MaxNameChars = 28;

    /// <summary>The line's widget, or <c>null</c> when it would be empty.</summary>
    public static Widget? Create(string preview, string? addedBy)
    {
        bool hasPreview = !string.IsNullOrEmpty(preview);
        bool hasAuthor = !string.IsNullOrEmpty(addedBy);
        // Returns null so callers can skip the row entirely rather than add an empty box.
        if (!hasPreview && !hasAuthor)
        {
            return null;
        }

        Box beside = GtkUi.Box(Orientation.Horizontal, 8);
        beside.Halign = Align.Start;
        if (hasPreview)
        {
            Label previewLabel = Label.New(preview);
            previewLabel.AddCssClass("td-muted");
            previewLabel.Xalign = 0;
            previewLabel.Ellipsize = EllipsizeMode.End;
            beside.Append(previewLabel);
        }
        if (hasAuthor)
        {
            Label author = Label.New(addedBy);
            author.AddCssClass("td-muted");
            author.Xalign = 0;
            author.Ellipsize = EllipsizeMode.End;
            author.MaxWidthChars = MaxNameChars;
            // Width is the name's length capped at 28: a 10-character name reserves 10 columns, a
            // 40-character one reserves 28 and is ellipsized, with the tooltip showing it in full.
            author.WidthChars = Math.Min(addedBy!.Length, MaxNameChars);
            author.TooltipText = addedBy;
            beside.Append(author);
        }
        return beside;
    }
}
