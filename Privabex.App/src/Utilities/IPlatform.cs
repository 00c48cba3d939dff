using BravelyAccount;

namespace Privabex.App.Utilities;

/// <summary>
/// What the shared app needs from the operating system it runs on: its names, where its
/// files live, its secret storage, its update feed, its sign-in scheme and a browser.
/// </summary>
public interface IPlatform
{
    string PlatformName { get; }
    string DiagnosticsClientKind { get; }
    string ConfigDir { get; }
    IBravelyStorage CreateSecretStorage();

    /// <summary>The update channel of stable builds; null when it has no named channel.</summary>
    string? StableChannel { get; }
    string BetaChannel { get; }
    string FeedBaseUrl { get; }
    /// <summary>The environment variable that may point the update feed elsewhere.</summary>
    string? FeedOverrideEnvVar { get; }
    AuthScheme PreferredAuthScheme { get; }

    /// <summary>Opens the address in the user's browser; false when nothing could be started.</summary>
    bool OpenUrl(string url);
}
