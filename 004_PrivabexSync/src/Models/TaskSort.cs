namespace Privabex.Sync.Models;

/// <summary>How a task list is ordered; the first member is the default.</summary>
public enum TaskSort
{
    DueDate,
    DueTime,
    Priority,
    Created,
    Title,
}
