using System.Text;

namespace Privabex.App.Services;

/// <summary>
/// Pure rules behind the open-at-login platform registration; the actual registry/file writes
/// stay in the per-platform providers. Keeping the rules here keeps them unit-testable without a
/// window or platform service.
/// </summary>
public static class OpenAtLoginDefault
{
    public readonly record struct State(bool PendingDefault, bool DefaultApplied);

    /// <summary>The .deb launcher written at image-build time — the canonical Linux entry point.</summary>
    public const string DebLauncherPath = "/opt/privabex/privabex-launcher";

    public const string LinuxAutostartFileName = "dev.bravely.privabex.desktop";

    /// <summary>The fresh-install prefs file already exists before EULA creates it → existing install.</summary>
    public static State AtFirstRead(bool prefsFileExisted, bool? storedPending, bool? storedApplied)
    {
        // A stored applied flag wins; a missing pending flag beside it reads as false.
        if (storedApplied is bool applied)
            return new State(storedPending ?? false, applied);
        if (storedPending is bool pending)
            return new State(pending, false);
        // With nothing stored, a missing prefs file means a fresh install that should get the
        // default; an existing file means an existing install, treated as already applied so it is
        // never enabled.
        return !prefsFileExisted ? new State(true, false) : new State(false, true);
    }

    /// <summary>
    /// Enables at most once: after the default is applied, later calls return false even if pending
    /// stays true.
    /// </summary>
    public static bool ShouldEnableNow(State state) => state.PendingDefault && !state.DefaultApplied;

    public static string WindowsRunCommand(string exePath) => $"\"{exePath}\" --background";

    /// <summary>
    /// The .deb launcher takes precedence; a blank or whitespace AppImage path gives null, meaning
    /// no autostart entry can be written.
    /// </summary>
    public static string? LinuxLauncher(bool debLauncherExists, string? appImagePath) =>
        debLauncherExists ? DebLauncherPath :
        !string.IsNullOrWhiteSpace(appImagePath) ? appImagePath : null;

    public static string LinuxAutostartEntry(string launcher)
    {
        var builder = new StringBuilder();
        builder.Append("[Desktop Entry]\n");
        builder.Append("Type=Application\n");
        builder.Append("Name=Todoing.ly\n");
        builder.Append("Exec=").Append(QuoteExec(launcher)).Append(' ').Append("--background").Append('\n');
        builder.Append("X-GNOME-Autostart-enabled=true\n");
        return builder.ToString();
    }

    internal static string QuoteExec(string path)
    {
        const string SafeExtra = "_-.:+/@,";
        var safe = true;
        foreach (var ch in path)
        {
            // Any character outside letters, digits and this set, such as a space, forces the
            // quoted form.
            if (!(char.IsLetterOrDigit(ch) || SafeExtra.IndexOf(ch) >= 0)) { safe = false; break; }
        }
        if (safe)
            return path;

        var sb = new StringBuilder("\"");
        foreach (var ch in path)
        {
            // These four characters are backslash-escaped inside the quotes, so a"b becomes
            // "a\"b".
            if (ch is '"' or '\\' or '$' or '`')
                sb.Append('\\');
            sb.Append(ch);
        }
        return sb.Append('"').ToString();
    }
}
