using System.Text.Json;

namespace BravelyAccount.Offer;

/// <summary>
/// The server's offer setup for this app (GET /api/offer-setup), fetched while enabled and the
/// account has no access. The trial claim names the setup, experiment and arm a trial started
/// from it is attributed to.
/// </summary>
public sealed partial class OfferSetupStore
{
    public abstract record FetchResult
    {
        private FetchResult() { }

        /// <summary>No session, or the server refused (401, 403, 429).</summary>
        public sealed record Failure : FetchResult;

        public sealed record Body(string Json) : FetchResult;

        /// <summary>Any other answer: the built-in screens stand.</summary>
        public sealed record Status(int Code) : FetchResult;
    }

    private readonly Func<string, string?, string, CancellationToken, Task<FetchResult>> fetch;
    private readonly string appSlug;
    private readonly string platform;
    private readonly string libVersion;
    private readonly object gate = new();
    private Task? fetching;

    internal OfferSetupStore(Func<string, string?, string, CancellationToken, Task<FetchResult>> fetch,
        string appSlug, string platform, string libVersion)
    {
        this.fetch = fetch;
        this.appSlug = appSlug;
        this.platform = platform;
        this.libVersion = libVersion;
    }

    public bool Enabled { get; set; }

    /// <summary>The raw setup the server last sent; null while none was read.</summary>
    internal string? LatestJson { get; private set; }

    public OfferTrialClaim? TrialClaim { get; private set; }

    /// <summary>
    /// Told on every access change: without access (and enabled) the setup is fetched once at a
    /// time in the background; with access nothing is fetched.
    /// </summary>
    public void AccessChanged(bool entitled)
    {
        if (!Enabled || entitled) return;
        lock (gate)
        {
            if (fetching is { IsCompleted: false }) return;
            fetching = FetchAsync();
        }
    }

    private async Task FetchAsync()
    {
        try
        {
            if (await fetch(appSlug, platform, libVersion, CancellationToken.None).ConfigureAwait(false) is FetchResult.Body body)
                Adopt(body.Json);
        }
        catch (Exception)
        {
            // No setup: the built-in screens stand.
        }
    }

    private void Adopt(string json)
    {
        using var doc = JsonDocument.Parse(json);
        string? Text(string name) =>
            doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        LatestJson = json;
        TrialClaim = new OfferTrialClaim(Text("setup") ?? Text("id"), Text("experiment"), Text("arm"), platform);
    }
}
