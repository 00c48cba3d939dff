using System.Collections.Concurrent;

namespace BravelyAccount.Offer;

/// <summary>
/// WCAG-legibility for links.
///
/// Existing per-app accents stay untouched (the user validated the warm hues, e.g. the
/// Diskaroo amber, so "fix" means derive a LEGIBLE TWIN, never replace the accent). An accent
/// routinely clears the large-text threshold on the dark navy bg yet fails on the light
/// onboarding white cards:
///
///   Scry  #F8B500 -> 1.6:1     Diskaroo #FF9F1E -> 2.2:1     Printscreen.ly #FAB840 -> 1.6:1
///
/// Legible twin: binary-search the SAME hue+chroma for the largest lightness that clears the
/// floor on the light onboarding surfaces. Result is a deterministic DERIVED COLOUR, cached per
/// (accent, floor): zero steady-state cost.
/// </summary>
public static class BravelyAccentInk
{
    private static readonly ConcurrentDictionary<(uint Accent, int Floor), uint> Cache = new();

    // INTERACTABLE against its OWN ground: the same derivation rule as LightInk against any
    // ground — hue + chroma preserved, lightness walked until the contrast floor holds, cached per
    // (colour, ground, floor) — idempotent at the floor, deterministic.
    private static readonly ConcurrentDictionary<(uint Colour, uint Ground, int Floor), uint> GroundCache = new();

    /// <summary>
    /// <c>accent</c> when it clears <paramref name="floor"/> on the whole light ladder (card +
    /// panel), else the hue-preserved derivation.
    /// </summary>
    public static uint LightInk(uint accent, double floor = 4.5)
    {
        if (BravelyContrast.WorstOnLightLadder(accent) >= floor)
        {
            return accent;
        }
        return Cache.GetOrAdd((accent & 0xFFFFFFu, (int)System.Math.Round(floor * 1000)),
            static key => Derive(key.Accent, key.Floor / 1000.0));
    }

    /// <summary>Hex overload (#RRGGBB in and out).</summary>
    public static string LightInk(string accentHex, double floor = 4.5)
        => BravelyContrast.ToHex(LightInk(BravelyContrast.ParseHex(accentHex), floor));

    /// <summary>
    /// <c>colour</c> when it clears <paramref name="floor"/> against <c>ground</c> as it stands,
    /// else the hue-preserved derivation against <c>ground</c>. Default floor is the 3:1
    /// large-text / UI-label floor.
    /// </summary>
    public static uint InkOn(uint colour, uint ground, double floor = 3.0)
    {
        colour &= 0xFFFFFFu;
        ground &= 0xFFFFFFu;
        if (BravelyContrast.Ratio(colour, ground) >= floor)
        {
            return colour;
        }
        return GroundCache.GetOrAdd((colour, ground, (int)System.Math.Round(floor * 1000)),
            static key => DeriveOn(key.Colour, key.Ground, key.Floor / 1000.0));
    }

    /// <summary>Hex overload (#RRGGBB in and out).</summary>
    public static string InkOn(string colourHex, string groundHex,
        double floor = 3.0)
        => BravelyContrast.ToHex(InkOn(BravelyContrast.ParseHex(colourHex), BravelyContrast.ParseHex(groundHex), floor));

    /// <summary>
    /// The interactable twin against an arbitrary ground: keep hue+chroma, walk lightness AWAY
    /// from the ground until contrast >= floor, then keep trimming in that same away direction
    /// so the rounded pixel itself lands past the floor.
    /// </summary>
    private static uint DeriveOn(uint colour, uint ground, double floor)
    {
        var accent = BravelyOKLab.FromHex(colour);
        var groundIsLighter = BravelyContrast.RelativeLuminance(ground) > BravelyContrast.RelativeLuminance(colour);
        var low = groundIsLighter ? 0.0 : accent.L;   // lower bound of the walk, OKLab L
        var high = groundIsLighter ? accent.L : 1.0;  // upper bound of the walk
        for (var iter = 0; iter < 40; iter++)
        {
            var mid = (low + high) / 2.0;
            var probe = accent;
            probe.L = mid;
            var ok = BravelyContrast.Ratio(BravelyOKLab.Hex(probe), ground) >= floor;
            // On a lighter ground the passing side is the darker half; on a darker ground it is
            // the lighter half.
            if (groundIsLighter == ok)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        var derived = accent;
        derived.L = groundIsLighter ? low : high;
        accent = derived;
        // Trim: walk the final 0.002-OKLab steps in the away direction until the computed pixel
        // clears, so the promise holds at THE pixel, not one float hop inside the boundary.
        var step = groundIsLighter ? -0.002 : +0.002;
        var hex = BravelyOKLab.Hex(accent);
        for (var guard = 0; BravelyContrast.Ratio(hex, ground) < floor && guard < 500; guard++)
        {
            var moved = accent;
            moved.L = accent.L + step;
            accent = moved;
            if (accent.L <= 0.0)
            {
                return 0u;          // walked off the dark end: pure black
            }
            if (accent.L >= 1.0)
            {
                return 0xFFFFFFu;   // walked off the light end: pure white
            }
            hex = BravelyOKLab.Hex(accent);
        }
        return hex;
    }

    private static uint Derive(uint accent, double floor)
    {
        var lab = BravelyOKLab.FromHex(accent);
        double low = 0.0;              // too-dark end, OKLab L
        var high = lab.L;              // the accent's own (too-light) lightness
        for (var iter = 0; iter < 40; iter++)
        {
            var mid = (low + high) / 2.0;
            var probe = lab;
            probe.L = mid;
            if (BravelyContrast.WorstOnLightLadder(BravelyOKLab.Hex(probe)) >= floor)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        var derived = lab;
        derived.L = low;
        lab = derived;
        var hex = BravelyOKLab.Hex(lab);
        // Float precision trim: step down until the CLEARED pixel itself clears (bounded).
        for (var guard = 0; BravelyContrast.WorstOnLightLadder(hex) < floor && guard < 80; guard++)
        {
            var trimmed = lab;
            trimmed.L = lab.L - 0.002;
            lab = trimmed;
            if (lab.L <= 0.0)
            {
                return 0u; // ladder collapses to pure black (floor above black's ceiling)
            }
            hex = BravelyOKLab.Hex(lab);
        }
        return hex;
    }
}
