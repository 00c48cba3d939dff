/*
 * Models one entry of a shared project's activity feed: a typed event kind, the actor, an optional
 * target and a string map of extras. The kind travels as a snake_case string through
 * ActivityEventTypeConverter, which maps wire spellings to enum members on read and back on write.
 * DisplayMessage turns an entry into a feed sentence and fills in neutral words when the actor,
 * target or details are missing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privabex.Sync.Models;

/// <summary>
/// The typed event an activity entry carries - the event axis; the string the activity payload uses
/// stays the wire and local database format, unchanged.
/// </summary>
public enum ActivityEventType
{
    /// <summary>
    /// Members take the values 0 to 14 in declaration order. A new member needs a spelling in both
    /// ByWire and Write, because each direction throws for a member it does not know.
    /// </summary>
    TaskAdded,
    TaskCompleted,
    TaskUncompleted,
    TaskEdited,
    TaskDeleted,
    TaskAssigned,
    MemberJoined,
    MemberLeft,
    MemberRemoved,
    RoleChanged,
    UpdateRequired,
    SpaceJoined,
    BoardArchived,
    BoardTransfer,
    RepeatSpawned,
    // The names other callers use for the same events.
    TaskCreated = TaskAdded,
    /// <summary>
    /// Each alias has the same numeric value as its target, so DisplayMessage and the converter
    /// treat it exactly like that member; OwnershipChanged, for instance, is written as
    /// role_changed.
    /// </summary>
    TaskReopened = TaskUncompleted,
    TaskRenamed = TaskEdited,
    TaskAssigneeAdded = TaskAssigned,
    MemberAdded = MemberJoined,
    OwnershipChanged = RoleChanged,
}

/// <summary>
/// One entry of a shared project's activity (collection sharedActivity). Details carries
/// assigneeName, assigneeIds and restored where they apply.
/// </summary>
public sealed class ActivityEvent
{
    public string Id { get; set; } = "";
    /// <summary>
    /// The attribute sends this property through the wire spellings however the serializer options
    /// treat enums.
    /// </summary>
    [JsonConverter(typeof(ActivityEventTypeConverter))]
    public ActivityEventType Type { get; set; }
    public string ActorId { get; set; } = "";
    public string? ActorName { get; set; }
    public string? TargetId { get; set; }
    public string? TargetName { get; set; }
    /// <summary>
    /// May be null; DisplayMessage reads it only through ?., so a missing map and a missing key
    /// give the same fallback.
    /// </summary>
    public Dictionary<string, string>? Details { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>The entry as a sentence for the feed: who did what to which task or member.</summary>
    public string DisplayMessage()
    {
        // A null, empty or blank name falls back to a placeholder; otherwise surrounding
        // whitespace is trimmed, so "  Sam " becomes "Sam".
        var who = string.IsNullOrWhiteSpace(ActorName) ? "Someone" : ActorName.Trim();
        // TargetName serves as a task title or a member name, depending on the event; the task
        // form is wrapped in curly quotes and the member form below is not.
        var what = string.IsNullOrWhiteSpace(TargetName) ? "a task" : $"\u201c{TargetName.Trim()}\u201d";
        var member = string.IsNullOrWhiteSpace(TargetName) ? "a member" : TargetName.Trim();
        // The restored guard must stay above the plain TaskAdded arm, since arms are tried in
        // order, and it matches only the exact lowercase "true". With no Details, a TaskAssigned
        // entry with no actor or target name reads "Someone assigned a task to someone". The
        // discard arm catches only values outside the named members.
        return Type switch
        {
            ActivityEventType.TaskAdded when Details?.GetValueOrDefault("restored") == "true" => $"{who} restored {what}",
            ActivityEventType.TaskAdded => $"{who} added {what}",
            ActivityEventType.TaskCompleted => $"{who} completed {what}",
            ActivityEventType.TaskUncompleted => $"{who} reopened {what}",
            ActivityEventType.TaskEdited => $"{who} edited {what}",
            ActivityEventType.TaskDeleted => $"{who} deleted {what}",
            ActivityEventType.TaskAssigned => $"{who} assigned {what} to {Details?.GetValueOrDefault("assigneeName") ?? "someone"}",
            ActivityEventType.MemberJoined => $"{member} joined",
            ActivityEventType.MemberLeft => $"{member} left",
            ActivityEventType.MemberRemoved => $"{who} removed {member}",
            ActivityEventType.RoleChanged => $"{who} changed {member}'s role",
            ActivityEventType.UpdateRequired => $"{who} needs a newer version of the app",
            ActivityEventType.SpaceJoined => $"{who} joined the project",
            ActivityEventType.BoardArchived => $"{who} archived the project",
            ActivityEventType.BoardTransfer => $"{who} transferred the project to {member}",
            ActivityEventType.RepeatSpawned => $"The next repeat of {what} was added",
            _ => $"{who} made a change",
        };
    }
}

/// <summary>
/// Reads and writes the activity payload's wire spellings (the payload stays stringly typed on the
/// wire); the retired created spelling still reads, so old entries keep working.
/// </summary>
public sealed class ActivityEventTypeConverter : JsonConverter<ActivityEventType>
{
    /// <summary>
    /// Ordinal keys make matching case-sensitive, so "Task_Added" is rejected. Two spellings map to
    /// TaskAdded, which is why Write keeps its own switch instead of inverting this table.
    /// </summary>
    private static readonly Dictionary<string, ActivityEventType> ByWire = new(StringComparer.Ordinal)
    {
        ["task_added"] = ActivityEventType.TaskAdded,
        // The retired spelling.
        ["task_created"] = ActivityEventType.TaskAdded,
        ["task_completed"] = ActivityEventType.TaskCompleted,
        ["task_uncompleted"] = ActivityEventType.TaskUncompleted,
        ["task_edited"] = ActivityEventType.TaskEdited,
        ["task_deleted"] = ActivityEventType.TaskDeleted,
        ["task_assigned"] = ActivityEventType.TaskAssigned,
        ["member_joined"] = ActivityEventType.MemberJoined,
        ["member_left"] = ActivityEventType.MemberLeft,
        ["member_removed"] = ActivityEventType.MemberRemoved,
        ["role_changed"] = ActivityEventType.RoleChanged,
        ["update_required"] = ActivityEventType.UpdateRequired,
        ["space_joined"] = ActivityEventType.SpaceJoined,
        ["board_archived"] = ActivityEventType.BoardArchived,
        ["board_transfer"] = ActivityEventType.BoardTransfer,
        ["repeat_spawned"] = ActivityEventType.RepeatSpawned,
    };

    public override ActivityEventType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String && reader.GetString() is { } wire
            && ByWire.TryGetValue(wire, out var eventType))
            return eventType;
        // Reached for a null or non-string token and for any spelling not in ByWire, so an
        // unrecognised entry makes deserialization throw rather than yield a default.
        throw new JsonException("Unknown activity event type.");
    }

    /// <summary>
    /// Only current spellings are written, so an entry read from task_created is written back as
    /// task_added.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ActivityEventType value, JsonSerializerOptions options)
        => writer.WriteStringValue(value switch
        {
            ActivityEventType.TaskAdded => "task_added",
            ActivityEventType.TaskCompleted => "task_completed",
            ActivityEventType.TaskUncompleted => "task_uncompleted",
            ActivityEventType.TaskEdited => "task_edited",
            ActivityEventType.TaskDeleted => "task_deleted",
            ActivityEventType.TaskAssigned => "task_assigned",
            ActivityEventType.MemberJoined => "member_joined",
            ActivityEventType.MemberLeft => "member_left",
            ActivityEventType.MemberRemoved => "member_removed",
            ActivityEventType.RoleChanged => "role_changed",
            ActivityEventType.UpdateRequired => "update_required",
            ActivityEventType.SpaceJoined => "space_joined",
            ActivityEventType.BoardArchived => "board_archived",
            ActivityEventType.BoardTransfer => "board_transfer",
            ActivityEventType.RepeatSpawned => "repeat_spawned",
            _ => throw new JsonException("Unknown activity event type."),
        });
}
