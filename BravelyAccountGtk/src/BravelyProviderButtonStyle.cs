using System.Globalization;

namespace BravelyAccountGtk;

/// <summary>
/// Colours of the Apple, Google and email sign-in buttons, the GTK sibling of the Avalonia
/// style. Immutable; instances come only from Light or Dark.
/// </summary>
public sealed class BravelyProviderButtonStyle
{
    private BravelyProviderButtonStyle(bool isLight, string accent)
    {
        IsLight = isLight;
        Accent = accent;
    }

    /// <summary>Provider buttons are in light mode, otherwise dark mode.</summary>
    public bool IsLight { get; }
    /// <summary>Accent (<c>#RRGGBB</c> or <c>#AARRGGBB</c>) that tints the email button.</summary>
    public string Accent { get; }

    public static BravelyProviderButtonStyle Light(string accentHex) => new(isLight: true, accent: accentHex);
    public static BravelyProviderButtonStyle Dark(string accentHex) => new(isLight: false, accent: accentHex);

    internal string AppleCss => Rule(IsLight ? "rgb(0,0,0)" : "rgb(255,255,255)",
        IsLight ? "rgb(255,255,255)" : "rgb(0,0,0)", border: null);

    internal string GoogleCss => Rule(IsLight ? "rgb(255,255,255)" : "rgb(19,19,22)",
        IsLight ? "rgb(31,31,33)" : "rgb(227,227,227)",
        border: IsLight ? "rgb(219,222,224)" : "rgb(60,64,67)");

    /// <summary>
    /// The accent's own alpha is replaced, not multiplied: 0.18 in light mode, 0.16 in dark; the
    /// border keeps the accent hue at 0.55 in both.
    /// </summary>
    internal string EmailCss => Rule(WithAlpha(IsLight ? 0.18 : 0.16),
        IsLight ? "rgb(31,26,20)" : "rgb(255,255,255)", border: WithAlpha(0.55));

    private static string Rule(string background, string foreground, string? border) =>
        $"* {{ background-color: {background}; background-image: none; color: {foreground}; " +
        $"border: 1px solid {border ?? background}; border-radius: 8px; padding: 10px 16px; font-weight: 600; }}";

    private string WithAlpha(double opacity)
    {
        var (_, r, g, b) = GtkUi.Channels(Accent);
        return string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3:0.##})", r, g, b, opacity);
    }
}
