namespace Privabex.App.ViewModels;

/// <summary>
/// Immutable icon option descriptor: cosmetic (no premium gating, unlike themes).
/// </summary>
public sealed class AppIconSwatch : ViewModelBase
{
    private bool _isSelected;

    public AppIconSwatch(string id, string displayName, string iconBackgroundHex)
    {
        Id = id;
        DisplayName = displayName;
        IconBackgroundHex = iconBackgroundHex;
    }

    public string Id { get; }

    public string DisplayName { get; }

    /// <summary>The option’s own app-icon background color, hex.</summary>
    public string IconBackgroundHex { get; }

    /// <summary>
    /// This is the only mutable member. With no premium flag, any icon can be chosen, and single
    /// selection is not enforced here.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
}
