using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace BravelyAccountGtk;

/// <summary>Small GTK helpers shared by the account screens and the host app.</summary>
public static partial class GtkUi
{
    /// <summary>
    /// Passed to GirCore's <c>params ConstructArgument[]</c> constructors, so a subclass or a plain
    /// widget is created as a native object with no properties set.
    /// </summary>
    public static readonly GObject.ConstructArgument[] NoArgs = Array.Empty<GObject.ConstructArgument>();

    /// <summary>
    /// Inline providers outrank the app's two display-wide sheets (APPLICATION and APPLICATION+1),
    /// so a per-widget colour wins over the shared rules.
    /// </summary>
    const uint InlinePriority = Gtk.Constants.STYLE_PROVIDER_PRIORITY_APPLICATION + 2;

    /// <summary>The account sheet sits just below the app's own sheets, so the app can restyle it.</summary>
    const uint AccountSheetPriority = Gtk.Constants.STYLE_PROVIDER_PRIORITY_APPLICATION - 1;

    /// <summary>One provider per widget, so a repeated call replaces the rules instead of stacking them.</summary>
    static readonly ConditionalWeakTable<Gtk.Widget, Gtk.CssProvider> InlineProviders = new();

    static Gtk.CssProvider? _displayProvider;

    /// <summary>True until the last ApplyWindowScheme asked for dark.</summary>
    public static bool IsLightSurface { get; private set; } = true;

    public static Gtk.Box Box(Gtk.Orientation orientation = Gtk.Orientation.Horizontal, int spacing = 8)
        => Gtk.Box.New(orientation, spacing);

    /// <summary>Sets up a box subclass that was created with <see cref="NoArgs"/>.</summary>
    public static void ConfigureBox(Gtk.Box box, Gtk.Orientation orientation, int spacing = 0)
    {
        box.SetOrientation(orientation);
        box.SetSpacing(spacing);
    }

    /// <summary>CSS that applies to this widget only (selectors such as <c>*</c> or <c>label</c>).</summary>
    public static void AddInlineCss(Gtk.Widget widget, string css)
    {
        if (!InlineProviders.TryGetValue(widget, out var provider))
        {
            provider = Gtk.CssProvider.New();
            widget.GetStyleContext().AddProvider(provider, InlinePriority);
            InlineProviders.Add(widget, provider);
        }
        // The length counts UTF-8 bytes, not chars.
        provider.LoadFromData(css, Encoding.UTF8.GetByteCount(css));
    }

    /// <summary>
    /// Parses <c>#RRGGBB</c> or <c>#AARRGGBB</c> (alpha first, as palette strings are written);
    /// GDK's own parser reads eight digits as <c>#RRGGBBAA</c>, so it is not used here.
    /// </summary>
    public static Gdk.RGBA Rgba(string hex)
    {
        var (a, r, g, b) = Channels(hex);
        return new Gdk.RGBA { Red = r / 255f, Green = g / 255f, Blue = b / 255f, Alpha = a / 255f };
    }

    /// <summary>
    /// Dark when white text reads better on it than black: relative luminance below the WCAG
    /// midpoint (about 0.179). The alpha pair is ignored.
    /// </summary>
    public static bool IsDarkColor(string hex)
    {
        var (_, r, g, b) = Channels(hex);
        static double Linear(byte c)
        {
            double s = c / 255.0;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        double luminance = 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);
        return luminance < Math.Sqrt(1.05 * 0.05) - 0.05;
    }

    internal static (byte A, byte R, byte G, byte B) Channels(string hex)
    {
        string s = hex.Trim().TrimStart('#');
        uint v = uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return s.Length switch
        {
            6 => (255, (byte)(v >> 16), (byte)(v >> 8), (byte)v),
            8 => ((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v),
            _ => throw new FormatException($"Not a #RRGGBB or #AARRGGBB colour: {hex}")
        };
    }

    /// <summary>Switches the whole process between the dark and light GTK scheme.</summary>
    public static void ApplyWindowScheme(bool dark)
    {
        IsLightSurface = !dark;
        if (Gtk.Settings.GetDefault() is { } settings)
            settings.GtkApplicationPreferDarkTheme = dark;
    }

    /// <summary>
    /// Attaches the account sheet to the default display on the first call; later calls reload the
    /// same provider.
    /// </summary>
    public static void ApplyCssToDisplay(string css)
    {
        if (_displayProvider is null)
        {
            if (Gdk.Display.GetDefault() is not { } display) return;
            _displayProvider = Gtk.CssProvider.New();
            Gtk.StyleContext.AddProviderForDisplay(display, _displayProvider, AccountSheetPriority);
        }
        _displayProvider.LoadFromData(css, Encoding.UTF8.GetByteCount(css));
    }

    /// <summary>Decodes an embedded image into a texture; null when the assembly lacks the resource.</summary>
    public static Gdk.Texture? LoadEmbeddedTexture(Assembly assembly, string resourceName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null) return null;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return Gdk.Texture.NewFromBytes(GLib.Bytes.New(buffer.ToArray()));
    }
}
