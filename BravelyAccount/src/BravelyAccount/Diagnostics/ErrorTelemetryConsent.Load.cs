using System.Text.Json;

namespace BravelyAccount.Diagnostics;

public sealed partial class ErrorTelemetryConsent
{
    /// <summary>
    /// Loads the record with whether it was stored and its stored bytes (for a compare-and-update).
    /// A missing record reads as defaults for a user's choice, otherwise only once a probe proves
    /// the store works and holds nothing; else it throws, so telemetry stays off. An unreadable
    /// record throws, unless a user's choice sets it aside (or finds it replaced) and goes on from there.
    /// </summary>
    private async Task<(ConsentRecord, bool, byte[]?)> LoadWithAbsenceLockedAsync(CancellationToken ct,
        bool forUserChoice = false, bool setAsideUnreadable = true)
    {
        byte[]? bytes;
        try
        {
            bytes = await storage.GetSecretAsync(StorageKey, ct).ConfigureAwait(false);
        }
        catch (BravelyStorageUnreadableException) when (forUserChoice && setAsideUnreadable)
        {
            var resolved = storage switch
            {
                SuccessorView view => (await view.SetAsideOrSupersedeAsync(new Cas<string>(StorageKey), ct).ConfigureAwait(false)).Resolved.Count,
                IBravelySetAsideStorage setAside => (await setAside.SetAsideUnreadableAsync(new Cas<string>(StorageKey), ct).ConfigureAwait(false)).Count,
                _ => 0,
            };
            if (resolved == 0) throw;
            // Set aside reads as absent; superseded reads as what replaced it.
            bytes = await storage.GetSecretAsync(StorageKey, ct).ConfigureAwait(false);
        }
        if (bytes != null)
            return (JsonSerializer.Deserialize(bytes, ConsentJsonContext.Default.ConsentRecord)
                    ?? throw new JsonException("Unreadable consent record."), true, bytes);
        if (!forUserChoice && !await AbsenceConfirmedLockedAsync(ct).ConfigureAwait(false))
            throw new InvalidOperationException("The consent record's absence is not proven.");
        return (new ConsentRecord(), false, null);
    }
}
