namespace Privabex.App.Models;

/// <summary>
/// Immutable definition of a Privabex built-in cosmos theme. Presentation-only
/// values; this model does not apply themes, persist choices, or integrate with
/// RevenueCat.
/// </summary>
public sealed record CosmosTheme(
    string Id,
    string DisplayName,
    bool IsPremium,
    string Accent,
    string DarkTop,
    string DarkBottom,
    string MediumTop,
    string MediumBottom,
    string LightBottom,
    string IconBackground);
