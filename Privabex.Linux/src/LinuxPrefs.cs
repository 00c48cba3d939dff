using System.Text.Json;

namespace Privabex.Linux;

/// <summary>
/// The Linux-owned prefs the App library does not know about: reminders, tray, quick-add hotkey and the
/// open-at-login default. A small JSON file here keeps those choices across launches.
/// </summary>
internal static class LinuxPrefs
{
    /// <summary>
    /// Loaded once per process; later edits to the file by anything else are not seen until
    /// restart.
    /// </summary>
    private static LinuxPrefs.Prefs? _cache;

    private static string PathOf
    {
        get
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // Must resolve the same directory as LinuxPlatform.ConfigDir so both files live side
            // by side.
            var baseDir = string.IsNullOrWhiteSpace(xdg)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : xdg;
            return Path.Combine(baseDir, "privabex", "linux-prefs.json");
        }
    }

    private static LinuxPrefs.Prefs Load()
    {
        if (_cache != null)
        {
            return _cache;
        }

        try
        {
            var path = PathOf;
            if (File.Exists(path))
            {
                // A file containing "null" deserializes to null and is replaced by defaults.
                _cache = JsonSerializer.Deserialize<Prefs>(File.ReadAllText(path)) ?? new Prefs();
            }
        }
        catch
        {
            // A corrupt file is replaced on the next save; nothing here is worth surfacing to the user.
        }

        // On a missing or unreadable file, defaults are cached, so the file is not retried on each
        // read.
        return _cache ?? (_cache = new Prefs());
    }

    private static void Save(Prefs p)
    {
        try
        {
            var path = PathOf;
            var dir = Path.GetDirectoryName(path)!;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The whole record is rewritten on every setter, so all fields are saved together.
            File.WriteAllText(path, JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Best effort: a read-only config dir just means the choice is not remembered this run.
        }
    }

    // On by default.
    public static bool RemindersEnabled
    {
        get => Load().RemindersEnabled;
        set
        {
            // Setters change the cached object first, so the new value holds for this run even if
            // Save fails.
            var p = Load();
            p.RemindersEnabled = value;
            Save(p);
        }
    }

    // Default-on: a record written before this field is missing the key and reads as on.
    public static bool KeepRunningInTray
    {
        get => Load().KeepRunningInTray;
        set
        {
            var p = Load();
            p.KeepRunningInTray = value;
            Save(p);
        }
    }

    public static bool GlobalQuickAddHotkey
    {
        get => Load().GlobalQuickAddHotkey;
        set
        {
            var p = Load();
            p.GlobalQuickAddHotkey = value;
            Save(p);
        }
    }

    /// <summary>
    /// The recorded open-at-login pending default; <c>null</c> when nothing has been recorded yet.
    /// </summary>
    public static bool? OpenAtLoginPendingDefault => Load().OpenAtLoginPendingDefault;

    public static bool? OpenAtLoginDefaultApplied => Load().OpenAtLoginDefaultApplied;

    /// <summary>
    /// Records the open-at-login default state; nothing is written when both values are already stored.
    /// </summary>
    public static void SetOpenAtLoginDefault(bool pending, bool applied)
    {
        var p = Load();
        // Skipping an unchanged write keeps every launch from rewriting the file.
        if (p.OpenAtLoginPendingDefault == pending && p.OpenAtLoginDefaultApplied == applied) return;
        p.OpenAtLoginPendingDefault = pending;
        p.OpenAtLoginDefaultApplied = applied;
        Save(p);
    }

    /// <summary>
    /// Whether the close-to-tray hint has already been shown once.
    /// </summary>
    public static bool CloseToTrayHintShown
    {
        get => Load().CloseToTrayHintShown;
        set
        {
            var p = Load();
            p.CloseToTrayHintShown = value;
            Save(p);
        }
    }

    private sealed class Prefs
    {
        /// <summary>
        /// Property initializers give true when a key is absent from older JSON, because the
        /// deserializer keeps defaults for missing keys.
        /// </summary>
        public bool RemindersEnabled { get; set; } = true;
        public bool KeepRunningInTray { get; set; } = true;
        public bool GlobalQuickAddHotkey { get; set; }
        /// <summary>
        /// Nullable so that "never recorded" stays apart from an explicit false.
        /// </summary>
        public bool? OpenAtLoginPendingDefault { get; set; }
        public bool? OpenAtLoginDefaultApplied { get; set; }
        public bool CloseToTrayHintShown { get; set; }
    }
}
