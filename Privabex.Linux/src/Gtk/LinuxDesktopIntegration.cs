using Privabex.App.Logging;

namespace Privabex.Linux.Gtk;

/// <summary>
/// Freedesktop autostart and first-run detection, as free functions.
/// </summary>
internal static class LinuxDesktopIntegration
{
    private static string AutostartPath
    {
        get
        {
            var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrWhiteSpace(configHome))
            {
                // The XDG rule: an unset or blank XDG_CONFIG_HOME means ~/.config.
                configHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            }
            return Path.Combine(configHome, "autostart", "dev.bravely.privabex.desktop");
        }
    }

    /// <summary>What autostart runs: the launcher installed under /opt, falling back to the running AppImage. Null when neither is available, so the entry is not written.</summary>
    public static string? Launcher
        => Privabex.App.Services.OpenAtLoginDefault.LinuxLauncher(
            File.Exists("/opt/privabex/privabex-launcher"),
            Environment.GetEnvironmentVariable("APPIMAGE"));

    /// <summary>True when the data directory already holds something, which a
    /// fresh install does not until the first run writes it.</summary>
    public static bool EarlierRunSeen(string configDir)
    {
        try
        {
            // An existing but empty directory counts as a first run.
            return Directory.Exists(configDir)
                && Directory.EnumerateFileSystemEntries(configDir).Any();
        }
        catch
        {
            // Unknown defaults to "not the first run", so the notice is not
            // shown to someone who has already seen it.
            return true;
        }
    }

    /// <summary>
    /// Whether the autostart entry is on. Read from the file, so the Settings
    /// switch reflects the truth rather than a stored copy of it.
    /// </summary>
    public static bool IsOpenAtLogin()
    {
        try
        {
            return File.Exists(AutostartPath);
        }
        catch
        {
            // An error reading the file shows as off, matching what SetOpenAtLogin reports after a
            // failure.
            return false;
        }
    }

    /// <summary>
    /// Enables or removes the XDG autostart entry and returns the state that
    /// is actually in effect afterwards. The returned value, not the request,
    /// is what the switch should show: a launcher that cannot be found means
    /// enabling falls back to off rather than to a file no desktop will run.
    /// </summary>
    public static bool SetOpenAtLogin(bool on)
    {
        var path = AutostartPath;
        try
        {
            if (!on)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // Turning it off with no file present is not an error; the result is the same:
                // off.
                return false;
            }

            var launcher = Launcher;
            if (launcher is null)
            {
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The entry is written beside its final path and then moved into place, so a session
            // that logs in mid-write never reads a half-written file.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, Privabex.App.Services.OpenAtLoginDefault.LinuxAutostartEntry(launcher));
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("login-item", on ? "Writing the autostart entry failed." : "Removing the autostart entry failed.", ex);
            // After a failure, the file on disk decides the state that is reported, not the
            // request.
            return IsOpenAtLogin();
        }
    }
}
