using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;

namespace Privabex.App.Services;

/// <summary>
/// Persists client-side preferences, one file (<see cref="AppPaths.ConfigDir"/>/runtime-settings.json)
/// shared by the desktop and mobile shells. Today only the telemetry opt-out lives here; renaming
/// a key is a migration, so key names are stable once shipped.
/// </summary>
public static class SettingsStore
{
    public const string TelemetryOptOutKey = "telemetryOptOut";

    private static string FilePath => Path.Combine(AppPaths.ConfigDir, "runtime-settings.json");
    private static readonly object Gate = new();

    /// <summary>Reads a boolean preference, falling back when the stored value is missing or unparseable.</summary>
    public static bool GetBool(string key, bool fallback)
    {
        // Missing key and non-boolean text both fall back, so a hand-edited file cannot break a
        // caller.
        if (!Load().TryGetValue(key, out var value)) return fallback;
        return bool.TryParse(value, out var b) ? b : fallback;
    }

    public static void SetBool(string key, bool value)
    {
        // Read-modify-write under one lock so two setters in this process do not drop each other's
        // key.
        lock (Gate)
        {
            var map = Load();
            // Stored as text because the file is a string-to-string map shared with other keys.
            map[key] = value ? "true" : "false";
            Save(map);
        }
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var raw = File.ReadAllText(FilePath);
                // A literal JSON null deserializes to null, which falls back to an empty map.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(raw) ?? NewMap();
            }
        }
        catch
        {
            // Corrupt file: start over rather than wedge every caller on the bad bytes.
        }

        // Returning an empty map means the next save overwrites a corrupt file with only the new
        // key.
        return NewMap();
    }

    private static void Save(Dictionary<string, string> map)
    {
        try
        {
            // Creates the config folder on first save; a no-op when it already exists.
            Directory.CreateDirectory(AppPaths.ConfigDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Best effort: the in-session value already applied; persistence failure is not fatal.
        }
    }

    /// <summary>
    /// Ordinal keys: "telemetryOptOut" and a differently cased key are separate entries.
    /// </summary>
    private static Dictionary<string, string> NewMap() => new(StringComparer.Ordinal);
}
