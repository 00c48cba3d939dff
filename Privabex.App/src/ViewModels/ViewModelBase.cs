using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Privabex.App.ViewModels;

/// <summary>
/// Minimal INotifyPropertyChanged support shared by every viewmodel. No
/// dependency on a UI toolkit, Sync transport client, or app host. Kept in the viewmodel layer deliberately:
/// every class that derives from this type is a viewmodel by definition.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // ?. reads the event field once, so a handler removed on another thread between the check
        // and the call cannot cause a null invoke.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Sets <paramref name="field"/> and raises PropertyChanged only when the
    /// value actually changes. Returns true when a change was applied.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The default comparer uses Equals. For a class without its own Equals, that means
        // reference equality, so assigning the same instance raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
