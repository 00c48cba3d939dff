using Privabex.App.Utilities;

namespace Privabex.App.Services.Updates;

/// <summary>
/// The single place that picks the update provider, so the platform and process entry points
/// stay channel-agnostic.
/// </summary>
public static class UpdateProviderRegistry
{
    /// <summary>
    /// Builds the provider for a fixed channel. The channel is a parameter rather than read
    /// from disk so the suite can aim a provider at a local feed.
    /// </summary>
    public static VelopackUpdateProvider Create(IPlatform platform, bool beta) => new(platform, beta);

    /// <summary>
    /// Builds the provider for the user's recorded choice resolved against the installed
    /// build's channel (<see cref="Models.AppSettings.ResolveBetaUpdates"/>).
    /// </summary>
    public static VelopackUpdateProvider Create(IPlatform platform, Privabex.App.Models.AppSettings settings)
        => new(platform, settings.ResolveBetaUpdates(VelopackUpdateProvider.InstalledIsPrerelease(platform)));

    public static void HandleStartup(string[] args) => VelopackUpdateProvider.HandleStartup(args);

    /// <summary>
    /// This is the build's version constant, not the version Velopack reports.
    /// InstalledVersionString reads that one.
    /// </summary>
    public static string CurrentVersionString() => VelopackUpdateProvider.CurrentVersionString();
}
