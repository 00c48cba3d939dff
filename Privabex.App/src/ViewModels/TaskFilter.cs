using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>Active filter / sort/search state for the task list. Not a wire model.</summary>
public sealed class TaskFilter
{
    public string? Search { get; set; }
    public TaskPriority? Priority { get; set; }
    public string? ProjectId { get; set; }
    /// <summary>
    /// False by default on a new filter.
    /// </summary>
    public bool IncludeCompleted { get; set; }
    /// <summary>
    /// Starts at TaskSort's zero value until assigned.
    /// </summary>
    public TaskSort Sort { get; set; }
}
