namespace BravelyAccount.Offer;

/// <summary>
/// An app's offer chrome as #RRGGBB colours: its accent (and a stronger twin for light grounds),
/// the cyan emphasis, the hero's top colour and the card surface.
/// </summary>
public sealed class OfferTheme
{
    public required string Accent { get; init; }
    public required string AccentStrong { get; init; }
    public required string Cyan { get; init; }
    public required string HeroTop { get; init; }
    public required string Surface { get; init; }

    /// <summary>
    /// The authored theme of an app (an unknown slug gets the Bravely one); the strong accent is
    /// the accent's legible twin on the light surfaces.
    /// </summary>
    public static OfferTheme For(string slug)
    {
        var accent = string.Equals(slug, "privabex", StringComparison.OrdinalIgnoreCase) ? "#2563EB" : "#7C3AED";
        return new OfferTheme
        {
            Accent = accent,
            AccentStrong = BravelyAccentInk.LightInk(accent),
            Cyan = "#22D3EE",
            HeroTop = "#0A0F1E",
            Surface = "#FFFFFF",
        };
    }
}
