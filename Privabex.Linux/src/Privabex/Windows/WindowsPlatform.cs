using System.Diagnostics;
using BravelyAccount;
using Privabex.App.Utilities;

namespace Privabex.Windows;

/// <summary>
/// Windows app platform identity and service provider for the Avalonia start.
/// </summary>
/// <remarks>
/// <para><see cref="ConfigDir"/> is the per-user application data folder.</para>
/// <para>Secrets go through the account library's default storage (DPAPI on Windows).</para>
/// </remarks>
public sealed class WindowsPlatform : IPlatform
{
    public string PlatformName => "windows";
    public string DiagnosticsClientKind => "privabex-windows";
    /// <summary>
    /// Create: without it a missing application data folder reads as "", which would put the
    /// config in the working directory.
    /// </summary>
    public string ConfigDir => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "privabex");

    public IBravelyStorage CreateSecretStorage() => BravelyStorageFactory.CreateDefault("privabex");

    public string StableChannel => "win";
    public string BetaChannel => "win-beta";
    public string FeedBaseUrl => "https://updates.example/appcast/privabex-windows/";
    public AuthScheme PreferredAuthScheme { get; } = AuthScheme.BravelyHosted;
    public string FeedOverrideEnvVar => "PRIVABEX_UPDATE_FEED_URL";

    /// <summary>
    /// Opens an http or https <paramref name="url"/> in the user's default browser through the
    /// shell; anything else, or a failed start, returns false.
    /// </summary>
    public bool OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
