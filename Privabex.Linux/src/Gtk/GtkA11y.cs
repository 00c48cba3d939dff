using System.Runtime.InteropServices;
using Privabex.App.Logging;

namespace Privabex.Linux.Gtk;

/// <summary>
/// Accessible names for GTK4 widgets, set through
/// gtk_accessible_update_property_value directly. GTK4 takes a GValue*,
/// so the value is built by hand in unmanaged memory.
/// A GValue is {GType type; union data[2]} = 24 bytes on 64-bit.
/// </summary>
internal static class GtkA11y
{
    private const string Gtk4 = "libgtk-4.so.1";
    private const string GObjectLib = "libgobject-2.0.so.0";
    /// <summary>
    /// GType ids for fundamental types are shifted left by two; 16 is the string fundamental, so
    /// this is 64.
    /// </summary>
    private const nuint GTypeString = (nuint)(16 << 2); // G_TYPE_STRING
    /// <summary>
    /// The 24 bytes assume 64-bit pointers: an 8-byte type plus a two-slot 8-byte union.
    /// </summary>
    private const int GValueSize = 24;
    private const int PropertyDescription = 1;
    private const int PropertyLabel = 4;

    /// <summary>
    /// Set after the first missing library or entry point, so later calls skip the native interop
    /// entirely.
    /// </summary>
    private static bool _broken;
    private static bool _announceMissing;

    /// <summary>
    /// Lets a screen reader announce a change on its own, where this GTK
    /// supports it.
    /// </summary>
    public static void Announce(global::Gtk.Widget widget, string message)
    {
        if (_announceMissing || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        try
        {
            widget.Announce(message, global::Gtk.AccessibleAnnouncementPriority.Medium);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException
            or DllNotFoundException
            or MissingMethodException)
        {
            // Older GTK 4 builds lack gtk_accessible_announce; after the first failure it is not
            // tried again.
            _announceMissing = true;
            AppLog.Info("a11y", "This GTK cannot announce; status changes rely on the Status role.");
        }
    }

    public static void SetLabel(global::Gtk.Widget widget, string label) => Set(widget, PropertyLabel, label);

    /// <summary>
    /// G_PROPERTY_ACCESSIBLE_DESCRIPTION - extra context beyond the name.
    /// </summary>
    public static void SetDescription(global::Gtk.Widget widget, string description)
        => Set(widget, PropertyDescription, description);

    /// <summary>
    /// Names a widget and returns it, so construction stays in expression
    /// form. Sets the tooltip too.
    /// </summary>
    public static T Name<T>(T widget, string name) where T : global::Gtk.Widget
    {
        widget.TooltipText = name;
        SetLabel(widget, name);
        return widget;
    }

    private static void Set(global::Gtk.Widget widget, int property, string text)
    {
        if (_broken)
        {
            return;
        }

        IntPtr value = Marshal.AllocHGlobal(GValueSize);
        try
        {
            // g_value_init requires a zeroed GValue, and AllocHGlobal does not clear memory.
            Marshal.Copy(new byte[GValueSize], 0, value, GValueSize);
            g_value_init(value, GTypeString);
            g_value_set_string(value, text ?? string.Empty);
            // The call reads one property id from the array and one GValue from the pointer, so
            // the count stays 1.
            gtk_accessible_update_property_value(widget.Handle.DangerousGetHandle(), 1, new[] { property }, value);
            // Unsetting frees the string copy held by the GValue before the block itself is freed;
            // if an exception comes first, that copy is not freed.
            g_value_unset(value);
        }
        catch (Exception ex) when (ex is DllNotFoundException
            or EntryPointNotFoundException
            or MarshalDirectiveException)
        {
            _broken = true;
            AppLog.Warn("a11y", "Setting accessible names is not available on this system.", ex);
        }
        finally
        {
            Marshal.FreeHGlobal(value);
        }
    }

    [DllImport(Gtk4)]
    private static extern void gtk_accessible_update_property_value(
        IntPtr self, int n, int[] properties, IntPtr values);

    [DllImport(GObjectLib)]
    private static extern IntPtr g_value_init(IntPtr value, nuint gType);

    [DllImport(GObjectLib)]
    private static extern void g_value_set_string(
        IntPtr value, [MarshalAs(UnmanagedType.LPUTF8Str)] string? text);

    [DllImport(GObjectLib)]
    private static extern void g_value_unset(IntPtr value);
}
