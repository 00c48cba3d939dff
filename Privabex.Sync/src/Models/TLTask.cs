using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privabex.Sync.Models;

/// <summary>
/// A task document. Wire names are the camelCase field names TaskOps writes (its EditableFields
/// plus sharedProjectId).
/// </summary>
public sealed class TLTask
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Notes { get; set; }
    /// <summary>A calendar day (<see cref="DueDates.ForCalendarDay"/>); readers use .LocalDateTime.Date.</summary>
    public DateTimeOffset? DueDate { get; set; }
    /// <summary>Stored time-of-day text, read by TimeFormat.ParseStored.</summary>
    public string? DueTime { get; set; }
    public TaskPriority? Priority { get; set; }
    /// <summary>Null or empty = Inbox.</summary>
    public string? ProjectId { get; set; }
    public bool IsCompleted { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public RecurringRule? RecurringRule { get; set; }
    public int SortOrder { get; set; }
    /// <summary>"todo", "done" or a project's own column key.</summary>
    public string? KanbanColumn { get; set; }
    public List<SubTask>? Subtasks { get; set; }
    public string? CreatedBy { get; set; }
    public string? CreatedByName { get; set; }
    public string? CompletedBy { get; set; }
    public string? CompletedByName { get; set; }
    public List<string>? AssigneeIds { get; set; }
    public Dictionary<string, string>? AssigneeNames { get; set; }
    /// <summary>The task's own reminder lead; null = the account default.</summary>
    public int? ReminderMinutes { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public string? SharedProjectId { get; set; }
}

/// <summary>
/// A checklist item. Keys the model doesn't name (such as sortOrder) ride in Unmodelled and are
/// written back as they came.
/// </summary>
public sealed class SubTask
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public bool IsCompleted { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}
