using System.Text.Json;

namespace BravelyAccount.Offer;

public sealed partial class OfferSetupStore
{
    /// <summary>The raw setup the server last sent; null while none was read.</summary>
    public string? Latest => LatestJson;

    /// <summary>The setup in use asks to stay the single source of the screens ("pinned": true).</summary>
    public bool IsPinned
    {
        get
        {
            if (LatestJson is not { } json) return false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty("pinned", out var pinned) && pinned.ValueKind == JsonValueKind.True;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }

    /// <summary>The screens from the setup read so far, laid over the built-in ones.</summary>
    public ResolvedOfferScreens ScreensNow(OfferScreensBuiltin builtin) => OfferScreens.Resolve(builtin, LatestJson);

    /// <summary>Like <see cref="ScreensNow"/>, once a fetch in flight has answered.</summary>
    public async Task<ResolvedOfferScreens> ScreensAsync(OfferScreensBuiltin builtin)
    {
        Task? inFlight;
        lock (gate) inFlight = fetching;
        if (inFlight is not null) await inFlight.ConfigureAwait(false);
        return ScreensNow(builtin);
    }
}
