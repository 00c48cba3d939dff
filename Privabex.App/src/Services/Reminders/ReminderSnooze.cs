namespace Privabex.App.Services.Reminders;

/// <summary>The instant a snoozed reminder next fires.</summary>
public sealed record ReminderSnooze(string TaskId, string TreeId,
    DateTimeOffset Until, long FireAtMs);
