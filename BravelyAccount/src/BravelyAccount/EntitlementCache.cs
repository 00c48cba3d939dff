/*
 * Stores one signed entitlement snapshot in secret storage and returns it only after it verifies
 * again. Writes build a CachePayload, sign it with an HMAC-SHA256 key kept under its own storage
 * key, and commit through compare-and-update against the bytes read earlier, so a concurrent
 * change makes the write fail rather than be overwritten. Reads parse the record, check the
 * signature in fixed time, then check the app slug and an optional DPoP thumbprint. Records that
 * fail to parse, or that an update cannot verify, are copied into quarantine slots, and an update
 * stops if that copy cannot be confirmed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravelyAccount.Internal;

namespace BravelyAccount;

/// <summary>
/// Caches entitlement data locally with HMAC-SHA256 integrity protection.
/// Cached entries count as fresh for <see cref="FreshWindow"/> (72h) unless a caller supplies another window.
/// </summary>
public sealed class EntitlementCache
{
    /// <summary>
    /// Storage names for the snapshot and its signing key; the literal "entitlement_cache.v1" used
    /// by the invalidation methods is the same value as CacheKey.
    /// </summary>
    internal const string CacheKey = "entitlement_cache.v1";
    internal const string HmacKey = "entitlement_cache.hmac.v1";
    /// <summary>
    /// Quarantine slot names are this prefix plus 0 to QuarantineLimit minus 1, so at most four
    /// distinct corrupt records are kept.
    /// </summary>
    private const string QuarantinePrefix = "entitlement_cache.quarantine.";
    internal const int QuarantineLimit = 4;

    /// <summary>Default freshness window applied when no override is supplied by the caller.</summary>
    public static readonly TimeSpan FreshWindow = TimeSpan.FromHours(72);

    private readonly IBravelyStorage storage;
    private readonly string appSlug;
    private readonly TimeProvider clock;

    public EntitlementCache(IBravelyStorage storage, string appSlug, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(storage);
        ArgumentException.ThrowIfNullOrEmpty(appSlug);
        this.storage = storage;
        this.appSlug = appSlug;
        // Without a clock argument the system clock is used; passing a TimeProvider controls both
        // the CachedAt stamp and what IsStaleAsync treats as now.
        this.clock = clock ?? TimeProvider.System;
    }

    /// <summary>Raised when <see cref="EmitOfflineServed"/> reports a cache entry served offline.</summary>
    public event EventHandler<OfflineEntitlementEventArgs>? OfflineEntitlementServed;

    /// <summary>
    /// Verified view of a stored record handed to callers; Signature is the stored value that
    /// already matched the recomputed HMAC.
    /// </summary>
    public sealed record CachedEntitlements(
        IReadOnlyList<Entitlement> Entitlements,
        DateTimeOffset CachedAt,
        string? DpopJktThumbprint,
        string Signature)
    {
        public TrialStatus? Trial { get; init; }
        public OnboardingPassState? OnboardingPass { get; init; }
        public string? AccountId { get; init; }
    }

    /// <summary>
    /// Returns null instead of throwing for each rejection: absent record, unparseable or
    /// incomplete JSON, missing or non-32-byte key, signature mismatch, another app slug, or a
    /// thumbprint that differs from a given expectedJkt.
    /// </summary>
    public async Task<CachedEntitlements?> GetCachedAsync(
        string? expectedJkt = null,
        CancellationToken ct = default)
    {
        var raw = (await storage.ReadSecretAsync(CacheKey, ct).ConfigureAwait(false)).Value;
        if (raw is null)
        {
            return null;
        }

        CachePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize(raw, EntitlementCacheJsonContext.Default.CachePayload);
            // Missing required fields are rethrown as JsonException, so an incomplete record goes
            // through the same quarantine path as malformed JSON.
            if (payload is null || payload.Entitlements is null || payload.Signature is null || payload.AppSlug is null)
            {
                throw new JsonException("Incomplete cache record.");
            }
        }
        catch (JsonException)
        {
            // Preservation here is best effort: its result is ignored and the corrupt record
            // itself stays under CacheKey.
            await TryPreserveAsync(raw, ct).ConfigureAwait(false);
            return null;
        }
        if (payload is null)
        {
            return null;
        }

        var key = (await storage.ReadSecretAsync(HmacKey, ct).ConfigureAwait(false)).Value;
        // A key is never created on read; a missing or wrong-length key makes every stored record
        // unverifiable.
        if (key is null || key.Length != 32)
        {
            return null;
        }

        // The signature is recomputed from the parsed fields, not the raw bytes; FixedTimeEquals
        // returns false at once for unequal lengths, so a truncated signature also fails.
        var expectedSig = ComputeSignature(payload, key);
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(payload.Signature),
                Encoding.ASCII.GetBytes(expectedSig)))
        {
            return null;
        }

        // Checked after the MAC, so a correctly signed record for a different app slug is still
        // rejected.
        if (!string.Equals(payload.AppSlug, appSlug, StringComparison.Ordinal))
        {
            return null;
        }

        // A null expectedJkt skips thumbprint binding; a given value must match ordinally, and a
        // record stored with a null thumbprint never matches it.
        if (expectedJkt is not null &&
            !string.Equals(payload.DpopJktThumbprint, expectedJkt, StringComparison.Ordinal))
        {
            return null;
        }

        return new CachedEntitlements(
            payload.Entitlements,
            payload.CachedAt,
            payload.DpopJktThumbprint,
            payload.Signature)
        {
            Trial = payload.Trial,
            OnboardingPass = payload.OnboardingPass,
            AccountId = payload.AccountId
        };
    }

    /// <summary>
    /// Narrows GetCachedAsync to records whose signed AccountId matches ordinally; an empty
    /// accountId, or a record stored without an account id, yields null.
    /// </summary>
    internal async Task<CachedEntitlements?> GetCachedForAccountAsync(
        string? expectedJkt,
        string accountId,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(accountId)) return null;
        var cached = await GetCachedAsync(expectedJkt, ct).ConfigureAwait(false);
        return cached is not null && string.Equals(cached.AccountId, accountId, StringComparison.Ordinal) ? cached : null;
    }

    /// <summary>
    /// Writes with no trial, onboarding pass or account id, which selects the four-field signature
    /// shape.
    /// </summary>
    public Task UpdateAsync(
        IReadOnlyList<Entitlement> entitlements,
        string? dpopJkt = null,
        CancellationToken ct = default)
        => UpdateSnapshotAsync(entitlements, dpopJkt, null, null, null, ct);

    /// <summary>
    /// Returns the new signature. Throws IOException instead of overwriting when the current record
    /// cannot be read, when an existing record neither verifies nor can be preserved, or when
    /// storage changes between the read and the commit.
    /// </summary>
    internal async Task<string> UpdateSnapshotAsync(
        IReadOnlyList<Entitlement> entitlements,
        string? dpopJkt,
        TrialStatus? trial,
        OnboardingPassState? onboardingPass,
        string? accountId,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entitlements);
        var rawRead = await storage.ReadSecretAsync(CacheKey, ct).ConfigureAwait(false);
        // An unreadable record is not treated as absent; the update stops rather than replace
        // bytes it never saw.
        if (rawRead.Status == StorageReadStatus.Unavailable)
            throw new IOException("Existing entitlement cache could not be read.");
        var raw = rawRead.Value;
        if (raw is not null)
        {
            // GetCachedAsync also returns null for a valid record from another app slug, so such a
            // record must be preserved before it can be replaced.
            var existing = await GetCachedAsync(null, ct).ConfigureAwait(false);
            // Quarantine stays fail-closed until these bytes are preserved.
            if (existing is null)
            {
                var existingKey = (await storage.ReadSecretAsync(HmacKey, ct).ConfigureAwait(false)).Value;
                // Without a usable key, GetOrCreateHmacKeyAsync could not succeed while a record
                // exists, so the update stops before preservation.
                if (existingKey is null || existingKey.Length != 32 || !await TryPreserveAsync(raw, ct).ConfigureAwait(false))
                    throw new IOException("Existing entitlement cache could not be verified or preserved.");
            }
        }
        var cachedAt = clock.GetUtcNow();
        // Signature starts empty; ComputeSignature never reads it, so the placeholder does not
        // affect the MAC.
        var payload = new CachePayload
        {
            AppSlug = appSlug,
            Entitlements = entitlements,
            CachedAt = cachedAt,
            DpopJktThumbprint = dpopJkt,
            Trial = trial,
            OnboardingPass = onboardingPass,
            AccountId = accountId,
            Signature = string.Empty
        };

        var hmacKey = await GetOrCreateHmacKeyAsync(ct).ConfigureAwait(false);
        var signature = ComputeSignature(payload, hmacKey);
        payload = payload with { Signature = signature };

        var json = JsonSerializer.SerializeToUtf8Bytes(payload, EntitlementCacheJsonContext.Default.CachePayload);
        // Commits only if CacheKey still holds the bytes read above, or is still absent, and
        // HmacKey still holds the signing key; only CacheKey is written.
        if (!await StorageTransaction.TryCompareAndUpdateAsync(storage,
                new Dictionary<string, byte[]?> { [CacheKey] = raw, [HmacKey] = hmacKey },
                [new(CacheKey, json)], ct).ConfigureAwait(false))
            throw new IOException("Entitlement cache changed during persistence.");
        return signature;
    }

    /// <summary>
    /// Removes a healthy cache record. Records that are already absent,
    /// unreadable, or corrupt are left untouched.
    /// </summary>
    public async Task InvalidateAsync(CancellationToken ct = default)
    {
        var raw = (await storage.ReadSecretAsync(CacheKey, ct).ConfigureAwait(false)).Value;
        // Absent or unverifiable records return early, leaving corrupt bytes where they are.
        if (raw is null || await GetCachedAsync(null, ct).ConfigureAwait(false) is null)
        {
            return;
        }

        // Deletes only while CacheKey still holds the verified bytes; the result is not checked,
        // so losing a race keeps the newer record and returns normally.
        await StorageTransaction.TryCompareAndUpdateAsync(
            storage,
            new Dictionary<string, byte[]?> { [CacheKey] = raw },
            [new("entitlement_cache.v1", null as byte[])],
            ct).ConfigureAwait(false);
    }

    internal async Task InvalidateForAccountAsync(string accountId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(accountId)) return;
        var raw = (await storage.ReadSecretAsync(CacheKey, ct).ConfigureAwait(false)).Value;
        // Deletes only a record that verifies and carries this account id; an empty id does
        // nothing.
        if (raw is null || await GetCachedForAccountAsync(null, accountId, ct).ConfigureAwait(false) is null) return;
        // Strict match: parsed payload.AccountId == this client's account.
        await StorageTransaction.TryCompareAndUpdateAsync(storage,
            new Dictionary<string, byte[]?> { [CacheKey] = raw },
            [new("entitlement_cache.v1", null as byte[])], ct).ConfigureAwait(false);
    }

    /// <summary>Removes only a record proven to belong to this exact account.
    /// Returns false when the record cannot be read or the removal loses a
    /// concurrent change.</summary>
    internal async Task<bool> TryInvalidateForAccountAsync(string accountId, CancellationToken ct)
    {
        // An empty id counts as success, since no record can be proven to belong to it.
        if (string.IsNullOrEmpty(accountId)) return true;
        var rawRead = await storage.ReadSecretAsync(CacheKey, ct).ConfigureAwait(false);
        // Unreadable storage returns false, so the caller knows removal was not confirmed.
        if (rawRead.Status == StorageReadStatus.Unavailable) return false;
        var raw = rawRead.Value;
        // Absent, unverifiable or other-account records return true without any change.
        if (raw is null || await GetCachedForAccountAsync(null, accountId, ct).ConfigureAwait(false) is null)return true;
        return await StorageTransaction.TryCompareAndUpdateAsync(storage,new Dictionary<string, byte[]?> { [CacheKey] = raw },
            [new("entitlement_cache.v1", null as byte[])], ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true once some slot is confirmed to hold exactly raw. Slots 0 to 3 are scanned in
    /// order: an empty slot is filled by compare-and-update and read back, and a slot already
    /// holding equal bytes also counts, so one corrupt record is stored once. If all four slots
    /// hold other bytes, it returns false.
    /// </summary>
    private async Task<bool> TryPreserveAsync(byte[] raw, CancellationToken ct)
    {
        try
        {
            for (var slot = 0; slot < QuarantineLimit; slot++)
            {
                var key = QuarantinePrefix + slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var existing = await storage.ReadSecretAsync(key, ct).ConfigureAwait(false);
                // Unknown read proof must fail closed: no CAS, no poison counter.
                if (existing.Status == StorageReadStatus.Unavailable) return false;
                if (existing.Value is null)
                {
                    // CAS-preserve (create) the corrupt evidence. Equal bytes after a losing race also count.
                    await StorageTransaction.TryCompareAndUpdateAsync(
                        storage,
                        new Dictionary<string, byte[]?> { [key] = null },
                        [new(key, raw)],
                        ct).ConfigureAwait(false);
                    // The read-back decides: if a concurrent writer filled the slot first, its
                    // bytes determine whether this slot counts or the scan moves on.
                    existing = await storage.ReadSecretAsync(key, ct).ConfigureAwait(false);
                    if (existing.Status == StorageReadStatus.Unavailable) return false;
                }
                if (SecretFileIo.Equal(existing.Value, raw)) return true;
            }
            return false;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // A write/read failure means the evidence could not be proven durable.
            // Keep the original corrupt record in place rather than deleting it.
            return false;
        }
    }

    /// <summary>
    /// A missing or unverifiable record counts as stale.
    /// </summary>
    public async Task<bool> IsStaleAsync(CancellationToken ct = default)
    {
        var cached = await GetCachedAsync(null, ct).ConfigureAwait(false);
        if (cached is null)
        {
            return true;
        }

        return IsStale(cached.CachedAt, clock.GetUtcNow());
    }

    /// <summary>
    /// Age is now minus cachedAt. With the default 72h window, a record cached at 10:00 is still
    /// fresh exactly 72h later and stale one tick after; a negative age, from a future timestamp or
    /// a clock moved back, is also stale.
    /// </summary>
    public static bool IsStale(DateTimeOffset cachedAt, DateTimeOffset now, TimeSpan? freshWindow = default)
    {
        var age = now - cachedAt;
        return age < TimeSpan.Zero || age > (freshWindow ?? FreshWindow);
    }

    /// <summary>
    /// Invokes subscribers synchronously with this cache's app slug; nothing happens without
    /// subscribers.
    /// </summary>
    internal void EmitOfflineServed(CachedEntitlements served)
        => OfflineEntitlementServed?.Invoke(this, new OfflineEntitlementEventArgs(served, appSlug));

    /// <summary>
    /// Returns the stored 32-byte key, or creates one only when neither key nor cache record
    /// exists; a stored key of any other length throws instead of being replaced.
    /// </summary>
    private async Task<byte[]> GetOrCreateHmacKeyAsync(CancellationToken ct)
    {
        // Reading the current secret is safe. An unusable stored key is never
        // replaced by installing another local key.
        var existingKey = await storage.GetSecretAsync(HmacKey, ct).ConfigureAwait(false);
        if (existingKey is { Length: 32 }) return existingKey;
        if (existingKey is not null) throw new IOException("Stored cache key could not be used.");

        // The write result is ignored; the read-back adopts whichever key won a concurrent
        // creation, and throws if an existing record blocked creation.
        await StorageTransaction.TryCompareAndUpdateAsync(storage,
            new Dictionary<string, byte[]?> { [HmacKey] = null, [CacheKey] = null },
            [new(HmacKey, RandomNumberGenerator.GetBytes(32))], ct).ConfigureAwait(false);
        var key = await storage.GetSecretAsync(HmacKey, ct).ConfigureAwait(false);
        if (key is not { Length: 32 }) throw new IOException("Cache key creation could not be verified.");
        return key;
    }

    /// <summary>
    /// Signs a JSON rendering of every field except Signature. Anonymous types serialize with their
    /// C# member names, so these bytes differ from the stored snake_case JSON.
    /// </summary>
    private static string ComputeSignature(CachePayload payload, byte[] hmacKey)
    {
        var core = new
        {
            payload.AppSlug,
            payload.CachedAt,
            payload.DpopJktThumbprint,
            payload.Entitlements
        };
        // A set AccountId signs all seven fields; otherwise Trial and OnboardingPass both null
        // sign four, else six. Example: Trial set and AccountId null signs six fields, with
        // OnboardingPass written as null.
        var data = payload.AccountId is not null
            ? JsonSerializer.SerializeToUtf8Bytes(new { payload.AppSlug, payload.CachedAt, payload.DpopJktThumbprint, payload.Entitlements, payload.Trial, payload.OnboardingPass, payload.AccountId })
            : payload.Trial is null && payload.OnboardingPass is null
                ? JsonSerializer.SerializeToUtf8Bytes(core)
                : JsonSerializer.SerializeToUtf8Bytes(new
                {
                    payload.AppSlug,
                    payload.CachedAt,
                    payload.DpopJktThumbprint,
                    payload.Entitlements,
                    payload.Trial,
                    payload.OnboardingPass
                });

        // The base64url text produced here is what GetCachedAsync compares as ASCII bytes.
        var mac = HMACSHA256.HashData(hmacKey, data);
        return PKCE.Base64UrlEncode(mac);
    }

    /// <summary>
    /// The three optional fields are omitted when null, so a record from UpdateAsync holds only
    /// app_slug, entitlements, cached_at, dpop_jkt and sig.
    /// </summary>
    internal sealed record CachePayload
    {
        [JsonPropertyName("app_slug")]
        public required string AppSlug { get; init; }

        [JsonPropertyName("entitlements")]
        public required IReadOnlyList<Entitlement> Entitlements { get; init; }

        [JsonPropertyName("cached_at")]
        public required DateTimeOffset CachedAt { get; init; }

        [JsonPropertyName("dpop_jkt")]
        public string? DpopJktThumbprint { get; init; }

        [JsonPropertyName("sig")]
        public required string Signature { get; init; }

        [JsonPropertyName("trial")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TrialStatus? Trial { get; init; }

        [JsonPropertyName("onboarding_pass")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public OnboardingPassState? OnboardingPass { get; init; }

        [JsonPropertyName("ba_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AccountId { get; init; }
    }
}
