namespace Privabex.App.ViewModels;

/// <summary>
/// Immutable theme descriptor for a swatch in the theme picker, with a selectable state.
/// </summary>
public sealed class ThemeSwatch : ViewModelBase
{
    private bool _isSelected;

    public ThemeSwatch(string id, string displayName, string accentHex, bool isPremium)
    {
        Id = id;
        DisplayName = displayName;
        AccentHex = accentHex;
        IsPremium = isPremium;
    }

    /// <summary>Theme id.</summary>
    public string Id { get; }

    public string DisplayName { get; }

    /// <summary>Hex like "#F5C518" for native color swatch rendering.</summary>
    public string AccentHex { get; }

    public bool IsPremium { get; }

    /// <summary>
    /// This is the only mutable state, since id, name, accent and premium flag are fixed at
    /// construction. Nothing here stops a premium swatch being selected.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
}
