namespace Privabex.App.ViewModels;

/// <summary>
/// The order of a task list. Manual is the zero value: the user's own order (SortOrder).
/// </summary>
public enum TaskSort
{
    Manual,
    DueDate,
    DueTime,
    Priority,
    Created,
    Title,
}
