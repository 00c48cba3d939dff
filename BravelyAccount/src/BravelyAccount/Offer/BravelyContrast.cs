using System.Globalization;

namespace BravelyAccount.Offer;

/// <summary>
/// WCAG 2 contrast for 0xRRGGBB colours (any alpha byte is ignored), and the light onboarding
/// surfaces an accent's ink has to read on.
/// </summary>
public static class BravelyContrast
{
    /// <summary>The light ladder: the onboarding card (white) and the panel behind it.</summary>
    private static readonly uint[] LightLadder = { 0xFFFFFFu, 0xF4F4F5u };

    /// <summary>WCAG relative luminance, 0 (black) to 1 (white).</summary>
    public static double RelativeLuminance(uint rgb)
    {
        static double Linear(uint channel)
        {
            var s = channel / 255.0;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Linear((rgb >> 16) & 0xFF) + 0.7152 * Linear((rgb >> 8) & 0xFF) + 0.0722 * Linear(rgb & 0xFF);
    }

    /// <summary>The contrast ratio of two colours, 1 to 21, whichever is lighter.</summary>
    public static double Ratio(uint a, uint b)
    {
        var la = RelativeLuminance(a);
        var lb = RelativeLuminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>The lowest ratio of a colour against every surface of the light ladder.</summary>
    public static double WorstOnLightLadder(uint rgb) => LightLadder.Min(ground => Ratio(rgb, ground));

    /// <summary>Reads #RRGGBB or #AARRGGBB (the alpha pair is dropped) into 0xRRGGBB.</summary>
    public static uint ParseHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        var s = hex.Trim().TrimStart('#');
        if (s.Length is not (6 or 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            throw new FormatException($"Not a #RRGGBB or #AARRGGBB colour: {hex}");
        return value & 0xFFFFFFu;
    }

    /// <summary>#RRGGBB, upper case.</summary>
    public static string ToHex(uint rgb) => "#" + (rgb & 0xFFFFFFu).ToString("X6", CultureInfo.InvariantCulture);
}

/// <summary>
/// A colour in OKLab (Björn Ottosson's perceptual space): L is lightness 0..1; A and B carry
/// hue and chroma, so changing only L keeps both.
/// </summary>
public struct BravelyOKLab
{
    public double L;
    public double A;
    public double B;

    public static BravelyOKLab FromHex(uint rgb)
    {
        static double Linear(uint channel)
        {
            var s = channel / 255.0;
            return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        double r = Linear((rgb >> 16) & 0xFF), g = Linear((rgb >> 8) & 0xFF), b = Linear(rgb & 0xFF);
        var l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        var m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        var s2 = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
        return new BravelyOKLab
        {
            L = 0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s2,
            A = 1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s2,
            B = 0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s2,
        };
    }

    /// <summary>Back to 0xRRGGBB; channels outside the sRGB gamut are clamped.</summary>
    public static uint Hex(BravelyOKLab lab)
    {
        var l = Math.Pow(lab.L + 0.3963377774 * lab.A + 0.2158037573 * lab.B, 3);
        var m = Math.Pow(lab.L - 0.1055613458 * lab.A - 0.0638541728 * lab.B, 3);
        var s = Math.Pow(lab.L - 0.0894841775 * lab.A - 1.2914855480 * lab.B, 3);
        static uint Channel(double linear)
        {
            linear = Math.Clamp(linear, 0.0, 1.0);
            var encoded = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
            return (uint)Math.Round(Math.Clamp(encoded, 0.0, 1.0) * 255.0);
        }
        return (Channel(4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s) << 16)
               | (Channel(-1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s) << 8)
               | Channel(-0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s);
    }
}
