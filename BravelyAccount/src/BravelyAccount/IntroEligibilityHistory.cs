using System.Security.Cryptography;
using System.Text;
using BravelyAccount.Internal;

namespace BravelyAccount;

/// <summary>
/// Remembers, per account, that a paid store once billed this app (stored as intro_history.v1,
/// one account fingerprint a line), because a store's introductory offer is for first-time buyers
/// only. Value: "unknown" before the account's history is loaded, "ineligible" once a paid store
/// was seen or a store intro trial was used, else "eligible".
/// </summary>
internal sealed class IntroEligibilityHistory
{
    internal const string StorageKey = "intro_history.v1";

    private readonly IBravelyStorage storage;
    private readonly object gate = new();
    private HashSet<string>? seen;

    internal IntroEligibilityHistory(IBravelyStorage storage)
    {
        this.storage = storage;
    }

    public string Value(string? accountId, TrialStatus? trial)
    {
        if (accountId is null) return "unknown";
        lock (gate)
        {
            if (seen is null) return "unknown";
            return seen.Contains(Fingerprint(accountId)) || trial?.KindValue == BravelyTrialKind.StoreIntro
                ? "ineligible"
                : "eligible";
        }
    }

    public async Task LoadAsync(string? accountId, CancellationToken ct)
    {
        if (accountId is null) return;
        var read = await storage.ReadSecretAsync(StorageKey, ct).ConfigureAwait(false);
        if (read.Status == StorageReadStatus.Unavailable) return;
        var lines = read.Value is null
            ? Array.Empty<string>()
            : Encoding.UTF8.GetString(read.Value).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        lock (gate) seen = new HashSet<string>(lines, StringComparer.Ordinal);
    }

    /// <summary>Records a paid store seen for the account; nothing else is ever recorded or removed.</summary>
    public async Task ObserveAsync(string? accountId, bool paidStoreSeen, CancellationToken ct)
    {
        if (accountId is null || !paidStoreSeen) return;
        if (seen is null) await LoadAsync(accountId, ct).ConfigureAwait(false);
        var fingerprint = Fingerprint(accountId);
        byte[] bytes;
        lock (gate)
        {
            seen ??= new HashSet<string>(StringComparer.Ordinal);
            if (!seen.Add(fingerprint)) return;
            bytes = Encoding.UTF8.GetBytes(string.Join('\n', seen));
        }
        try
        {
            await storage.SetSecretAsync(StorageKey, bytes, ct).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Kept in memory; the next observation writes again.
            lock (gate) seen.Remove(fingerprint);
        }
    }

    private static string Fingerprint(string accountId) =>
        PKCE.Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(accountId)));
}
