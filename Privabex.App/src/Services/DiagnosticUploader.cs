using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Privabex.App.Logging;
using Privabex.App.Utilities;

namespace Privabex.App.Services;

/// <summary>
/// Sends the Diagnostic Log to Identity when the user asks for it (Settings → Send diagnostic
/// report). The server answers with a short reference code the user can quote to support. A
/// refusal the server names comes back as <see cref="InvalidOperationException"/> with its
/// message; any other failure as <see cref="HttpRequestException"/>, carrying the server's error
/// code in <c>Data["server_error"]</c> when it sent one.
/// </summary>
public sealed class DiagnosticUploader
{
    /// <summary>How many of the newest log entries a report carries.</summary>
    public const int ReportEntries = 200;

    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly IPlatform _platform;
    private readonly Func<Task<string?>> _sessionToken;
    private readonly HttpClient _http;

    /// <param name="sessionToken">The Identity session token, read fresh for every report; null
    /// sends the report without one.</param>
    public DiagnosticUploader(IPlatform platform, Func<Task<string?>> sessionToken, HttpClient? httpClient = null)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        _sessionToken = sessionToken ?? throw new ArgumentNullException(nameof(sessionToken));
        _http = httpClient ?? SharedHttp;
    }

    /// <summary>The operating system's own description, e.g. "Debian GNU/Linux 12 (bookworm)".</summary>
    public static string ResolveOsVersion() => RuntimeInformation.OSDescription.Trim();

    /// <summary>Uploads a manual report; returns the server's reference code, or null when it sent none.</summary>
    public async Task<string?> UploadManualAsync(CancellationToken ct = default)
    {
        var report = new
        {
            kind = "manual",
            client = _platform.DiagnosticsClientKind,
            platform = _platform.PlatformName,
            app_version = AppVersionInfo.Display,
            os_version = ResolveOsVersion(),
            entries = AppLog.SnapshotNewest(ReportEntries),
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, Constants.Identity.DiagnosticsUrl)
        {
            Content = JsonContent.Create(report),
        };
        if (await _sessionToken().ConfigureAwait(false) is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        string? shortCode = null, error = null, message = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                shortCode = Text(doc.RootElement, "short_code");
                error = Text(doc.RootElement, "error");
                message = Text(doc.RootElement, "message");
            }
        }
        catch (JsonException)
        {
            // A body that is not JSON carries no code and no named error.
        }

        if (response.IsSuccessStatusCode) return shortCode;
        if (!string.IsNullOrWhiteSpace(message)) throw new InvalidOperationException(message);
        var failure = new HttpRequestException($"The diagnostic report was not accepted ({(int)response.StatusCode}).",
            null, response.StatusCode);
        if (error is not null) failure.Data["server_error"] = error;
        throw failure;
    }

    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
