using System.Globalization;
using BravelyAccount.Offer;

namespace BravelyAccountGtk;

/// <summary>The account surfaces' stylesheet and theme tints, built from an <see cref="OfferTheme"/>.</summary>
public static partial class GtkUi
{
    /// <summary>
    /// Base rules for the account pages (headings, cards, call-to-action buttons, offer cards,
    /// chip, spotlight). Attached below the host's sheets, so a host that styles the same classes
    /// wins; everything is scoped under <c>.bravely-root</c> or a <c>bravely-</c> class.
    /// </summary>
    public static string BuildAppCss(OfferTheme theme, bool dark)
    {
        string text = dark ? "rgb(244,244,245)" : "rgb(24,24,27)";
        string muted = dark ? "rgb(161,161,170)" : "rgb(82,82,91)";
        string surface = dark ? "rgb(24,24,27)" : Css(theme.Surface);
        return $@"
@define-color bravely_accent {Css(theme.Accent)};
@define-color bravely_accent_strong {Css(theme.AccentStrong)};
@define-color bravely_cyan {Css(theme.Cyan)};
@define-color bravely_hero {Css(theme.HeroTop)};
@define-color bravely_surface {surface};
@define-color bravely_on_accent {OnAccent(theme)};
@define-color bravely_text {text};
@define-color bravely_muted {muted};

.bravely-root {{ color: @bravely_text; }}
.bravely-root .h1 {{ font-size: 28px; font-weight: 800; }}
.bravely-root .h2 {{ font-size: 18px; font-weight: 700; }}
.bravely-root .muted {{ color: @bravely_muted; }}
.bravely-root .accent {{ color: @bravely_accent; }}
.bravely-root .value {{ font-weight: 600; }}
.bravely-root .error-text {{ color: rgb(220,38,38); }}
.bravely-root .ok-text {{ color: rgb(22,163,74); }}
.bravely-root .card {{ background-color: @bravely_surface; border: 1px solid alpha(@bravely_text, 0.12); border-radius: 12px; }}
.bravely-root .pill {{ border-radius: 999px; padding: 2px 10px; font-size: 11px; font-weight: 700; }}
.bravely-root button.cta-loud, .bravely-root button.cta-default {{
  background-color: @bravely_accent; background-image: none; border: 1px solid @bravely_accent;
  color: @bravely_on_accent; font-weight: 700; border-radius: 10px; padding: 10px 18px; }}
.bravely-root button.cta-ghost {{
  background-color: transparent; background-image: none; border: 1px solid @bravely_accent;
  color: @bravely_accent; font-weight: 700; border-radius: 10px; padding: 10px 18px; }}
.bravely-root .btn-secondary {{
  background-color: transparent; background-image: none; border: 1px solid alpha(@bravely_text, 0.2);
  border-radius: 10px; padding: 8px 14px; }}
.bravely-offer-card {{ padding: 18px; }}
.bravely-offer-card.highlighted {{ border: 2px solid @bravely_accent; }}
.bravely-badge {{ background-color: @bravely_accent; color: @bravely_on_accent; }}
.bravely-price {{ font-size: 26px; font-weight: 800; }}
.bravely-spotlight {{ border: 2px solid @bravely_accent; border-radius: 10px; background-color: alpha(@bravely_accent, 0.08); }}
.bravely-scrim {{ background-color: rgba(0,0,0,0.35); }}
";
    }

    /// <summary>
    /// Paints a call-to-action button in the theme's accent, over whatever the host's sheets say:
    /// a cta-ghost takes the accent as its outline and ink, any other as its fill.
    /// </summary>
    internal static void TintCta(Gtk.Button button, OfferTheme theme)
    {
        string accent = Css(theme.Accent);
        AddInlineCss(button, button.HasCssClass("cta-ghost")
            ? $"* {{ border-color: {accent}; color: {accent}; }}"
            : $"* {{ background-color: {accent}; border-color: {accent}; color: {OnAccent(theme)}; }}");
    }

    /// <summary>White on a dark accent, near-black on a light one.</summary>
    static string OnAccent(OfferTheme theme) => IsDarkColor(theme.Accent) ? "rgb(255,255,255)" : "rgb(24,24,27)";

    /// <summary>A palette hex as a CSS colour: rgb() when opaque, rgba() otherwise.</summary>
    internal static string Css(string hex)
    {
        var (a, r, g, b) = Channels(hex);
        return a == 255
            ? $"rgb({r},{g},{b})"
            : string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3:0.###})", r, g, b, a / 255.0);
    }
}
