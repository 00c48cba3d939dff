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
}

/// <summary>
/// Reads and writes the activity payload's wire spellings (the payload stays stringly typed on the
/// wire); the retired created spelling still reads, so old entries keep working.
/// </summary>
public sealed class ActivityEventTypeConverter : JsonConverter<ActivityEventType>
{
    /// <summary>
    /// Lookup is ordinal, so spellings are case-sensitive and "Task_Added" is unknown.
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
    };

    public override ActivityEventType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Anything other than a known string throws rather than defaulting, so an unknown type is
        // never read as TaskAdded, the enum's zero value.
        if (reader.TokenType == JsonTokenType.String && reader.GetString() is { } wire
            && ByWire.TryGetValue(wire, out var eventType))
            return eventType;
        throw new JsonException("Unknown activity event type.");
    }

    /// <summary>
    /// Writing always emits "task_added", so an entry read from "task_created" is written back in
    /// the new spelling. A new enum member needs both an arm here and an entry in ByWire, or
    /// writing it throws.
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
            _ => throw new JsonException("Unknown activity event type."),
        });
}
