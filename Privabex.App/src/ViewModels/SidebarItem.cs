/*
 * Holds one sidebar entry: its section, label and glyph are fixed at construction, while only the
 * selection flag can change, reported through SetField.
 */
namespace Privabex.App.ViewModels;

public sealed class SidebarItem : ViewModelBase
{
    private bool _isSelected;
    public SidebarItem(SidebarSection section, string label, string glyph)
    {
        Section = section;
        Label = label;
        Glyph = glyph;
    }
    public SidebarSection Section { get; }
    public string Label { get; }
    public string Glyph { get; }
    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }
}
