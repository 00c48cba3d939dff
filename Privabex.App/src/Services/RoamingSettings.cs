using System;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// Live read projections over <see cref="SyncedState.Settings"/> (the account's <c>user_settings</c>
/// row), plus the small amount of logic that turns a local edit into a whole-row patch. One
/// row, one coalesced sync push: client + server last-write-wins per device, no field diffing.
/// Preferences absent from the account (null) apply their shipped default; the local setting is
/// the cache (<see cref="SettingsStore"/>) plus the one-shot roam for Use24HourTime.
/// </summary>
public static class RoamingSettings
{
    /// <summary>
    /// Absent preference means hidden: only an explicit true from the account shows upcoming tasks.
    /// </summary>
    public static bool ShowUpcomingTasks(UserSettings synced) => synced?.ShowUpcomingTasks ?? false;

    /// <summary>
    /// Unlike upcoming tasks, no-date and toast preferences default to shown when the account is
    /// silent.
    /// </summary>
    public static bool ShowNoDateTasks(UserSettings synced) => synced?.ShowNoDateTasks ?? true;

    public static bool ShowInboxToast(UserSettings synced) => synced?.ShowInboxToast ?? true;

    /// <summary>
    /// Null while the account has no preference (or no settings row) — the local cache
    /// (or the shipped default) stands in until the account's preference arrives.
    /// </summary>
    public static bool? Use24HourTime(UserSettings synced) => synced?.Use24HourTime;

    /// <summary>Defaults ON on first run. Null included: accounts created before the preference existed roam as null.</summary>
    public static bool SmartInputEnabled(UserSettings synced) => synced?.SmartInputEnabled ?? true;

    /// <summary>
    /// The whole-row patch for a local edit: a fresh record carrying only the caller's edit
    /// (every other field stays null = default — never a carried-over foreign value) and a fresh
    /// <c>updated_at</c> so the server accepts the write.
    /// </summary>
    public static UserSettings Patch(Action<UserSettings> change, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(change);
        var next = new UserSettings();
        // The caller mutates a blank record, so a forgotten field goes up as null rather than a
        // stale value.
        change(next);
        // Stamped after the edit so a callback cannot overwrite the timestamp the server compares.
        next.UpdatedAt = now;
        return next;
    }

    /// <summary>
    /// Reconcile synced vs local for Use24HourTime. A synced value always wins locally; the local
    /// (pre-roaming) value is written up once — but only once per device: <paramref name="alreadyRoamed"/>
    /// gates that, because otherwise a sign-out followed by Settings opening offline would resurrect
    /// an explicitly chosen time format as a fresh "local setting" to roam. Synced-absent after that
    /// one exchange just stands on the shipped default.
    /// </summary>
    public static TimeFormatPlan ReconcileTimeFormat(bool? synced, bool? local, bool alreadyRoamed, bool accountLoaded)
    {
        // Account value present: apply it only when it differs from local, and record the roam so
        // a later absence never re-uploads.
        if (synced is { } s)
            return new TimeFormatPlan(
                ApplyLocally: s != local ? s : null,
                WriteToAccount: null,
                MarkRoamed: !alreadyRoamed);

        // Before the account has loaded, an absent value cannot be told apart from no preference,
        // so nothing is written yet.
        if (alreadyRoamed || !accountLoaded) return TimeFormatPlan.None;
        // A null local still marks roamed, so a device with no local choice never tries again.
        return new TimeFormatPlan(ApplyLocally: null, WriteToAccount: local, MarkRoamed: true);
    }

    /// <summary>
    /// What <see cref="App"/> applies after reconciling account and local time-format preferences.
    /// </summary>
    public readonly record struct TimeFormatPlan(bool? ApplyLocally, bool? WriteToAccount, bool MarkRoamed)
    {
        /// <summary>
        /// Plan that changes nothing and leaves the roamed flag untouched.
        /// </summary>
        public static readonly TimeFormatPlan None = new(null, null, false);
    }
}
