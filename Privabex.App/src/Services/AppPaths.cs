using System;
using System.IO;
using Privabex.App.Utilities;

namespace Privabex.App.Services;

/// <summary>
/// The location of privabex's data and configuration directory: a folder under
/// <see cref="Environment.SpecialFolder.ApplicationData"/> unless a platform supplies its own
/// through <see cref="Configure"/>.
/// </summary>
public static class AppPaths
{
    private static string? _configDir;

    /// <summary>Called once, at startup, by the host that owns the platform abstraction.</summary>
    public static void Configure(IPlatform platform)
    {
        ArgumentNullException.ThrowIfNull(platform);
        // Once set, the platform's directory replaces the default for every later read of
        // ConfigDir.
        _configDir = platform.ConfigDir;
    }

    /// <summary>
    /// Read on each access, so calls made before Configure get the ApplicationData default.
    /// </summary>
    public static string ConfigDir => _configDir
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "privabex");
}
