using System;
using System.IO;
using BravelyAccount;

namespace Privabex.App.Utilities;

/// <summary>
/// Platform implementation wired into the AXAML Designer preview.
/// Returns fixed values and treats URL opening as inert.
/// </summary>
public sealed class DesignPlatform : IPlatform
{
    public static readonly DesignPlatform Instance = new();

    public string PlatformName => "design";
    public string DiagnosticsClientKind => "privabex-design";
    /// <summary>
    /// Points at the real per-user application data folder, so previewing reads the same settings
    /// location as the installed app.
    /// </summary>
    public string ConfigDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "privabex");
    public IBravelyStorage CreateSecretStorage() => BravelyStorageFactory.CreateDefault("privabex");

    /// <summary>
    /// Null, unlike the beta channel name, so the stable channel has no named channel here.
    /// </summary>
    public string? StableChannel => null;
    public string BetaChannel => "beta";
    public string FeedBaseUrl => "https://appcast.example/appcast/privabex-design/";
    public string? FeedOverrideEnvVar => "PRIVABEX_UPDATE_FEED_URL";
    public AuthScheme PreferredAuthScheme => AuthScheme.BravelyHosted;
    /// <summary>
    /// Always reports failure and launches nothing, so previewing a control that opens links cannot
    /// start a browser from the designer.
    /// </summary>
    public bool OpenUrl(string url) => false;
}
