using BravelyAccount.Offer;
using Privabex.App.Models;

namespace Privabex.App.Onboarding;

/// <summary>
/// Where the desktop's authored theme enters the money view's chrome: the chip surface the
/// chrome receives, and the enabled-chip ink, picked at a 4.5 contrast floor over the
/// ground the chrome draws.
/// </summary>
public static class MoneySurfaceInk
{
    /// <summary>The authored theme.</summary>
    public static OfferTheme Authored => OfferTheme.For("privabex");

    /// <summary>
    /// Whether the shell reads as the light mode ("light", case-insensitive, otherwise dark).
    /// </summary>
    public static bool IsLightShell(string? appearanceMode) =>
        string.Equals(appearanceMode?.Trim(), "light", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The authored theme with its accent slots re-inked for a light shell, at floor 4.5
    /// over the darkest light sidebar. Dark returns the authored theme unchanged.
    /// </summary>
    public static OfferTheme ChipTheme(string? appearanceMode)
    {
        var theme = Authored;
        if (!IsLightShell(appearanceMode)) return theme;
        // Inking against the darkest light sidebar means the same accent passes 4.5 on every
        // lighter light sidebar.
        var paper = BravelyContrast.ParseHex(DarkestLightChrome);
        return new OfferTheme
        {
            Accent = Ink(theme.Accent, paper),
            AccentStrong = Ink(theme.AccentStrong, paper),
            Cyan = Ink(theme.Cyan, paper),
            Surface = theme.Surface,
            HeroTop = theme.HeroTop,
        };
    }

    /// <summary>
    /// The chip surface for a theme and shell appearance: the theme's sidebar colour with
    /// its alpha dropped, as an opaque #RRGGBB.
    /// </summary>
    public static string ChipSurface(string? themeId, string? appearanceMode) =>
        Opaque(CosmosThemes.Resolve(themeId, IsLightShell(appearanceMode) ? "light" : "dark").Sidebar);

    /// <summary>
    /// The 4.5 floor matches the summary's contrast floor; the library picks an ink reaching it
    /// over the ground.
    /// </summary>
    private static string Ink(string accentHex, uint ground) =>
        BravelyContrast.ToHex(BravelyAccentInk.InkOn(
            BravelyContrast.ParseHex(accentHex), ground, 4.5));

    private static string Opaque(string argb)
    {
        // An 8-digit hex is read as AARRGGBB and loses its first two digits, e.g. #CCF4F4F5
        // becomes #F4F4F5; a 6-digit one passes through.
        var hex = argb.TrimStart('#');
        return "#" + (hex.Length == 8 ? hex[2..] : hex);
    }

    /// <summary>
    /// The lowest-luminance light sidebar among all themes, as an opaque hex colour.
    /// </summary>
    public static string DarkestLightChrome { get; } = CosmosThemes.All
        .Select(t => Opaque(CosmosThemes.Resolve(t.Id, "light").Sidebar))
        .OrderBy(hex => BravelyContrast.RelativeLuminance(BravelyContrast.ParseHex(hex)))
        .First();
}
