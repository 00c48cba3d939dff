using System.Text.Json.Nodes;

namespace Privabex.App.Services.Updates;

/// <summary>
/// Pure policy behind the beta-updates preference, split out so it is testable without an
/// installed build.
/// </summary>
public static class UpdateChannelPolicy
{
    /// <summary>
    /// Version downgrades are never allowed when updating.
    /// </summary>
    public const bool AllowVersionDowngrade = false;

    /// <summary>
    /// The channel to install for, given the user's recorded choice: an explicit choice wins,
    /// and with none recorded the running build's own channel decides (a build that reports as
    /// prerelease gets the beta channel).
    /// </summary>
    public static bool? Resolve(bool? recordedChoice, bool? installedIsPrerelease) => recordedChoice ?? installedIsPrerelease;

    /// <summary>
    /// Settles the beta choice once the installed build is known. Returns the effective value,
    /// the enabled and decided flags to keep, and whether those flags changed. A decided choice
    /// is kept as it is; an undecided one adopts the effective value and becomes decided. When
    /// nothing is recorded and the build is unknown, beta is off and nothing changes.
    /// </summary>
    public static (bool Effective, bool Enabled, bool Decided, bool Changed) Settle(
        bool enabled, bool decided, bool? installedIsPrerelease)
    {
        // Only a decided flag or an enabled value counts as a recorded choice.
        var recorded = decided || enabled ? enabled : (bool?)null;

        // Example: with nothing recorded on a prerelease build this gives (true, true, true,
        // true). A decided false on the same build gives (false, false, true, false).
        var effective = Resolve(recorded, installedIsPrerelease);

        if (effective is not { } on)
        {
            // The choice is left undecided, so a later start that can read the build still settles
            // it.
            return (false, enabled, decided, false);
        }

        return decided
            ? (on, enabled, decided, false)
            : (on, on, true, true);
    }

    /// <summary>
    /// The settings file with a fresh install's update-channel state removed, or <c>null</c>
    /// when there is nothing to change. The decided flag is dropped and an enabled beta choice
    /// is switched off.
    /// </summary>
    public static string ForgetChannelOnFreshInstall(string settingsJson)
    {
        JsonNode? root;

        try
        {
            root = JsonNode.Parse(settingsJson);
        }
        catch (System.Text.Json.JsonException)
        {
            // Not ours to reshape — the next read of this file falls back to defaults anyway.
            return null;
        }

        if (root is not JsonObject settings)
        {
            return null;
        }

        // Remove reports true only when the key was present.
        var changed = settings.Remove("BetaUpdatesDecided");

        // Only a JSON true is switched off. A string or a false stays as it is.
        if (settings["BetaUpdatesEnabled"] is JsonValue choice && choice.TryGetValue<bool>(out var enabled) && enabled)
        {
            settings["BetaUpdatesEnabled"] = false;
            changed = true;
        }

        // Nothing is written back when the file is unchanged. A changed file is re-serialized
        // indented.
        return !changed ? null : settings.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Whether a build reports as a prerelease, or <c>null</c> when no version is given.
    ///
    /// Build metadata after a <c>+</c> is ignored; the version is a prerelease when a <c>-</c>
    /// follows at least one character and is followed by at least one more.
    /// </summary>
    public static bool? IsPrerelease(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var core = version.Trim();

        // Examples: 1.2.0-beta.1+abc is a prerelease. 1.2.0+build-7 is not, because its dash is in
        // the metadata.
        if (core.IndexOf('+') is var build and >= 0)
        {
            core = core[..build];
        }

        var dash = core.IndexOf('-');

        // A leading or trailing dash does not count, so -beta and 1.2.0- both give false.
        return dash > 0 && dash < core.Length - 1;
    }
}
