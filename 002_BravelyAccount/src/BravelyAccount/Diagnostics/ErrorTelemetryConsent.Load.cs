using System.Text.Json;

namespace BravelyAccount.Diagnostics;

public sealed partial class ErrorTelemetryConsent
{
    /// <summary>
    /// Loads the record with whether it was stored and its stored bytes (for a compare-and-update).
    /// A missing record reads as defaults for a user's choice, otherwise only once a probe proves
    /// the store works and holds nothing; else it throws, so telemetry stays off. An unreadable
    /// record throws, unless a user's choice sets it aside and starts from defaults.
    /// </summary>
    private async Task<(ConsentRecord, bool, byte[]?)> LoadWithAbsenceLockedAsync(CancellationToken ct,
        bool forUserChoice = false, bool setAsideUnreadable = true)
    {
        byte[]? bytes;
        try
        {
            bytes = await storage.GetSecretAsync(StorageKey, ct).ConfigureAwait(false);
        }
        catch (BravelyStorageUnreadableException) when (forUserChoice && setAsideUnreadable && storage is IBravelySetAsideStorage setAside)
        {
            if ((await setAside.SetAsideUnreadableAsync(new Cas<string>(StorageKey), ct).ConfigureAwait(false)).Count == 0) throw;
            return (new ConsentRecord(), false, null);
        }
        if (bytes != null)
            return (JsonSerializer.Deserialize(bytes, ConsentJsonContext.Default.ConsentRecord)
                    ?? throw new JsonException("Unreadable consent record."), true, bytes);
        if (!forUserChoice && !await AbsenceConfirmedLockedAsync(ct).ConfigureAwait(false))
            throw new InvalidOperationException("The consent record's absence is not proven.");
        return (new ConsentRecord(), false, null);
    }
}
