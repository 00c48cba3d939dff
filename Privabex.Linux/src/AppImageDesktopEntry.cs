/*
 * Installs a per-user desktop entry and icon for the AppImage this process runs from, when one is
 * found. EnsureForAppImage checks every system data directory for an existing entry, builds the
 * entry text with Build and QuoteExec, and compares it with any per-user entry already on disk. It
 * writes the icon first, then replaces the entry through a temporary file. Any exception is logged
 * as a warning and never escapes.
 */
using System.Text;
using Privabex.App.Logging;

namespace Privabex.Linux;

/// <summary>
/// Writes a per-user desktop entry for the running Todoing.ly AppImage. No-op when not running from an AppImage
/// and wherever another install already provides <c>dev.bravely.privabex.desktop</c>.
/// </summary>
internal static class AppImageDesktopEntry
{
    const string IconResource = "Privabex.Assets.privabex-icon-256.png";
    /// <summary>
    /// Build ends each entry with this line; an existing file without it counts as user-authored
    /// and is left untouched.
    /// </summary>
    const string GeneratedMarker = "X-Privabex-Generated=true";

    public static void EnsureForAppImage()
    {
        try
        {
            var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
            if (string.IsNullOrWhiteSpace(appImage) || !File.Exists(appImage))
            {
                return;
            }

            // Another install already provides the entry.
            var desktopId = "dev.bravely.privabex.desktop";
            // Searches XDG_DATA_DIRS, or /usr/local/share and /usr/share when that is unset; a
            // match in any of them ends the method without writing.
            foreach (var dir in SystemDataDirs())
            {
                if (File.Exists(Path.Combine(dir, "applications", desktopId)))
                {
                    return;
                }
            }

            var dataHome = DataHome();
            var entryPath = Path.Combine(dataHome, "applications", desktopId);
            var content = Build(appImage);

            if (File.Exists(entryPath))
            {
                var existing = File.ReadAllText(entryPath);
                if (!existing.Contains(GeneratedMarker, StringComparison.Ordinal))
                {
                    return; // never overwrite a user-authored entry
                }

                // An identical generated entry needs no write, but a moved AppImage changes the
                // Exec line and so forces a rewrite.
                if (string.Equals(existing, content, StringComparison.Ordinal))
                {
                    return;
                }
            }

            WriteIcon(dataHome);

            Directory.CreateDirectory(Path.GetDirectoryName(entryPath)!);
            // Writing to a sibling .tmp and then moving it over the entry means a reader never
            // sees a half-written file.
            var tmp = entryPath + ".tmp";
            File.WriteAllText(tmp, content);
            File.Move(tmp, entryPath, overwrite: true);
            AppLog.Info("reminders", "Wrote this user's desktop entry for the AppImage so its notifications can show.");
        }
        catch (Exception ex)
        {
            AppLog.Warn("reminders", "Could not write the AppImage desktop entry; notifications may not show on GNOME.", ex);
        }
    }

    internal static string Build(string appImagePath)
    {
        var quotedExec = QuoteExec(appImagePath);
        var sb = new StringBuilder();
        sb.Append("[Desktop Entry]\n");
        sb.Append("Type=Application\n");
        sb.Append("Name=").Append("Todoing.ly").Append('\n');
        sb.Append("GenericName=Task Manager\n");
        sb.Append("Comment=Synced tasks, projects, and reminders across your devices.\n");
        sb.Append("Exec=").Append(quotedExec).Append(" %F\n");
        sb.Append("Icon=").Append("dev.bravely.privabex").Append('\n');
        sb.Append("Terminal=false\n");
        sb.Append("Categories=Utility;Office;ProjectManagement;\n");
        sb.Append("Keywords=tasks;todo;projects;reminders;productivity;\n");
        sb.Append("StartupNotify=true\n");
        sb.Append("StartupWMClass=Privabex\n");
        sb.Append(GeneratedMarker).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Wraps the path in double quotes and escapes " $ ` with one backslash. A literal backslash
    /// becomes four, because the desktop entry spec unescapes Exec values twice: once as a string
    /// value and once for quoting.
    /// </summary>
    internal static string QuoteExec(string path)
    {
        var sb = new StringBuilder("\"");
        foreach (var ch in path)
        {
            if (ch == '\\')
            {
                sb.Append("\\\\\\\\");
            }
            else
            {
                if (ch is '"' or '$' or '`')
                {
                    sb.Append('\\');
                }

                sb.Append(ch);
            }
        }

        // Doubling % keeps path characters from being read as field codes, so /opt/50%.AppImage
        // becomes "/opt/50%%.AppImage". The %F that Build appends afterwards stays a real field
        // code.
        return sb.Append('"').ToString().Replace("%", "%%", StringComparison.Ordinal);
    }

    static void WriteIcon(string dataHome)
    {
        var pngIcon = Path.Combine(dataHome, "icons", "hicolor", "256x256", "apps", "dev.bravely.privabex.png");

        // An icon that already exists is kept as is and never refreshed.
        if (File.Exists(pngIcon))
        {
            return;
        }

        using var source = typeof(AppImageDesktopEntry).Assembly.GetManifestResourceStream(IconResource);
        // Without the embedded resource the icon is skipped, and the entry is still written.
        if (source == null)
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(pngIcon)!);
        using var destination = File.Create(pngIcon);
        source.CopyTo(destination);
    }

    static string DataHome()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (!string.IsNullOrWhiteSpace(xdg))
        {
            return xdg;
        }

        // Falls back to ~/.local/share when XDG_DATA_HOME is unset or blank.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
    }

    static IEnumerable<string> SystemDataDirs()
    {
        var dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        var value = string.IsNullOrWhiteSpace(dirs) ? "/usr/local/share:/usr/share" : dirs;
        // RemoveEmptyEntries drops the empty segments of values such as "/a::/b" or a trailing
        // colon.
        foreach (var dir in value.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            yield return dir;
        }
    }
}
