using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Privabex.App.Logging;
using Privabex.App.Utilities;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Privabex.App.Services.Updates;

/// <summary>
/// Wraps one Velopack UpdateManager for a channel fixed at construction. Downloads are staged and
/// applied on exit or on an approved restart. A marker file links a staged version to the install
/// seen at the next launch.
/// </summary>
public sealed class VelopackUpdateProvider
{
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);

    private readonly IPlatform _platform;
    private readonly UpdateManager _updateManager;
    private readonly bool _beta;

    private System.Threading.Timer? _periodicTimer;
    private UpdateInfo? _lastStagedUpdate;

    /// <summary>
    /// The build an interactive check staged and offered, held apart from
    /// <see cref="_lastStagedUpdate"/>. Applying uses this when there is one (see
    /// <see cref="ApplyPendingUpdateAndRestart"/>) — it's the same build the user was offered.
    /// </summary>
    private VelopackAsset? _offeredTarget;

    private static string UpdateLogPath => Path.Combine(AppPaths.ConfigDir, "update.log");

    /// <summary>The marker recording the version an update was staged from and to.</summary>
    private static string UpdateMarkerPath => Path.Combine(AppPaths.ConfigDir, "pending-update.json");

    public VelopackUpdateProvider(IPlatform platform, bool beta)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        _beta = beta;

        // The channel is explicit, and downgrades are never allowed.
        var options = new UpdateOptions
        {
            ExplicitChannel = beta ? platform.BetaChannel : platform.StableChannel,
            AllowVersionDowngrade = UpdateChannelPolicy.AllowVersionDowngrade,
        };

        // The feed is chosen once here, so a later change to the override variable needs a new
        // provider.
        _updateManager = new UpdateManager(
            new SimpleWebSource(ResolveFeedUri()),
            options);

        // The "stable" label is only for this log line. The options above pass a null stable
        // channel through as it is.
        Log("Update channel = " + (beta ? platform.BetaChannel : (platform.StableChannel ?? "stable")));
    }

    /// <summary>
    /// Whether the installed build is itself a prerelease, read before any provider exists.
    /// A build that is not installed reports <c>null</c>.
    /// </summary>
    public static bool? InstalledIsPrerelease(IPlatform platform)
    {
        if (platform is null)
        {
            return null;
        }

        try
        {
            // A bare probe with no channel options. It only reads the local install state.
            var probe = new UpdateManager(new SimpleWebSource(new Uri(platform.FeedBaseUrl)));

            // A build that is not installed gives null without its version being read.
            return probe.IsInstalled ? probe.CurrentVersion?.IsPrerelease : null;
        }
        catch (Exception ex)
        {
            // Unreadable (no install, corrupt metadata, no permission) — falls to the default
            // rather than throwing.
            AppLog.Warn("Updates", "Could not read the installed version.", ex);

            return null;
        }
    }

    /// <summary>
    /// True when the running build was installed by Velopack. A portable/dev build can't
    /// self-update, so callers check this first.
    /// </summary>
    public bool IsInstalled => _updateManager.IsInstalled;

    /// <summary>Whether this instance is subscribed to the beta channel.</summary>
    public bool IsBeta => _beta;

    /// <summary>
    /// The version staged and waiting on restart, if any.
    /// </summary>
    public string? PendingRestartVersion => _updateManager.UpdatePendingRestart?.Version?.ToString();

    /// <summary>
    /// The running version as the update feed names it — Velopack's own version when it has
    /// one, else the build's version constant.
    /// </summary>
    public string InstalledVersionString() => _updateManager.CurrentVersion?.ToString() ?? Constants.Version;

    public void StartPeriodicChecks()
    {
        // Disposing first means calling this twice still leaves a single timer.
        _periodicTimer?.Dispose();
        // The first check fires one interval after start, not immediately. The task is discarded,
        // and CheckAndApplyAsync catches its own exceptions, so it never faults.
        _periodicTimer = new System.Threading.Timer(
            _ => _ = CheckAndApplyAsync(),
            state: null,
            dueTime: RecheckInterval,
            period: RecheckInterval);
    }

    public void StopPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    /// <summary>
    /// The staged build: the target of the most recent in-process stage, falling back to
    /// <c>UpdateManager.UpdatePendingRestart</c> (a prior session's download). <c>null</c> when
    /// there is nothing staged.
    /// </summary>
    private VelopackAsset? ResolveStagedTarget() =>
        _lastStagedUpdate?.TargetFullRelease ?? _updateManager.UpdatePendingRestart;

    /// <summary>
    /// False means the state could not be read. True with null means nothing is staged. Callers
    /// report these two cases differently.
    /// </summary>
    private bool TryGetStagedTarget(out VelopackAsset? pending)
    {
        try
        {
            pending = ResolveStagedTarget();

            return true;
        }
        catch (Exception ex)
        {
            Log("Could not read staged-update state.", ex);
            pending = null;

            return false;
        }
    }

    /// <summary>
    /// Apply a staged update on exit, without restarting — re-evaluating
    /// <see cref="ResolveStagedTarget"/> rather than trusting a value captured earlier.
    /// </summary>
    public void ApplyStagedUpdateOnExit()
    {
        try
        {
            // Read now rather than captured earlier, so a build staged later in the session is the
            // one applied.
            var target = ResolveStagedTarget();

            if (target is null)
            {
                return;
            }

            Log($"Applying staged update {target.Version} on exit (no restart).");
            _updateManager.WaitExitThenApplyUpdates(target, silent: true, restart: false);
        }
        catch (Exception ex)
        {
            Log("Apply-on-exit failed.", ex);
        }
    }

    public async System.Threading.Tasks.Task CheckAndApplyAsync()
    {
        try
        {
            await CheckAndStageAsync();
        }
        catch (Exception ex)
        {
            Log("Background update check failed.", ex);
        }
    }

    /// <summary>
    /// Check for, download, and stage an update; returns the new version string, or <c>null</c> when
    /// the app is already up to date — unless an update is already staged from a prior session,
    /// in which case it returns that staged version instead.
    /// </summary>
    public async System.Threading.Tasks.Task<string?> CheckAndStageAsync()
    {
        // A build that cannot self-update reports null, the same as being up to date.
        if (!_updateManager.IsInstalled)
        {
            Log("Not installed via the updater — skipping update check.");
            return null;
        }

        // Check and download failures propagate from here. The background path relies on
        // CheckAndApplyAsync to catch them.
        var updateInfo = await _updateManager.CheckForUpdatesAsync();

        if (updateInfo is null)
        {
            if (!TryGetStagedTarget(out var priorPending))
            {
                Log("Feed had nothing newer, but the staged-update state could not be read.");
                return null;
            }

            if (priorPending is not null)
            {
                Log($"Update {priorPending.Version} already downloaded, waiting for restart apply.");
                // Reports the prior session's build as the result even though nothing new was
                // downloaded.
                return priorPending.Version.ToString();
            }

            Log("No update available.");
            return null;
        }

        // Read before staging: the marker records the version the user is leaving.
        var currentVersion = CurrentVersionString();
        var nextVersion = updateInfo.TargetFullRelease.Version.ToString();

        Log("Update found - " + nextVersion);

        // The staged fields and the marker are set only after the download completes, so a failed
        // download leaves no marker pointing at it.
        await _updateManager.DownloadUpdatesAsync(updateInfo);

        _lastStagedUpdate = updateInfo;
        writePendingUpdateMarker(currentVersion, nextVersion);
        Log("Update staged, waiting for restart apply.");
        return nextVersion;
    }

    /// <summary>
    /// Probe for an update for the Settings window's "Check for updates" button. This asks
    /// <c>UpdateManager.CheckForUpdatesAsync()</c> afresh, and a build that is not installed is
    /// reported up front as UpdateCheckStatus.NotInstalled rather than by throwing.
    /// </summary>
    public async System.Threading.Tasks.Task<UpdateCheckResult> CheckInteractiveAsync()
    {
        if (!_updateManager.IsInstalled)
        {
            return new UpdateCheckResult(
                UpdateCheckStatus.NotInstalled,
                "Automatic updates are available when Todoing.ly is installed from the official build. Grab the latest build to enable in-app updates.");
        }

        Velopack.UpdateInfo? updateInfo;

        try
        {
            // Unlike the background path, a failure here becomes a result the settings UI can
            // show.
            updateInfo = await _updateManager.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            Log("Interactive update check failed.", ex);
            return new UpdateCheckResult(
                UpdateCheckStatus.Failed,
                "Couldn't check for updates right now. Please try again later.");
        }

        if (updateInfo is null)
        {
            if (!TryGetStagedTarget(out var pending))
            {
                return new UpdateCheckResult(
                    UpdateCheckStatus.PendingUnknown,
                    "Couldn't confirm whether an update is waiting to install. Please try again later.");
            }

            if (pending is not null)
            {
                // Remembered so an approved apply installs exactly the build this message names.
                _offeredTarget = pending;
                var staged = pending.Version?.ToString() ?? "the downloaded build";

                return new UpdateCheckResult(
                    UpdateCheckStatus.AlreadyPending,
                    $"Update {staged} is ready — restart Todoing.ly to finish installing it.",
                    pending.Version?.ToString());
            }

            // Nothing is offered, so a later apply falls back to whatever is staged.
            _offeredTarget = null;

            return new UpdateCheckResult(
                UpdateCheckStatus.UpToDate,
                $"You're on the latest version ({CurrentVersionString()}).");
        }

        // Read before staging, as in CheckAndStageAsync, so the marker records the version being
        // left.
        var currentVersion = CurrentVersionString();
        var newVersion = updateInfo.TargetFullRelease.Version.ToString();

        try
        {
            await _updateManager.DownloadUpdatesAsync(updateInfo);
        }
        catch (Exception ex)
        {
            Log("Interactive update download failed.", ex);

            return new UpdateCheckResult(
                UpdateCheckStatus.InstallFailed,
                $"Todoing.ly {newVersion} was found but couldn't be downloaded. Please try again later.",
                newVersion);
        }

        _lastStagedUpdate = updateInfo;
        // The offered build is pinned here, and ApplyPendingUpdateAndRestart prefers it over the
        // staged fallback.
        _offeredTarget = updateInfo.TargetFullRelease;
        writePendingUpdateMarker(currentVersion, newVersion);
        Log($"Interactive update staged - {currentVersion} -> {newVersion}");

        return new UpdateCheckResult(
            UpdateCheckStatus.UpdateStaged,
            $"Update {newVersion} downloaded — it'll finish installing next time you open Todoing.ly.",
            newVersion);
    }

    /// <summary>
    /// Apply the staged update and restart — the user explicitly approved this.
    ///
    /// <p>When the caller passes the version that was offered (<paramref name="approvedVersion"/>),
    /// a staged build with a different version is refused rather than applied.</p>
    /// </summary>
    public bool ApplyPendingUpdateAndRestart(string? approvedVersion = null)
    {
        try
        {
            // The offered build when there is one, else whatever is staged.
            var target = _offeredTarget ?? ResolveStagedTarget();

            if (target is null)
            {
                Log("Apply requested but no update is staged.");
                return false;
            }

            var versionAtApply = target.Version?.ToString();

            // The check is skipped when no version is passed. The compare is ordinal, so an
            // approved 1.4.0 never matches a staged 1.4.0-beta.1.
            if (approvedVersion is not null && !string.Equals(versionAtApply, approvedVersion, StringComparison.Ordinal))
            {
                Log($"Apply refused: staged build {versionAtApply ?? "(unknown)"} is not the {approvedVersion} the user approved.");
                return false;
            }

            Log($"Applying staged update {target.Version} and restarting (user accepted).");
            _updateManager.ApplyUpdatesAndRestart(target);

            return true;
        }
        catch (Exception ex)
        {
            Log("Apply-and-restart failed.", ex);
            return false;
        }
    }

    public static void HandleStartup(string[] args)
    {
    }

    /// <summary>
    /// When the marker written at staging names the version now installed, tracks the update
    /// as installed and deletes the marker. A marker for another version is left in place.
    /// </summary>
    public void TrackInstalledUpdateIfNeeded(AnalyticsService analytics)
    {
        try
        {
            if (!File.Exists(UpdateMarkerPath))
            {
                return;
            }

            // A malformed marker throws into the catch below and stays on disk.
            var marker = JsonSerializer.Deserialize<PendingUpdateMarker>(File.ReadAllText(UpdateMarkerPath));
            var current = InstalledVersionString();

            // A marker for a version not yet running is kept. For example, staged 1.4.0 while
            // 1.3.0 still runs waits for a later launch.
            if (marker?.ToVersion != current)
            {
                return;
            }

            // Two events carry the same from and to values under different key names. An absent
            // from version is sent as an empty string.
            analytics.Track("update_installed", new Dictionary<string, object?>
            {
                ["from_version"] = marker.FromVersion ?? "",
                ["to_version"] = marker.ToVersion ?? current,
                ["install_channel"] = "velopack",
            });

            analytics.Track("app_updated", new Dictionary<string, object?>
            {
                ["prior_version"] = marker.FromVersion ?? "",
                ["new_version"] = marker.ToVersion ?? current,
                ["install_channel"] = "velopack",
            });

            // Deleted only after both events are tracked. If tracking throws, the marker stays and
            // the check runs again at the next launch.
            File.Delete(UpdateMarkerPath);

            Log("Tracked installed update " + marker.FromVersion + " -> " + marker.ToVersion);
        }
        catch (Exception ex)
        {
            Log("Update marker read failed.", ex);
        }
    }

    public static string CurrentVersionString() => Constants.Version;

    private Uri ResolveFeedUri()
    {
        var raw = Environment.GetEnvironmentVariable(_platform.FeedOverrideEnvVar);

        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Trim before parsing: a pad typed after the URL is a typo, not a feed.
            raw = raw.Trim();

            // Only an absolute http or https URI is accepted. A file URI or a relative path falls
            // back to the default feed.
            if (Uri.TryCreate(raw, UriKind.Absolute, out var overrideUri)
                && (overrideUri.Scheme == Uri.UriSchemeHttp || overrideUri.Scheme == Uri.UriSchemeHttps))
            {
                Log($"Using feed override from {_platform.FeedOverrideEnvVar}: {overrideUri}");
                return overrideUri;
            }

            Log($"Invalid {_platform.FeedOverrideEnvVar} value '{raw}', using default feed.");
        }

        return new Uri(_platform.FeedBaseUrl);
    }

    private static void writePendingUpdateMarker(string fromVersion, string toVersion)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.ConfigDir);

            // Overwrites any earlier marker, so only the latest staging is tracked at the next
            // launch.
            File.WriteAllText(UpdateMarkerPath, JsonSerializer.Serialize(new PendingUpdateMarker
            {
                FromVersion = fromVersion,
                ToVersion = toVersion,
            }));

            Log("Wrote pending update marker " + fromVersion + " -> " + toVersion);
        }
        catch (Exception ex)
        {
            // Logged only. Staging still reports success without a marker, and that update is then
            // not tracked as installed.
            Log("Update marker write failed.", ex);
        }
    }

    private sealed class PendingUpdateMarker
    {
        public string? FromVersion { get; set; }
        public string? ToVersion { get; set; }
    }

    private static void Log(string message, Exception? ex = null)
    {
        // A UTC round-trip timestamp for update.log only. AppLog receives the bare message.
        var line = $"{DateTime.UtcNow:O} {message}";

        if (ex is null)
        {
            AppLog.Info("Updates", message);
        }
        else
        {
            AppLog.Warn("Updates", message, ex);
        }

        try
        {
            Directory.CreateDirectory(AppPaths.ConfigDir);
            File.AppendAllText(UpdateLogPath, line + Environment.NewLine);

            if (ex is not null)
            {
                // The exception's full text goes on the lines after its message.
                File.AppendAllText(UpdateLogPath, ex + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never become a recurring exception source of its own.
        }
    }
}
