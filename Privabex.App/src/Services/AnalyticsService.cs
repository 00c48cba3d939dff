/*
 * Sends telemetry events as JSON posts to a capture endpoint and mirrors a fixed set of lifecycle
 * and purchase events to a separate ledger endpoint. Track prefixes the event name with
 * "privabex_" and picks the account id, or else the per-install device id, as the distinct id. It
 * then hands the event to Capture and MirrorToWarehouse. Identify links the account to the device
 * id. Both senders run fire-and-forget on the thread pool through one static HttpClient and drop
 * any exception. Opt-out is stored through SettingsStore, and a blank or template-looking API key
 * disables capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Privabex.App.Utilities;

namespace Privabex.App.Services;

public sealed class AnalyticsService
{
    /// <summary>
    /// A single static client is shared by every instance and request instead of one per call.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Matched against the bare event name, without the "privabex_" prefix, using ordinal
    /// case-sensitive comparison.
    /// </summary>
    private static readonly HashSet<string> MirroredEvents = new(StringComparer.Ordinal)
    {
        "app_first_opened", "app_updated", "app_relaunched",
        "login_screen_shown", "sign_in_completed", "account_linked", "account_merged",
        "paywall_shown", "slot_viewed", "slot_selected", "checkout_completed", "subscription_activated", "subscription_restored",
        "update_installed",
    };

    private readonly string apiKey;
    private readonly string host;
    private readonly string platform;
    private readonly string deviceId;

    /// <summary>
    /// Mutable state: Capture reads these fields when its background task runs, while
    /// MirrorToWarehouse copies them before starting.
    /// </summary>
    private string? bravelyAccountId;
    private string? appSessionToken;
    private bool optedOut;

    public AnalyticsService(string apiKey, string host, string platform)
    {
        this.apiKey = apiKey ?? string.Empty;
        // Trailing slashes are trimmed so the "{host}/capture/" URL never gets a doubled slash.
        this.host = string.IsNullOrWhiteSpace(host) ? "https://us.i.posthog.com" : host.TrimEnd('/');
        this.platform = string.IsNullOrWhiteSpace(platform) ? "desktop" : platform;
        deviceId = ResolveDeviceId();
        // Opt-out is read only once here; later changes go through TelemetryEnabled, which also
        // persists them.
        optedOut = SettingsStore.GetBool("telemetryOptOut", false);
    }

    /// <summary>
    /// Gates Capture only; mirroring checks neither this nor the key, and depends only on Track's
    /// opt-out check.
    /// </summary>
    public bool IsEnabled => !IsPlaceholder(apiKey) && !optedOut;
    public bool IsKeyConfigured => !IsPlaceholder(apiKey);

    public bool TelemetryEnabled
    {
        get => !optedOut;
        set { optedOut = !value; SettingsStore.SetBool("telemetryOptOut", optedOut); }
    }

    public string DeviceId => deviceId;
    public string? InstallId { get; set; }

    public void Identify(string bravelyAccountId)
    {
        // A blank id is ignored, and any previously identified account stays in place.
        if (string.IsNullOrWhiteSpace(bravelyAccountId))
            return;

        this.bravelyAccountId = bravelyAccountId;
        // The "$identify" event ties the account id to the anonymous device id; Capture still
        // drops it when disabled.
        Capture(
            eventName: "$identify",
            distinctId: bravelyAccountId,
            properties: new Dictionary<string, object?> { ["$anon_distinct_id"] = deviceId });
    }

    public void SetAppSessionToken(string? bas)
    {
        // Only tokens starting with "bas_" are kept; anything else clears the token, so later
        // mirrors send no session headers.
        appSessionToken = string.IsNullOrWhiteSpace(bas) || !bas.StartsWith("bas_", StringComparison.Ordinal)
            ? null
            : bas;
    }

    public void Track(string eventName, IDictionary<string, object?>? properties = null)
    {
        if (optedOut)
            return;

        // "paywall_shown" becomes "privabex_paywall_shown", while "privabex_x" and "$identify"
        // pass through unchanged.
        var fullEvent = eventName.StartsWith("privabex_", StringComparison.Ordinal) ||
                        eventName.StartsWith("$", StringComparison.Ordinal)
            ? eventName
            : $"privabex_{eventName}";

        var distinctId = bravelyAccountId ?? deviceId;
        Capture(fullEvent, distinctId, properties);

        // "$" events are never mirrored; "privabex_paywall_shown" is cut back to "paywall_shown"
        // before the set lookup.
        if (!eventName.StartsWith("$", StringComparison.Ordinal))
        {
            var bareName = eventName.StartsWith("privabex_", StringComparison.Ordinal)
                ? eventName["privabex_".Length..]
                : eventName;
            MirrorToWarehouse(bareName, distinctId, properties);
        }
    }

    private void Capture(string eventName, string distinctId, IDictionary<string, object?>? properties)
    {
        // Checked on the calling thread, before any background work is queued.
        if (!IsEnabled)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                // Base properties go in first, so a caller property with the same key, such as
                // "platform", overwrites them.
                var mergedProperties = new Dictionary<string, object?>
                {
                    ["$lib"] = $"privabex-{platform}",
                    ["app"] = "privabex",
                    ["platform"] = platform,
                    ["version"] = Constants.Version,
                };

                // Read when the task runs rather than when Capture was called, so an Identify in
                // between changes the payload.
                if (bravelyAccountId is not null)
                    mergedProperties["bravely_account_id"] = bravelyAccountId;

                if (!string.IsNullOrWhiteSpace(InstallId))
                    mergedProperties["install_id"] = InstallId;

                if (properties is not null)
                {
                    foreach (var pair in properties)
                        mergedProperties[pair.Key] = pair.Value;
                }

                // Serialized from an anonymous object, so the JSON keys are the member names;
                // @event becomes "event".
                var payload = JsonSerializer.Serialize(new
                {
                    api_key = apiKey,
                    @event = eventName,
                    distinct_id = distinctId,
                    properties = mergedProperties,
                });

                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync($"{host}/capture/", content).ConfigureAwait(false);
                _ = response.IsSuccessStatusCode;
            }
            catch
            {
            }
        });
    }

    private void MirrorToWarehouse(string logicalEvent, string distinctId, IDictionary<string, object?>? properties)
    {
        if (!MirroredEvents.Contains(logicalEvent))
            return;

        // An empty or whitespace ledger address disables mirroring entirely.
        var ledger = Constants.Identity.At("https://identity.example/api/app-events");
        if (string.IsNullOrWhiteSpace(ledger))
            return;

        // Captured now: the mirror lands later and off-thread, and must not attribute an event
        // recorded as the user left to whatever the session has become by then.
        var bas = appSessionToken;
        var baId = bravelyAccountId;
        var installId = InstallId;

        _ = Task.Run(async () =>
        {
            try
            {
                var metadata = new Dictionary<string, object?>
                {
                    ["app_slug"] = "privabex",
                    ["platform"] = platform,
                    ["version"] = Constants.Version,
                    ["app_version"] = Constants.Version,
                    ["install_channel"] = "velopack",
                    ["distinct_id"] = distinctId,
                };

                if (baId is not null)
                    metadata["bravely_account_id"] = baId;

                if (!string.IsNullOrWhiteSpace(installId))
                    metadata["install_id"] = installId;

                // Caller properties can overwrite any metadata key, including distinct_id and
                // install_id.
                if (properties is not null)
                {
                    foreach (var pair in properties)
                        metadata[pair.Key] = pair.Value;
                }

                // The top-level install_id comes from the merged metadata, so a caller-supplied
                // value wins; it is null when neither is present.
                metadata.TryGetValue("install_id", out var installIdValue);

                // occurred_at is stamped in ISO 8601 round-trip format when the task runs, not
                // when Track was called.
                var body = new
                {
                    type = logicalEvent,
                    event_name = logicalEvent,
                    app = "privabex",
                    platform,
                    version = Constants.Version,
                    app_version = Constants.Version,
                    install_channel = "velopack",
                    distinct_id = distinctId,
                    install_id = installIdValue,
                    metadata,
                    occurred_at = DateTime.UtcNow.ToString("O"),
                };

                var json = JsonSerializer.Serialize(body);

                using var request = new HttpRequestMessage(HttpMethod.Post, ledger)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                };
                // TryAddWithoutValidation adds these headers without the framework's format
                // checks.
                request.Headers.TryAddWithoutValidation("X-Bravely-App-Slug", "privabex");
                request.Headers.TryAddWithoutValidation("X-Bravely-Platform", platform);
                request.Headers.TryAddWithoutValidation("X-Bravely-App-Version", Constants.Version);

                // The session token goes out both as a bearer Authorization header and as a custom
                // header.
                if (!string.IsNullOrWhiteSpace(bas))
                {
                    request.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bas);
                    request.Headers.TryAddWithoutValidation("X-Bravely-App-Session", bas);
                }

                using var response = await Http.SendAsync(request).ConfigureAwait(false);
                _ = response.StatusCode;
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Reuses the id in the config file when it starts with "dev_"; otherwise it writes "dev_" plus
    /// a 32-hex GUID. If any file operation throws, it returns a fresh id that is not saved, so the
    /// id changes on each launch.
    /// </summary>
    private static string ResolveDeviceId()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.ConfigDir);
            var path = Path.Combine(AppPaths.ConfigDir, "device-id");
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (existing.StartsWith("dev_", StringComparison.Ordinal))
                    return existing;
            }

            var value = $"dev_{Guid.NewGuid():N}";
            File.WriteAllText(path, value);
            return value;
        }
        catch
        {
            return $"dev_{Guid.NewGuid():N}";
        }
    }

    /// <summary>
    /// True for blank keys or keys containing "REPLACE_" or "YOUR_" in any letter case.
    /// </summary>
    private static bool IsPlaceholder(string value) =>
        string.IsNullOrWhiteSpace(value) ||
        value.Contains("REPLACE_", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("YOUR_", StringComparison.OrdinalIgnoreCase);
}
