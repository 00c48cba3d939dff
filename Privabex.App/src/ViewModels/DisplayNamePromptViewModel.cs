using Privabex.App.Services;

namespace Privabex.App.ViewModels;

/// <summary>The dialog's state: a pre-filled name, Continue (or Save) disabled until it is usable,
/// and a save that blocks a second one while it runs.</summary>
public sealed class DisplayNamePromptViewModel : ViewModelBase
{
    private readonly Func<string, Task<bool>> _save;

    private string _name;
    private bool _busy;

    /// <param name="save">
    /// Persists the normalized name and reports whether it stuck. The dialog closes only on
    /// <c>true</c>, so a server that refused the name keeps the typed value on screen.
    /// </param>
    public DisplayNamePromptViewModel(string initialName, bool isEdit, Func<string, Task<bool>> save)
    {
        // A null initial name becomes empty, so Normalize and the Name binding never see null.
        _name = initialName ?? "";
        IsEdit = isEdit;
        _save = save ?? throw new ArgumentNullException(nameof(save));
    }

    public string Title => "Set Your Name";
    public string Message => "This is how others will see you in shared projects.";
    public string Placeholder => "Your name";
    public string CancelLabel => "Cancel";
    public string PrimaryLabel => IsEdit ? "Save" : "Continue";

    /// <summary>Renaming rather than the first prompt.</summary>
    public bool IsEdit { get; }

    public int MaxLength => DisplayNameRule.MaxLength;

    public string Name
    {
        get => _name;
        set
        {
            if (!SetField(ref _name, value ?? ""))
            {
                return;
            }

            OnPropertyChanged(nameof(CanConfirm));
        }
    }

    /// <summary>Whether the name is usable and no save is pending.</summary>
    public bool CanConfirm => !_busy && DisplayNameRule.Normalize(_name) != null;

    /// <summary>
    /// Saves the name and reports whether to close. Null or blank is <c>false</c> (nothing
    /// happens — the key that would call this is disabled then anyway), and so is a re-entry while
    /// a save is still pending.
    /// </summary>
    public async Task<bool> ConfirmAsync()
    {
        var name = DisplayNameRule.Normalize(_name);
        // _busy is checked after normalizing, so a blank name returns false even while a save is
        // pending.
        if (name == null || _busy)
        {
            return false;
        }

        // _busy is set before the first await, so a second call made while the save is pending
        // returns false.
        _busy = true;
        OnPropertyChanged(nameof(CanConfirm));
        try
        {
            // ConfigureAwait(true) keeps the finally block on the caller's context, where the
            // change notification is raised.
            return await _save(name).ConfigureAwait(true);
        }
        finally
        {
            // The finally block clears busy even when the save throws; the exception still reaches
            // the caller.
            _busy = false;
            OnPropertyChanged(nameof(CanConfirm));
        }
    }
}
