/*
 * Turns synced user settings, or their absence, into a default reminder offset in minutes and
 * three daily digest slots. Each stored value is checked against its range and replaced by a
 * default when it is missing or out of range, so From(null) builds the Defaults.
 */
namespace Privabex.App.Services.Reminders;

public sealed record ReminderSettings(int DefaultReminderMinutes, IReadOnlyList<DailySlot> Slots)
{
    public const int MaxReminderMinutes = 1440;
    /// <summary>
    /// -1 means reminders are off and is the only negative value IsStorableMinutes accepts.
    /// </summary>
    public const int ReminderOff = -1;
    public const int FallbackDefaultMinutes = 0;

    public static readonly IReadOnlyList<int> DefaultReminderChoices = [0, 5, 15, 30, 60, ReminderOff];

    public static ReminderSettings From(Privabex.Sync.Models.UserSettings? synced) =>
        new(
            ResolveDefaultMinutes(synced?.DefaultReminderMinutes),
            [
                Slot(1, synced?.DailyDigest1Enabled, synced?.DailyDigest1Hour, synced?.DailyDigest1Minute),
                Slot(2, synced?.DailyDigest2Enabled, synced?.DailyDigest2Hour, synced?.DailyDigest2Minute),
                Slot(3, synced?.DailyDigest3Enabled, synced?.DailyDigest3Hour, synced?.DailyDigest3Minute),
            ]);

    /// <summary>
    /// Example: 30 stays 30, while 2000 exceeds 1440 and null has no value, so both become 0.
    /// </summary>
    public static int ResolveDefaultMinutes(int? stored) =>
        stored is { } minutes && IsStorableMinutes(minutes) ? minutes : FallbackDefaultMinutes;

    public static bool IsStorableMinutes(int value) =>
        value == ReminderOff || (value is >= 0 and <= MaxReminderMinutes);

    /// <summary>
    /// Slot numbers outside 1 to 3 are clamped rather than rejected: 0 gives Morning and 7 gives
    /// Evening.
    /// </summary>
    public static string SlotName(int slot) => SlotDefaults[Math.Clamp(slot, 1, 3) - 1].Name;

    /// <summary>
    /// This table is indexed by slot number minus one, so its order must match slots 1 to 3.
    /// </summary>
    static readonly (string Name, int Hour, int Minute)[] SlotDefaults =
    [
        ("Morning", 8, 0),
        ("Midday", 12, 0),
        ("Evening", 17, 0),
    ];

    /// <summary>
    /// It is declared after SlotDefaults because static initializers run in text order, and From
    /// reads that table.
    /// </summary>
    public static ReminderSettings Defaults { get; } = From(null);

    static DailySlot Slot(int slot, bool? enabled, int? hour, int? minute)
    {
        (string name, int defaultHour, int defaultMinute) = SlotDefaults[slot - 1];

        // A missing enabled flag counts as on. An hour or minute outside its range falls back to
        // the slot's default; for example, slot 2 with hour 30 gets 12.
        return new DailySlot(
            slot,
            name,
            enabled ?? true,
            hour is >= 0 and <= 23 ? hour.Value : defaultHour,
            minute is >= 0 and <= 59 ? minute.Value : defaultMinute);
    }
}

public sealed record DailySlot(int Slot, string Name, bool Enabled, int Hour, int Minute)
{
    public string AnalyticsName => Name.ToLowerInvariant();
}
