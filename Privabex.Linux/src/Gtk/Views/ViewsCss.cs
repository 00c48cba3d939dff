/*
 * Holds a stylesheet as one string and installs it on the default GDK display; it also offers
 * helpers that pick theme icons with text fallbacks and send accessibility announcements. Ensure
 * must run once a display exists before any of these classes take effect. It loads Css into a
 * CssProvider, counts parse errors, and sets _installed only after the provider is attached, so a
 * call made with no display simply tries again on the next call. RowClass and RowClasses name the
 * priority classes defined in Css, and Icon and IconButton check HasIcon for each candidate name
 * in order.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// CSS classes for the Privabex surfaces: priority-tinted rows, semantic state
/// colors, styled chips/popovers. Installed once on the default display.
/// </summary>
internal static class ViewsCss
{
    public const string Css = """
        .td-prio-high { background-image: linear-gradient(alpha(white, 0.14), alpha(white, 0.14)); border-color: alpha(@accent, 0.3); box-shadow: inset 3px 0 0 @accent; }
        .td-prio-medium { background-image: linear-gradient(alpha(white, 0.08), alpha(white, 0.08)); border-color: alpha(@accent, 0.3); box-shadow: inset 3px 0 0 @accent; }
        .td-prio-low { background-image: linear-gradient(alpha(white, 0.04), alpha(white, 0.04)); border-color: alpha(@accent, 0.3); box-shadow: inset 3px 0 0 @accent; }
        .td-prio-high-light { background-image: linear-gradient(alpha(black, 0.08), alpha(black, 0.08)); border-color: alpha(@accent, 0.3); box-shadow: inset 3px 0 0 @accent; }
        .td-prio-medium-light { background-image: linear-gradient(alpha(black, 0.04), alpha(black, 0.04)); border-color: alpha(@accent, 0.3); box-shadow: inset 3px 0 0 @accent; }
        .td-prio-low-light { background-image: linear-gradient(alpha(black, 0.02), alpha(black, 0.02)); border-color: alpha(@accent, 0.3); box-shadow: inset 3px 0 0 @accent; }
        .td-badge-high { color: @dangertext; font-weight: bold; }
        .td-badge-medium { color: #E07800; font-weight: bold; }
        .td-overdue { color: @dangertext; }
        .td-accent-fg { color: @accent; }
        .td-accent-60 { color: alpha(@accent, 0.6); }
        .td-header-danger { color: @dangertext; }
        .td-row-focus { border-color: @accent; }
        .td-toast { background-color: @surface; border: 1px solid @border; border-radius: 10px; padding: 4px 6px 4px 12px; }
        .td-banner { background-color: @accent; color: @onaccent; border-radius: 8px; padding: 4px 6px 4px 12px; }
        .td-banner label { color: @onaccent; }
        .td-pill-on { background-color: @accent; color: @onaccent; }
        .td-ppill { border-radius: 10px; padding: 1px 10px; min-height: 0; }
        .td-ppill-none { background-color: alpha(#8E8E93, 0.10); border: 1px solid alpha(#8E8E93, 0.20); }
        .td-ppill-low { background-color: alpha(#2563EB, 0.10); border: 1px solid alpha(#2563EB, 0.20); }
        .td-ppill-medium { background-color: alpha(#E07800, 0.10); border: 1px solid alpha(#E07800, 0.20); }
        .td-ppill-high { background-color: alpha(#C62828, 0.10); border: 1px solid alpha(#C62828, 0.20); }
        .td-ppill-none.td-ppill-active { background-color: #8E8E93; color: white; }
        .td-ppill-low.td-ppill-active { background-color: #2563EB; color: white; }
        .td-ppill-medium.td-ppill-active { background-color: #E07800; color: white; }
        .td-ppill-high.td-ppill-active { background-color: #C62828; color: white; }
        .td-daycell { min-width: 34px; min-height: 30px; padding: 0; border-radius: 8px; }
        .td-daycell-today { border: 2px solid @accent; }
        .td-daycell-selected { background-color: @accent; color: @onaccent; }
        .td-daycell-dim { color: @muted; }
        .td-menu-hint { color: @muted; font-size: smaller; }
        .td-drop-before { box-shadow: inset 0 2px 0 0 @accent; }
        .td-drop-after { box-shadow: inset 0 -2px 0 0 @accent; }
        .td-col-title { font-weight: bold; }
        .td-add-column { border: 2px dashed @border; border-radius: 10px; }
        """;

    private static bool _installed;
    /// <summary>
    /// Counts the parsing-error signals raised while Css is loaded; it is never reset.
    /// </summary>
    public static int ParseErrors { get; private set; }

    public static void Ensure()
    {
        if (_installed)
            return;
        if (Gdk.Display.GetDefault() is { } display)
        {
            var provider = global::Gtk.CssProvider.New();
            provider.OnParsingError += (_, _) => ParseErrors++;
            // LoadFromData takes a length in bytes, so the count is taken in UTF-8 bytes rather
            // than in characters.
            provider.LoadFromData(Css, System.Text.Encoding.UTF8.GetByteCount(Css));
            // When several providers set the same property, the one added with the higher priority
            // number wins.
            global::Gtk.StyleContext.AddProviderForDisplay(display, provider, 602);
            _installed = true;
        }
    }

    /// <summary>Priority classes a row may carry, for removal on rebuild.</summary>
    internal static readonly string[] RowClasses =
        ["td-prio-high", "td-prio-medium", "td-prio-low", "td-prio-high-light", "td-prio-medium-light", "td-prio-low-light"];

    /// <summary>The priority CSS class for a row (null when none applies).</summary>
    public static string? RowClass(TaskItemViewModel row, bool light)
        => string.IsNullOrEmpty(row.PriorityStyleName) ? null : "td-prio-" + row.PriorityStyleName + (light ? "-light" : "");

    /// <summary>Whether the current icon theme has the named icon.</summary>
    public static bool HasIcon(string iconName)
    {
        try
        {
            // Returns false when there is no default display, and the catch turns any failure of
            // the icon-theme lookup into false as well.
            return Gdk.Display.GetDefault() is { } display &&
                global::Gtk.IconTheme.GetForDisplay(display).HasIcon(iconName);
        }
        catch
        {
            return false;
        }
    }

    public static global::Gtk.Widget Icon(string glyph, int size, params string[] iconNames)
    {
        // Names are tried in order and the first one the theme has wins; for example, Icon("x",
        // 16, "a", "b") with only b installed yields image b at 16 pixels.
        foreach (var name in iconNames)
            if (HasIcon(name))
            {
                var image = global::Gtk.Image.NewFromIconName(name);
                image.SetPixelSize(size);
                return image;
            }
        var label = global::Gtk.Label.New(glyph);
        // With no matching icon, the glyph becomes a label; only sizes of 24 and up get an
        // explicit font size, and smaller ones keep the inherited text size.
        if (size >= 24)
            GtkUi.AddInlineCss(label, $"label {{ font-size: {size}px; }}");
        return label;
    }

    public static global::Gtk.Button IconButton(string glyph, string tooltip, params string[] iconNames)
    {
        global::Gtk.Button? button = null;
        foreach (var name in iconNames)
            if (HasIcon(name))
            {
                button = global::Gtk.Button.NewFromIconName(name);
                break;
            }
        button ??= global::Gtk.Button.NewWithLabel(glyph);
        button.AddCssClass("td-flat");
        button.TooltipText = tooltip;
        // Keeps keyboard focus where it was when the button is clicked with the pointer.
        button.FocusOnClick = false;
        button.Valign = Align.Start;
        return button;
    }

    /// <summary>Speaks a message through the a11y layer (orca), when present.</summary>
    public static void Announce(global::Gtk.Widget widget, string message)
    {
        // Empty or null messages are dropped before they reach the accessibility layer.
        if (string.IsNullOrEmpty(message))
            return;
        try
        {
            widget.Announce(message, global::Gtk.AccessibleAnnouncementPriority.Medium);
        }
        catch
        {
            // Announcements are best-effort — e.g. absent in a headless run.
        }
    }
}
