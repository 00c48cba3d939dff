/*
 * Persists the main window's size and maximized flag as JSON under XDG_CONFIG_HOME, or under
 * .config in the user's home when that variable is unset or blank. Load and LoadMaximized each
 * read the file on their own and fall back to (0, 0) and false when the file is missing or
 * unreadable or any exception occurs. Save writes all three fields together and skips sizes of 320
 * or less.
 */
using System.Text.Json;

namespace Privabex.Linux;

/// <summary>Remembers the window size between runs (XDG config dir).</summary>
internal static class WindowStateStore
{
    /// <summary>
    /// The path is recomputed on every access, so a changed XDG_CONFIG_HOME takes effect on the
    /// next call.
    /// </summary>
    private static string Path
    {
        get
        {
            var cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var dir = string.IsNullOrWhiteSpace(cfg)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : cfg!;
            return System.IO.Path.Combine(dir, "privabex", "window-state.json");
        }
    }

    public static (int width, int height) Load()
    {
        try
        {
            if (File.Exists(Path))
            {
                var state = JsonSerializer.Deserialize<State>(File.ReadAllText(Path));
                // Both sides must exceed 320; for example, a stored 800 by 300 returns (0, 0),
                // leaving the caller to pick its default size.
                if (state is not null && state.Width > 320 && state.Height > 320)
                    return (state.Width, state.Height);
            }
        }
        catch { }
        return (0, 0);
    }

    public static bool LoadMaximized()
    {
        try
        {
            if (File.Exists(Path))
                return JsonSerializer.Deserialize<State>(File.ReadAllText(Path))?.Maximized ?? false;
        }
        catch { }
        return false;
    }

    public static void Save(int width, int height, bool maximized = false)
    {
        try
        {
            // This is the same threshold Load applies, so a size it would reject is never written;
            // a tiny window leaves the previous file, including its Maximized flag, untouched.
            if (width <= 320 || height <= 320) return;
            var dir = System.IO.Path.GetDirectoryName(Path)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(
                Path,
                JsonSerializer.Serialize(new State
                {
                    Width = width,
                    Height = height,
                    Maximized = maximized
                }));
        }
        catch { }
    }

    /// <summary>
    /// The property names become the JSON keys, so renaming one makes Load and LoadMaximized ignore
    /// values already saved under the old name.
    /// </summary>
    private sealed class State
    {
        public int Width   { get; set; }
        public int Height  { get; set; }
        public bool Maximized { get; set; }
    }
}
