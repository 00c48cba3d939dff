namespace Privabex.App.Services;

/// <summary>
/// Reads the command line that opens the app for what the user asked to do: the
/// <c>--new-task</c> and <c>--background</c> switches, and privabex: links
/// (privabex:/speak and privabex:/add).
/// </summary>
public static class LaunchRequests
{
    /// <summary>Opens the new-task panel directly.</summary>
    public const string NewTaskSwitch = "--new-task";

    /// <summary>
    /// Asks for a launch in the background.
    /// </summary>
    public const string BackgroundSwitch = "--background";

    /// <summary>The URL scheme of the app's links.</summary>
    public const string Scheme = "privabex";

    /// <summary>
    /// The launch described by the process's command-line arguments. Total — anything absent or
    /// unrecognized yields <see cref="LaunchRequest.Plain"/>. Any requested action overrides
    /// --background.
    /// </summary>
    /// <param name="newTaskSurface">
    /// The surface the new-task panel opens in when --new-task is given.
    /// </param>
    public static LaunchRequest Parse(IEnumerable<string>? args, string? newTaskSurface)
    {
        // A null argument list is an ordinary launch.
        if (args is null)
        {
            return LaunchRequest.Plain;
        }

        var action = LaunchAction.None;
        string? shortcut = null;
        string? surface = null;
        var background = false;
        foreach (var raw in args)
        {
            // Arguments are trimmed before matching, and null or blank ones are skipped.
            var arg = raw?.Trim();
            if (string.IsNullOrEmpty(arg))
            {
                continue;
            }
            // Both switches match case-insensitively.
            if (string.Equals(arg, BackgroundSwitch, StringComparison.OrdinalIgnoreCase))
            {
                background = true;
                continue;
            }
            if (string.Equals(arg, NewTaskSwitch, StringComparison.OrdinalIgnoreCase))
            {
                // Later arguments overwrite earlier ones, so the last --new-task or link sets the
                // action, shortcut and surface.
                action = LaunchAction.NewTask;
                shortcut = "new_task";
                surface = newTaskSurface;
                continue;
            }

            // A privabex: link asking for speak or add.
            var link = LinkTarget(arg);
            if (link is not null)
            {
                action = LaunchAction.AddTask;
                // Both link targets become AddTask. Only the shortcut tells speak from add.
                shortcut = link == "speak" ? "speak" : "add_task";
                surface = "url";
            }
        }
        // Any action clears background, whatever order the arguments came in.
        if (action != LaunchAction.None)
        {
            background = false;
        }
        return new LaunchRequest(action, background, shortcut, surface);
    }

    /// <summary>
    /// The add-flow target a privabex: link asks for — "speak" or "add" — null for any other
    /// argument. Slashes after the colon are skipped, and the target ends at the next '/', '?' or '#',
    /// so privabex:/add and privabex://add both yield "add".
    /// </summary>
    internal static string? LinkTarget(string arg)
    {
        if (!arg.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var decided = arg[(Scheme.Length + 1)..].TrimStart('/');
        var cut = decided.IndexOfAny(new[] { '/', '?', '#' });
        // The target is lowercased, so "ADD" matches. Any target other than add or speak returns
        // null.
        var target = (cut < 0 ? decided : decided[..cut]).ToLowerInvariant();
        return target is "add" or "speak" ? target : null;
    }
}
