using System;
using System.Collections.Generic;
using System.Linq;

namespace Privabex.App.Models;

/// <summary>
/// The resolved shell colour set the desktop shell chrome paints with. Every value is a
/// <c>#AARRGGBB</c> (or <c>#RRGGBB</c>) hex string.
/// </summary>
public sealed record ShellPalette(
    string Accent,
    string AccentHover,
    string OnAccent,
    string Canvas,
    string Surface,
    string Elevated,
    string Sidebar,
    string SidebarText,
    string SidebarMuted,
    string SidebarSelected,
    string SidebarHover,
    string SidebarDanger,
    string ChromeBand,
    string ChromeBandText,
    string ChromeBandDivider,
    string ChromeHoverWash,
    string ChromePressedWash,
    string CaptionCloseGlyph,
    string CaptionCloseHover,
    string CaptionClosePressed,
    string Text,
    string Muted,
    string Border,
    string Danger,
    string OnDanger);

/// <summary>
/// The curated Cosmos themes and the rules that resolve a theme id + mode into a
/// <see cref="ShellPalette"/>.
/// </summary>
public static class CosmosThemes
{
    /// <summary>The default theme id.</summary>
    public const string DefaultThemeId = "stellar";

    /// <summary>
    /// The caption-close literals in the dark and medium branches (#FFF87171, #33F87171, #4DF87171)
    /// repeat this RGB by hand, so changing it means changing them too.
    /// </summary>
    private const string DangerHex = "#F87171";
    /// <summary>
    /// The light caption-close literals #33C62828 and #4DC62828 repeat this RGB by hand and must
    /// follow any change here.
    /// </summary>
    private const string LightDangerHex = "#FFC62828";
    private const string LightSidebarDangerHex = "#FF991B1B";
    private const string LightInk = "#FF111827";
    private const string LightMutedInk = "#FF525252";

    /// <summary>
    /// How far the light-mode sidebar is blended from the theme's light bottom towards black.
    /// </summary>
    private const double LightSidebarShade = 0.18;

    /// <summary>The curated themes; the first one is the fallback.</summary>
    public static readonly IReadOnlyList<CosmosTheme> All = new CosmosTheme[]
    {
        new CosmosTheme("stellar", "Stellar", false, "#2563EB", "#0A0F1E", "#101830", "#1E3A6B", "#1A325E", "#EEF2FC", "#1D4ED8"),
        new CosmosTheme("nebula", "Nebula", true, "#7C3AED", "#0F0720", "#1A1035", "#553C9A", "#44337A", "#F5F3FF", "#6D28D9"),
        new CosmosTheme("nova", "Nova", true, "#F43F5E", "#190A0E", "#2D1219", "#9F1239", "#881337", "#FFF1F2", "#E11D48"),
        new CosmosTheme("solar", "Solar", true, "#F59E0B", "#1A130A", "#27200F", "#78530D", "#6B4A0C", "#FFFBEB", "#D97706"),
        new CosmosTheme("aurora", "Aurora", true, "#10B981", "#0A1510", "#0F1F17", "#1B4332", "#14532D", "#ECFDF5", "#059669"),
        new CosmosTheme("eclipse", "Eclipse", true, "#94A3B8", "#060810", "#0C1018", "#2D3B50", "#1E293B", "#F0F2F5", "#111827"),
        new CosmosTheme("comet", "Comet", true, "#0891B2", "#0A1518", "#0F2027", "#1B5E75", "#155E75", "#ECFEFF", "#0E7490"),
        new CosmosTheme("quasar", "Quasar", true, "#D946EF", "#150A18", "#2A1230", "#86198F", "#701A75", "#FDF4FF", "#C026D3"),
        new CosmosTheme("mars", "Mars", true, "#DC2626", "#180A0A", "#2D1212", "#991B1B", "#7F1D1D", "#FEF2F2", "#B91C1C"),
        new CosmosTheme("vega", "Vega", true, "#22C55E", "#0A1A0F", "#0F2518", "#166534", "#14532D", "#F0FDF4", "#16A34A"),
        new CosmosTheme("neptune", "Neptune", true, "#0369A1", "#0A1218", "#0E1A25", "#0E5A85", "#075985", "#EFF6FF", "#0C4A6E"),
        new CosmosTheme("void_", "Void", true, "#A1A1AA", "#050505", "#0A0A0C", "#3F3F46", "#27272A", "#F4F4F5", "#09090B"),
        new CosmosTheme("ember", "Ember", true, "#FF6600", "#1A0F05", "#271A0A", "#9A3D00", "#7C3100", "#FFF5EB", "#CC5200"),
        new CosmosTheme("mercury", "Mercury", true, "#64748B", "#0F1218", "#1E293B", "#475569", "#334155", "#F1F5F9", "#475569"),
        new CosmosTheme("pulsar", "Pulsar", true, "#6366F1", "#0B0B20", "#141435", "#3730A3", "#312E81", "#EEF0FF", "#4F46E5"),
    };

    /// <summary>The supported brightness modes.</summary>
    public static readonly IReadOnlyList<string> Modes = new[] { "dark", "medium", "light" };

    /// <summary>
    /// Resolves a theme by id, falling back to <see cref="DefaultThemeId"/> for a null/blank/
    /// unmatched id.
    /// </summary>
    public static CosmosTheme ById(string? id)
    {
        var normalized = NormalizeThemeId(id);
        // NormalizeThemeId only ever returns an id found in All or DefaultThemeId, so the All[0]
        // fallback is reached only if DefaultThemeId is not in All.
        return All.FirstOrDefault(t => t.Id == normalized) ?? All[0];
    }

    /// <summary>
    /// The trimmed <paramref name="id"/> when it's one of the curated themes, otherwise
    /// <see cref="DefaultThemeId"/>.
    /// </summary>
    public static string NormalizeThemeId(string? id)
    {
        var trimmed = (id ?? string.Empty).Trim();
        // Matching is ordinal and case-sensitive: "Stellar" or "STELLAR" falls back to the
        // default. NormalizeMode lower-cases, but this does not.
        return All.Any(t => t.Id == trimmed) ? trimmed : DefaultThemeId;
    }

    /// <summary>
    /// The trimmed <paramref name="id"/> when it's one of the curated themes, otherwise
    /// <see cref="string.Empty"/> (whitespace/null/blank/unknown all collapse to empty) — the
    /// "follow the app's theme" app-icon preference. Deliberately distinct from
    /// <see cref="NormalizeThemeId"/>, which falls back to <see cref="DefaultThemeId"/>.
    /// </summary>
    public static string NormalizeAppIconId(string? id)
    {
        var trimmed = (id ?? string.Empty).Trim();
        // An empty result means "follow the app theme", so an unknown icon id is treated as no
        // choice rather than as the default theme.
        return trimmed.Length == 0 || !All.Any(t => t.Id == trimmed) ? string.Empty : trimmed;
    }

    /// <summary>
    /// The app-icon id to use: the sanitized app-icon id, or the normalized theme id when the
    /// app icon follows the app theme.
    /// </summary>
    public static string EffectiveIconId(string? appIconId, string? themeId)
    {
        var icon = NormalizeAppIconId(appIconId);
        return icon.Length == 0 ? NormalizeThemeId(themeId) : icon;
    }

    /// <summary>
    /// The icon background colour of the effective icon theme, or null for the default theme.
    /// </summary>
    public static string? IconBackgroundHexFor(string? effectiveIconId)
    {
        var id = NormalizeThemeId(effectiveIconId);
        // An unknown id also normalises to the default and so returns null. Explicitly choosing
        // the default theme's icon is indistinguishable from having no background.
        return id == DefaultThemeId ? null : ById(id).IconBackground;
    }

    /// <summary>
    /// The trimmed, lower-cased <paramref name="mode"/> when it's one of <see cref="Modes"/>,
    /// otherwise <c>medium</c>.
    /// </summary>
    public static string NormalizeMode(string? mode)
    {
        var trimmed = (mode ?? string.Empty).Trim().ToLowerInvariant();
        // Mode matching ignores case and surrounding whitespace. Anything unrecognised becomes
        // medium, not dark.
        return trimmed is "dark" or "medium" or "light" ? trimmed : "medium";
    }

    /// <summary>
    /// Resolves <paramref name="themeId"/> + <paramref name="mode"/> to the flat
    /// <see cref="ShellPalette"/>. The accent is the theme's own in every mode; its hover is the
    /// accent darkened to 0.84, and the on-accent/on-danger colours are picked by contrast
    /// (<see cref="PreferredForeground"/>).
    /// </summary>
    public static ShellPalette Resolve(string? themeId, string? mode)
    {
        var theme = ById(themeId);
        var normalizedMode = NormalizeMode(mode);
        // Hover is each channel times 0.84, rounded, with alpha forced to FF; for #2563EB that
        // gives 37→31, 99→83, 235→197, so #FF1F53C5.
        var accentHover = Darken(theme.Accent, 0.84);
        // Computed once and shared by all three modes, because the accent does not vary by mode.
        var onAccent = PreferredForeground(theme.Accent);

        // NormalizeMode yields only dark, medium or light, so the discard arm always means light.
        return normalizedMode switch
        {
            "dark" => new ShellPalette(
                Accent: theme.Accent,
                AccentHover: accentHover,
                OnAccent: onAccent,
                Canvas: theme.DarkBottom,
                Surface: "#14FFFFFF", // white@0.08
                Elevated: Blend(theme.DarkBottom, "#FFFFFF", 0.08),
                Sidebar: theme.DarkTop,
                SidebarText: "#FFFFFFFF", // .white
                SidebarMuted: "#B3FFFFFF", // white@0.70
                SidebarSelected: WithAlpha(theme.Accent, 58), // 0x3A
                SidebarHover: "#12FFFFFF", // white@0.07
                SidebarDanger: DangerHex,
                ChromeBand: theme.DarkTop,
                ChromeBandText: "#FFFFFFFF",
                ChromeBandDivider: "#1AFFFFFF", // white@0.10
                ChromeHoverWash: "#14FFFFFF", // white@0.08
                ChromePressedWash: "#22FFFFFF", // white@0.13
                CaptionCloseGlyph: "#FFF87171",
                CaptionCloseHover: "#33F87171", // a0x33
                CaptionClosePressed: "#4DF87171", // a0x4D
                Text: "#FFFFFFFF",
                Muted: "#B3FFFFFF",
                Border: "#1AFFFFFF", // white@0.10
                Danger: DangerHex,
                OnDanger: PreferredForeground(DangerHex)),

            "medium" => new ShellPalette(
                Accent: theme.Accent,
                AccentHover: accentHover,
                OnAccent: onAccent,
                Canvas: theme.MediumBottom,
                Surface: "#1FFFFFFF", // white@0.12
                Elevated: Blend(theme.MediumBottom, "#FFFFFF", 0.10),
                Sidebar: theme.MediumTop,
                SidebarText: "#FFFFFFFF",
                SidebarMuted: "#CCFFFFFF", // white@0.80
                SidebarSelected: "#33FFFFFF", // white@0.20
                SidebarHover: "#12FFFFFF", // white@0.07
                SidebarDanger: DangerHex,
                ChromeBand: theme.MediumTop,
                ChromeBandText: "#FFFFFFFF",
                ChromeBandDivider: "#1AFFFFFF", // white@0.10
                ChromeHoverWash: "#14FFFFFF", // white@0.08
                ChromePressedWash: "#22FFFFFF", // white@0.13
                CaptionCloseGlyph: "#FFF87171",
                CaptionCloseHover: "#33F87171", // a0x33
                CaptionClosePressed: "#4DF87171", // a0x4D
                Text: "#FFFFFFFF",
                Muted: "#CCFFFFFF",
                Border: "#2EFFFFFF", // white@0.18
                Danger: DangerHex,
                OnDanger: PreferredForeground(DangerHex)),

            _ => new ShellPalette(
                Accent: theme.Accent,
                AccentHover: accentHover,
                OnAccent: onAccent,
                Canvas: theme.LightBottom,
                Surface: "#FFFFFFFF", // .white
                Elevated: "#FFFFFFFF", // .white
                Sidebar: Blend(theme.LightBottom, "#000000", LightSidebarShade),
                SidebarText: LightInk, // #FF111827
                SidebarMuted: LightMutedInk, // #FF525252
                SidebarSelected: WithAlpha(theme.Accent, 51), // 0x33
                SidebarHover: "#12000000", // black@0.07
                SidebarDanger: LightSidebarDangerHex,
                ChromeBand: "#FFFFFFFF", // .white
                ChromeBandText: LightInk, // #FF111827
                ChromeBandDivider: "#1A000000", // black@0.10
                ChromeHoverWash: "#14000000", // black@0.08
                ChromePressedWash: "#22000000", // black@0.13
                CaptionCloseGlyph: LightDangerHex,
                CaptionCloseHover: "#33C62828", // a0x33
                CaptionClosePressed: "#4DC62828", // a0x4D
                Text: LightInk,
                Muted: LightMutedInk,
                Border: "#FFE2E5EA",
                Danger: LightDangerHex,
                OnDanger: PreferredForeground(LightDangerHex)),
        };
    }

    // ── hex/colour math. All helpers take `#AARRGGBB` or `#RRGGBB` strings; the alpha byte comes
    //    first, and `WithAlpha` below writes it before the RGB. ──

    private static string WithAlpha(string hex, byte alpha)
    {
        // Any alpha in the input is discarded. For example, WithAlpha("#2563EB", 58) gives
        // #3A2563EB.
        var (r, g, b) = Rgb(hex);
        return $"#{alpha:X2}{r:X2}{g:X2}{b:X2}";
    }

    private static string Blend(string baseHex, string overlayHex, double t)
    {
        // Linear interpolation per channel: t = 0 keeps the base and t = 1 gives the overlay.
        // Math.Round uses its default to-even midpoint rule. The clamp only matters when t lies
        // outside 0..1.
        byte B(byte a, byte k) => (byte)Math.Clamp(Math.Round(a + (k - a) * t), 0, 255);
        var (r1, g1, b1) = Rgb(baseHex);
        var (r2, g2, b2) = Rgb(overlayHex);

        // The result is always opaque, and the alpha of either input is ignored. For example,
        // Blend("#0A0F1E", "#FFFFFF", 0.08) gives 10+19.6→30, 15+19.2→34 and 30+18→48, so
        // #FF1E2230.
        return $"#FF{B(r1, r2):X2}{B(g1, g2):X2}{B(b1, b2):X2}";
    }

    private static string Darken(string hex, double factor)
    {
        // A factor above 1 brightens instead, and the clamp caps each channel at 255.
        byte D(byte g) => (byte)Math.Clamp(Math.Round(g * factor), 0, 255);
        var (r, g, b) = Rgb(hex);

        return $"#FF{D(r):X2}{D(g):X2}{D(b):X2}";
    }

    /// <summary>
    /// WCAG preferred foreground (white when white hits 4.5:1 but near-black doesn't, and vice
    /// versa; else whichever contrasts more): given a background on which text must stay
    /// legible, pick white <c>#FFFFFFFF</c> or near-black <c>#FF111827</c>
    /// (<see cref="LightInk"/>).
    /// </summary>
    private static string PreferredForeground(string backgroundHex)
    {
        // Only RGB is compared, so a translucent background is judged as if it were opaque.
        var white = Contrast("#FFFFFF", backgroundHex);
        var black = Contrast("#111827", backgroundHex);

        if (white >= 4.5 && black < 4.5)
        {
            return "#FFFFFFFF";
        }

        if (black >= 4.5 && white < 4.5)
        {
            return LightInk;
        }

        // Reached when both or neither colour meets 4.5:1. On an exact tie white wins.
        return black > white ? LightInk : "#FFFFFFFF";
    }

    private static double Contrast(string a, string b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        var brighter = Math.Max(la, lb);
        var darker = Math.Min(la, lb);

        // The ratio runs from 1 (same luminance) to 21 (white on black). The 0.05 terms stop a
        // black colour from dividing by zero.
        return (brighter + 0.05) / (darker + 0.05);
    }

    private static double Luminance(string hex)
    {
        static double Lin(double v)
        {
            v /= 255d;
            // Standard sRGB decoding to linear light, with the 0.04045 threshold separating the
            // linear segment from the power curve.
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        var (r, g, b) = Rgb(hex);

        // Rec. 709 / sRGB luminance weights, so green dominates perceived brightness.
        return 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b);
    }

    /// <summary>
    /// Parses a hex string (optionally with a leading alpha byte, which is dropped) down to its
    /// RGB byte triple — shared input for the helpers above. Anything else yields black.
    /// </summary>
    private static (byte r, byte g, byte b) Rgb(string hex)
    {
        // Null becomes black, and TrimStart removes every leading '#', not just one.
        var s = (hex ?? string.Empty).TrimStart('#');
        if (s.Length == 8)
        {
            // Only the exact 8- and 6-digit forms are read; a 3-digit shorthand falls through to
            // black. Six characters that are not all hex digits make byte.Parse throw rather than
            // fall back.
            s = s[2..]; // drop the alpha byte
        }
        if (s.Length != 6)
        {
            return (0, 0, 0);
        }

        return (
            byte.Parse(s[..2], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture),
            byte.Parse(s[2..4], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture),
            byte.Parse(s[4..6], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture));
    }
}
