namespace BravelyAccount;

/// <summary>
/// The sign-in transport. BravelyHosted is the hosted sign-in page opened in the system browser,
/// which is the loopback flow.
/// </summary>
public enum AuthScheme
{
    MsalNoBroker,
    Loopback,
    WebView2,
    BravelyHosted = Loopback,
}

/// <summary>
/// Frozen consumer configuration. IdentityUrl is the API base every AuthClient call is resolved
/// against; AuthorityUrl is the base of /oauth/authorize; only the port of RedirectUri is used
/// (0 or 80 picks an ephemeral one).
/// </summary>
public sealed record BravelyConfig
{
    /// <summary>
    /// Points the identity, authority and accounts hosts at another base (for example a local
    /// stand-in). Unset, blank or not an absolute http(s) URI, the built-in hosts stand.
    /// </summary>
    public const string IdentityUrlOverrideEnvVar = "PRIVABEX_IDENTITY_URL";

    private const string ProductionIdentityHost = "https://identity.vendor.example/";

    public required string AppSlug { get; init; }
    public required string Platform { get; init; }
    public required string ClientVersion { get; init; }
    public required string LibVersion { get; init; }
    public required string ClientId { get; init; }
    public required Uri IdentityUrl { get; init; }
    public required Uri AuthorityUrl { get; init; }
    public Uri RedirectUri { get; init; } = new("http://127.0.0.1/");
    public AuthScheme PreferredScheme { get; init; } = AuthScheme.Loopback;

    public static BravelyConfig Production(string appSlug, string appVersion, string libVersion)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);
        var identity = IdentityUrlOverride() ?? new Uri(ProductionIdentityHost);
        return new BravelyConfig
        {
            AppSlug = appSlug,
            Platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
            ClientVersion = appVersion,
            LibVersion = libVersion,
            ClientId = appSlug,
            IdentityUrl = identity,
            AuthorityUrl = identity,
        };
    }

    /// <summary>
    /// The override from <see cref="IdentityUrlOverrideEnvVar"/>, trimmed; null when unset or
    /// not an absolute http or https URI.
    /// </summary>
    public static Uri? IdentityUrlOverride()
    {
        var raw = Environment.GetEnvironmentVariable(IdentityUrlOverrideEnvVar);
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        return Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;
    }
}
