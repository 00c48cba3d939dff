namespace Privabex.Sync.Models;

/// <summary>
/// A task's priority. Wire: "low" | "medium" | "high" | "urgent" (SyncJson writes camelCase).
/// </summary>
public enum TaskPriority
{
    Low,
    Medium,
    High,
    Urgent,
}
