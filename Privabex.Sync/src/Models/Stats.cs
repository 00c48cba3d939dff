using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privabex.Sync.Models;

/// <summary>The per-user streak document. Dates are yyyy-MM-dd in Timezone (IANA).</summary>
public sealed class StreakData
{
    public int CurrentStreak { get; set; }
    public int LongestStreak { get; set; }
    public string? LastCompletionDate { get; set; }
    public string? StreakStartDate { get; set; }
    public string? LongestStreakStartDate { get; set; }
    public string? LongestStreakEndDate { get; set; }
    public string? Timezone { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>
/// The stats document, changed only by increments. The monthly counters
/// (tasksCompleted_yyyy_MM, tasksCreated_yyyy_MM) and any unknown member live in Counters.
/// </summary>
public sealed class StatsData
{
    public int TotalTasksCompleted { get; set; }
    public int TotalTasksCreated { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Counters { get; set; }

    /// <summary>A counter's value; 0 when absent or not an int.</summary>
    public int Counter(string field) =>
        Counters is not null && Counters.TryGetValue(field, out var value)
        && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n)
            ? n
            : 0;
}
