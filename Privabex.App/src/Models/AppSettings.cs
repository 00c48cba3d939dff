using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.App.Services.Updates;

namespace Privabex.App.Models;

public class AppSettings
{
    /// <summary>
    /// Enums are stored by name, so their numeric values can change without breaking saved files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string SettingsDir => AppPaths.ConfigDir;
    private static string SettingsPath => Path.Combine(AppPaths.ConfigDir, "settings.json");

    /// <summary>Last-opened project, persisted across launches.</summary>
    public string LastSelectedProjectId { get; set; }

    public bool AppearanceDefaultMigrated { get; set; }

    public bool AnalyticsOptOut { get; set; }

    /// <summary>When true, a verbose diagnostics log is written. Off by default.</summary>
    public bool VerboseDiagnosticsEnabled { get; set; }

    /// <summary>Expiry for <see cref="VerboseDiagnosticsEnabled"/>, if any.</summary>
    public DateTime? VerboseDiagnosticsEnabledUntil { get; set; }

    /// <summary>When true, update checks use the beta channel.</summary>
    public bool BetaUpdatesEnabled { get; set; }

    /// <summary>
    /// True once the channel has been decided — by an explicit choice or by an auto-seed
    /// from an installed pre-release build.
    /// </summary>
    public bool BetaUpdatesDecided { get; set; }

    /// <summary>
    /// Resolves the effective update channel at startup. If the seed fired it is persisted immediately.
    /// </summary>
    public bool ResolveBetaUpdates(bool? installedIsPrerelease)
    {
        // The resolved channel is returned even when Save fails.
        if (RecordBetaUpdatesDefault(installedIsPrerelease, out var value)) Save();
        return value;
    }

    /// <summary>
    /// Settles the update-channel default in memory. Returns true when the caller should
    /// persist via <see cref="Save"/>.
    /// </summary>
    public bool RecordBetaUpdatesDefault(bool? installedIsPrerelease, out bool value)
    {
        var (channel, enabled, decided, persist) = UpdateChannelPolicy.Settle(
            BetaUpdatesEnabled, BetaUpdatesDecided, installedIsPrerelease);
        value = channel;
        BetaUpdatesEnabled = enabled;
        BetaUpdatesDecided = decided;
        return persist;
    }

    public string SelectedSidebarItem { get; set; } = "Today";

    /// <summary>When true, Inbox lists tasks with no due time.</summary>
    public bool InboxShowNoDate { get; set; } = true;

    public string ThemeId { get; set; } = "stellar";

    /// <summary>Light/Medium/Dark — orthogonal to the theme palette. Default medium.</summary>
    public string AppearanceMode { get; set; } = "medium";

    /// <summary>
    /// Explicit "24-hour" preference. <c>null</c> (default) = derive from the OS locale at load;
    /// an explicit value always wins.
    /// </summary>
    public bool? Use24HourTime { get; set; }

    /// <summary>Whether the hour-format choice roams with the account.</summary>
    public bool Use24HourTimeRoamed { get; set; }

    /// <summary>True once the first-run onboarding has been completed (or skipped).</summary>
    public bool HasSeenOnboarding { get; set; }

    public bool AppFirstOpenedFired { get; set; }

    /// <summary>The selected app icon id.</summary>
    public string AppIconId { get; set; } = "";

    public bool DiagnosticsEnabled { get; set; } = true;
    public bool ShowInboxToast { get; set; } = true;
    public ViewPreferences Views { get; set; } = new();

    /// <summary>Assembly version string from the last launch (e.g. "0.6.48").</summary>
    public string LastKnownVersion { get; set; } = "";

    /// <summary>Loads persisted settings, falling back to defaults, and applies the hour format to <see cref="TimeFormatting"/>.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // A file containing JSON null deserializes to null and is treated as default
                // settings.
                var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
                settings.MigrateAppearanceDefault();
                // An explicit saved choice wins; null falls back to the OS locale.
                TimeFormatting.Use24Hour = settings.Use24HourTime ?? TimeFormatting.LocalePrefers24Hour;
                return settings;
            }
        }
        catch (Exception ex) { AppLog.Warn("Settings", "Failed to load settings.", ex); }
        // Reached when no file exists or loading threw. A corrupt file yields defaults here and is
        // overwritten by the next Save.
        TimeFormatting.Use24Hour = TimeFormatting.LocalePrefers24Hour;
        // Nothing to migrate — first run starts on the medium default.
        return new AppSettings { AppearanceDefaultMigrated = true };
    }

    /// <summary>
    /// One-shot: reset any unrecognized saved mode to light.
    /// </summary>
    private void MigrateAppearanceDefault()
    {
        // The flag is saved with the settings, so this runs once per file. Files written before
        // the flag existed deserialize it as false and get checked. Only the comparison is trimmed
        // and lower-cased; a recognized value such as " Dark " is kept as stored.
        if (AppearanceDefaultMigrated) return;
        var mode = (AppearanceMode ?? string.Empty).Trim().ToLowerInvariant();
        if (mode is not ("dark" or "medium" or "light")) AppearanceMode = "light";
        AppearanceDefaultMigrated = true;
    }

    /// <summary>
    /// Atomically writes settings (tmp file + rename), then reads it back to verify the app-icon id
    /// persisted. Returns false on a failed save, a failed verify or a verify mismatch.
    /// </summary>
    public bool Save()
    {
        try
        {
            if (!Directory.Exists(SettingsDir)) Directory.CreateDirectory(SettingsDir);
            var json = JsonSerializer.Serialize(this, JsonOptions);
            // The temp file sits next to the target so the replace or move stays on one volume and
            // readers never see a half-written settings.json.
            var tmpPath = SettingsPath + ".tmp";

            File.WriteAllText(tmpPath, json);
            // File.Replace needs an existing destination, so the first save moves the temp file
            // into place instead.
            if (File.Exists(SettingsPath))
                File.Replace(tmpPath, SettingsPath, null);
            else
                File.Move(tmpPath, SettingsPath);

            // Read back to confirm the app-icon id persisted.
            try
            {
                var persisted = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions);
                // A null and an empty icon id count as equal, so the default "" never fails the
                // check.
                if (persisted == null || (persisted.AppIconId ?? "") != (AppIconId ?? ""))
                {
                    AppLog.Error("Settings",
                        $"Saved but app-icon id did not persist (wrote '{AppIconId}', read '{persisted?.AppIconId}').");
                    return false;
                }
            }
            catch (Exception verifyEx)
            {
                // The file has already been replaced at this point; false only means the icon id
                // could not be confirmed.
                AppLog.Warn("Settings", "Saved but read-back verify could not confirm persistence.", verifyEx);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("Settings", $"Failed to save settings to '{SettingsPath}'.", ex);
            return false;
        }
    }
}
