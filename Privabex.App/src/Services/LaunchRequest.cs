namespace Privabex.App.Services;

/// <summary>
/// What a launch of the app asks for, parsed from the command line by <see cref="LaunchRequests"/>.
/// </summary>
public sealed record LaunchRequest(LaunchAction Action, bool Background, string? Shortcut, string? Surface)
{
    /// <summary>The shape of every ordinary launch: nothing asked for.</summary>
    public static readonly LaunchRequest Plain = new(LaunchAction.None, false, null, null);

    /// <summary>
    /// Whether the launch wants anything at all — with false, the default applies.
    /// </summary>
    public bool HasWork => Action != LaunchAction.None || Background;
}
