/*
 * Holds an option's fixed id and label, set once at construction, plus a selection flag updated
 * through the inherited SetField.
 */
namespace Privabex.App.ViewModels;

/// <summary>
/// Light/Dark segmented option.
/// </summary>
public sealed class AppearanceModeOption : ViewModelBase
{
    private bool _isSelected;

    public AppearanceModeOption(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public string Id { get; }

    public string DisplayName { get; }

    /// <summary>
    /// The only member that can change after construction.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
}
