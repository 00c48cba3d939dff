using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// The process's error-report pipeline: warnings and errors the app observes are queued and sent
/// to the identity service's error endpoint (POST /api/errors), each only while the device's
/// consent allows it at the time of sending. A report holds the error's type and where it was
/// seen, never the message, which may carry the person's content.
/// </summary>
public sealed class ErrorFirehoseClient
{
    private const int QueueLimit = 50;

    private static ErrorFirehoseClient? shared;

    private readonly ErrorFirehoseSender sender;
    private readonly string installId, product, platform, appVersion, osVersion;
    private readonly Queue<ErrorFirehoseEvent> queue = new();
    private readonly object gate = new();
    private Task draining = Task.CompletedTask;
    private volatile bool isSignedIn, hasAppAccess;

    internal ErrorFirehoseClient(ErrorTelemetryConsent consent, ErrorFirehoseSender sender,
        string installId, string product, string platform, string appVersion, string osVersion)
    {
        Consent = consent;
        this.sender = sender;
        this.installId = installId;
        this.product = product;
        this.platform = platform;
        this.appVersion = appVersion;
        this.osVersion = osVersion;
    }

    public static ErrorFirehoseClient? Shared => Volatile.Read(ref shared);

    public ErrorTelemetryConsent Consent { get; }

    /// <summary>The work sending what was observed; done once the queue is empty.</summary>
    internal Task Idle { get { lock (gate) return draining; } }

    /// <summary>
    /// Starts the shared client once per process, sending to the identity service the app's
    /// configuration names (PRIVABEX_IDENTITY_URL points it elsewhere). Later calls keep the first.
    /// </summary>
    public static Task InitializeSharedAsync(IBravelyStorage storage, string installId, string product,
        string platform, string appVersion, string osVersion)
    {
        ArgumentNullException.ThrowIfNull(storage);
        var endpoint = new Uri(BravelyConfig.Production(product, appVersion, "").IdentityUrl, "/api/errors");
        var client = new ErrorFirehoseClient(new ErrorTelemetryConsent(new SuccessorView(storage)),
            new ErrorFirehoseSender(new HttpClient(), endpoint), installId, product, platform, appVersion, osVersion);
        Interlocked.CompareExchange(ref shared, client, null);
        return Task.CompletedTask;
    }

    public void UpdateAuthContext(bool isSignedIn, bool hasAppAccess)
    {
        this.isSignedIn = isSignedIn;
        this.hasAppAccess = hasAppAccess;
    }

    /// <summary>
    /// Queues a warning or error for sending. Other levels are rejected; past the queue's limit
    /// the report is skipped.
    /// </summary>
    public BreadcrumbVerdict Observe(string level, string category, string message, Exception? ex)
    {
        if (level is not ("error" or "warn")) return BreadcrumbVerdict.Rejected;
        var report = new ErrorFirehoseEvent(product, platform, appVersion, osVersion, installId, level, category,
            ex?.GetType().FullName, isSignedIn, hasAppAccess, DateTimeOffset.UtcNow);
        lock (gate)
        {
            if (queue.Count >= QueueLimit) return BreadcrumbVerdict.Skipped;
            queue.Enqueue(report);
            if (draining.IsCompleted) draining = Task.Run(DrainAsync);
        }
        return BreadcrumbVerdict.Kept;
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            ErrorFirehoseEvent report;
            lock (gate)
            {
                if (!queue.TryDequeue(out report!)) return;
            }
            // Consent is read per report, so an opt-out stops the very next send.
            if (!(await Consent.ReadForTelemetryAsync(CancellationToken.None).ConfigureAwait(false)).enabled) continue;
            await sender.SendAsync(report, CancellationToken.None).ConfigureAwait(false);
        }
    }
}

/// <summary>Posts one report; a failed post is dropped, never retried or thrown.</summary>
internal sealed class ErrorFirehoseSender(HttpClient http, Uri endpoint)
{
    public async Task<bool> SendAsync(ErrorFirehoseEvent report, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = JsonContent.Create(report, ErrorFirehoseJsonContext.Default.ErrorFirehoseEvent),
            };
            request.Headers.Add("X-Bravely-Request-Class", "telemetry");
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}

internal sealed record ErrorFirehoseEvent(
    string Product, string Platform, string AppVersion, string OsVersion, string InstallId,
    string Level, string Category, string? ErrorType, bool SignedIn, bool HasAppAccess, DateTimeOffset Ts);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(ErrorFirehoseEvent))]
internal sealed partial class ErrorFirehoseJsonContext : JsonSerializerContext;
