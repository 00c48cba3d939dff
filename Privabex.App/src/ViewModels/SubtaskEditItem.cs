namespace Privabex.App.ViewModels;

/// <summary>
/// Mutable row used inside a <see cref="TaskItemEditorViewModel"/>. Bound to the subtask editor so typing
/// in a title updates the collection in place (rather than requiring a remove-and-insert round trip).
/// </summary>
public sealed class SubtaskEditItem : ViewModelBase
{
    private string _title;
    private bool _isCompleted;

    /// <summary>
    /// Fields are assigned directly, bypassing SetField, so building a row raises no change
    /// notification.
    /// </summary>
    public SubtaskEditItem(string id, string title, bool isCompleted)
    {
        Id = id;
        _title = title;
        _isCompleted = isCompleted;
    }

    /// <summary>
    /// Fixed identity; only Title and IsCompleted change while editing.
    /// </summary>
    public string Id { get; }

    public string Title
    {
        get => _title;
        set => SetField(ref _title, value);
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        set => SetField(ref _isCompleted, value);
    }
}
