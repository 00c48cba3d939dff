using System;
using Avalonia.Media;

namespace BravelyAccountAvalonia;

/// <summary>
/// Immutable after construction; instances come only from Light or Dark, so IsLight and Accent are
/// fixed for its lifetime.
/// </summary>
public sealed class BravelyProviderButtonStyle
{
    private BravelyProviderButtonStyle(bool isLight, Color accent)
    {
        IsLight = isLight;
        Accent = accent;
    }
    /// <summary>Providers buttons will be light mode, otherwise dark mode.</summary>
    public bool IsLight { get; }
    /// <summary>Accent color for certain ones (email account) don't contain their own color (e.g. google account)</summary>
    public Color Accent { get; }
    /// <summary>Makes a light <see cref="BravelyProviderButtonStyle"/>, <paramref name="accent"/> will tint the email account picker.</summary>
    public static BravelyProviderButtonStyle Light(Color accent) => new(isLight: true, accent: accent);
    /// <summary>Makes a dark <see cref="BravelyProviderButtonStyle"/>, <paramref name="accent"/> will tint the email account picker.</summary>
    public static BravelyProviderButtonStyle Dark(Color accent) => new(isLight: false, accent: accent);

    /// <summary>
    /// Each brush getter allocates a new SolidColorBrush on every read, so callers get a separate
    /// instance each time.
    /// </summary>
    internal SolidColorBrush AppleBackgroundBrush => IsLight ? new(Colors.Black) : new(Colors.White);
    internal SolidColorBrush AppleForegroundBrush => IsLight ? new(Colors.White) : new(Colors.Black);

    internal SolidColorBrush GoogleBackgroundBrush => IsLight ? new(Colors.White) : new(Color.FromRgb(19, 19, 22));
    internal SolidColorBrush GoogleBorderBrush => IsLight ? new(Color.FromRgb(219, 222, 224)) : new(Color.FromRgb(60, 64, 67));
    internal SolidColorBrush GoogleForegroundBrush => IsLight ? new(Color.FromRgb(31, 31, 33)) : new(Color.FromRgb(227, 227, 227));

    internal SolidColorBrush EmailForegroundBrush => IsLight ? new(Color.FromRgb(31, 26, 20)) : new(Colors.White);
    /// <summary>
    /// Accent's own alpha is replaced, not multiplied: 0.18 gives alpha 46 in light mode, 0.16
    /// gives 41 in dark.
    /// </summary>
    internal SolidColorBrush EmailBackgroundBrush => new(WithAlpha(Accent, IsLight ? 0.18 : 0.16));
    /// <summary>
    /// Border keeps the accent hue at alpha 140 (0.55 × 255 = 140.25, rounded) in both modes.
    /// </summary>
    internal SolidColorBrush EmailBorderBrush => new(WithAlpha(Accent, 0.55));
    private static Color WithAlpha(Color c, double opacity)
        => Color.FromArgb((byte)Math.Clamp(Math.Round(opacity * 255), 0, 255), c.R, c.G, c.B);
}
