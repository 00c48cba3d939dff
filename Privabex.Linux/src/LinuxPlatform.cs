using System.Diagnostics;
using BravelyAccount;
using Privabex.App.Utilities;

namespace Privabex.Linux;

/// <summary>
/// Linux app platform identity and service provider.
/// </summary>
/// <remarks>
/// <para><see cref="OpenUrl"/> prefers <c>xdg-open</c> so the link is opened in the user's default browser.</para>
/// <para><see cref="ConfigDir"/> resolves per the XDG spec.</para>
/// </remarks>
public sealed class LinuxPlatform : IPlatform
{
    public string PlatformName => "linux";
    public string DiagnosticsClientKind => "privabex-linux";
    public string ConfigDir
    {
        get
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // Per the XDG spec, an unset or blank XDG_CONFIG_HOME falls back to ~/.config.
            var baseDir = string.IsNullOrWhiteSpace(xdg)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : xdg;
            return Path.Combine(baseDir, "privabex");
        }
    }

    /// <summary>
    /// The slug names the directory below Bravely; changing it moves where existing secrets are
    /// looked up.
    /// </summary>
    public IBravelyStorage CreateSecretStorage() => new LinuxFileStorage("privabex");

    public string StableChannel => "linux";
    public string BetaChannel => "linux-beta";
    public string FeedBaseUrl => "https://updates.example/appcast/privabex-linux/";
    public AuthScheme PreferredAuthScheme { get; } = AuthScheme.BravelyHosted;
    public string FeedOverrideEnvVar => "PRIVABEX_UPDATE_FEED_URL";

    /// <summary>
    /// Opens <paramref name="url"/> in the user's default browser. Delegates to <c>xdg-open</c> (the standard
    /// freedesktop.org helper) and falls back to <see cref="Process.Start(ProcessStartInfo)"/> with
    /// <see cref="ProcessStartInfo.UseShellExecute"/> if that fails.
    /// </summary>
    public bool OpenUrl(string url)
    {
        // Blank input returns false before any process is started.
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Only open http/https links: xdg-open and a shell-executed start would otherwise accept
        // arbitrary schemes and local paths.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "xdg-open",
                UseShellExecute = false,
                // A list argument rather than interpolation: the URL stays one literal argument no matter
                // what characters it carries.
                ArgumentList = { url }
            });
            return true;
        }
        catch
        {
            try
            {
                // The fallback passes the parsed AbsoluteUri, which is already limited to http or
                // https by the check above.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
