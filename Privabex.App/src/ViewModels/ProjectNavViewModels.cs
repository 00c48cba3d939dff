using Privabex.App.Services;

namespace Privabex.App.ViewModels;

public sealed record ProjectTabItem(ProjectPageTab Tab, string Label, string AccessibleName);

/// <summary>Remembers the last tab chosen per project.</summary>
public sealed class ProjectTabMemory
{
    private readonly Dictionary<string, ProjectPageTab> _tabs = new(StringComparer.Ordinal);

    /// <summary>
    /// Lookup is ordinal and case-sensitive. A project never remembered opens on Tasks.
    /// </summary>
    public ProjectPageTab For(string projectId)
        => _tabs.TryGetValue(projectId, out var tab) ? tab : ProjectPageTab.Tasks;

    public void Remember(string projectId, ProjectPageTab tab)
        => _tabs[projectId] = tab;
}

/// <summary>One colour option in the project edit sheet.</summary>
public sealed class ColorSwatchViewModel : ViewModelBase
{
    private bool _isSelected;

    public ColorSwatchViewModel(string name, string hex)
    {
        Name = name;
        Hex = hex;
    }

    public string Name { get; }
    public string Hex { get; }
    /// <summary>
    /// A swatch built with a null name stands for the "no colour" choice.
    /// </summary>
    public bool IsNone => Name is null;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
}

/// <summary>One icon option in the project edit sheet.</summary>
public sealed class IconChoiceViewModel : ViewModelBase
{
    private bool _isSelected;

    public IconChoiceViewModel(string symbol)
    {
        Symbol = symbol;
        Emoji = ProjectAppearance.EmojiForIcon(symbol);
    }

    public string Symbol { get; }
    public string Emoji { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
}

/// <summary>One column row while editing a Kanban board.</summary>
public sealed class KanbanColumnEditViewModel : ViewModelBase
{
    private string _title;
    private bool _canRemove;
    private bool _isRemoveVisible;

    public KanbanColumnEditViewModel(
        string key,
        string title,
        int openCards = 0,
        bool isLocked = false)
    {
        Key = key;
        _title = title;
        // This keeps the constructor title even after Title is edited.
        OriginalTitle = title;
        OpenCards = openCards;
        IsLocked = isLocked;
    }

    /// <summary>Default columns that cannot be renamed or removed.</summary>
    public bool IsLocked { get; }

    public string Key { get; }
    public string Title
    {
        get => _title;
        set => SetField(ref _title, value);
    }

    public string OriginalTitle { get; }
    public int OpenCards { get; }
    /// <summary>
    /// The done column is recognised only by the exact key "done", not by its title.
    /// </summary>
    public bool IsDone => Key == "done";
    public bool CanRename => !IsDone && !IsLocked;

    /// <summary>Locked columns are read-only in the form (not just blocked from renaming).</summary>
    public bool IsTitleReadOnly => !CanRename;

    /// <summary>True when the column has no cards and the board will keep at least one working column.</summary>
    public bool CanRemove
    {
        get => _canRemove;
        private set => SetField(ref _canRemove, value);
    }

    /// <summary>True when the Remove control should appear (editable, non-done workflow columns).</summary>
    public bool IsRemoveVisible
    {
        get => _isRemoveVisible;
        private set => SetField(ref _isRemoveVisible, value);
    }

    /// <summary>
    /// IsDone is checked first, so the done column always shows its own hint whatever its card
    /// count.
    /// </summary>
    public string RemoveHint => IsDone
        ? "Completed tasks always land here."
        : OpenCards <= 0
            ? "Remove column"
            : KanbanColumns.MoveTasksFirst(OpenCards);

    public bool IsRemoveBlocked => IsRemoveVisible && !CanRemove;

    /// <summary>
    /// Until the owner calls this, IsRemoveVisible and CanRemove both stay false. Call it again
    /// whenever the set of working columns changes.
    /// </summary>
    internal void SetIsLastWorkingColumn(bool isLastWorking)
    {
        IsRemoveVisible = !IsDone && !IsLocked && !isLastWorking;
        // CanRemove implies IsRemoveVisible. For example, a visible column with 3 open cards shows
        // Remove but blocks it.
        CanRemove = IsRemoveVisible && OpenCards == 0;
        // IsRemoveBlocked is derived from IsRemoveVisible and CanRemove, whose setters raise only
        // their own names, so the binding needs this separate notification.
        OnPropertyChanged(nameof(IsRemoveBlocked));
    }
}
