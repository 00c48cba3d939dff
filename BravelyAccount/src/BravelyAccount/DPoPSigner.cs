using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravelyAccount.Internal;

namespace BravelyAccount;

/// <summary>
/// Holds the long-lived ES-256 P-256 keypair the manager uses to sign DPoP
/// proofs. The public-key thumbprint (RFC 7638 JWK thumbprint) identifies
/// this exact keypair to the server.
///
/// One instance per <see cref="BravelyAccountManager" />. Keys are persisted
/// through an <see cref="IBravelyStorage" /> when possible; otherwise a
/// process-wide in-memory key is used and <see cref="PersistenceFailureReason" />
/// says why. A signer can also be constructed over an in-memory ECDsa instance.
/// </summary>
public sealed class DPoPSigner : IDisposable
{
    private readonly ECDsa key;
    private string? cachedJktThumbprint;
    private readonly object jwkLock = new();
    /// <summary>
    /// Keyed weakly by storage instance, so an in-memory key lives only as long as its storage
    /// object does.
    /// </summary>
    private static readonly ConditionalWeakTable<IBravelyStorage, ProcessKey> ProcessKeys = new();
    /// <summary>
    /// Storages that report an identity share one in-memory key per identity for the whole process,
    /// even across separate instances.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ProcessKey> StoreProcessKeys = new(StringComparer.Ordinal);
    internal const string PersistentKeyStorageKey = "dpop.key.v1";
    internal const string KeyUnreadableReason = "key_unreadable";

    public DPoPSigner() : this(ECDsa.Create(ECCurve.NamedCurves.nistP256))
    { }

    public DPoPSigner(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key, nameof(key));
        this.key = key;
    }

    public bool IsPersistent { get; private set; }
    public string? PersistenceFailureReason { get; private set; }

    /// <summary>
    /// Exports the private key, so the bytes must be handled as a secret.
    /// </summary>
    internal byte[] ExportPkcs8() => key.ExportPkcs8PrivateKey();
    internal void MarkPersisted()
    {
        IsPersistent = true;
        PersistenceFailureReason = null;
    }
    /// <summary>
    /// Takes ownership of a new ECDsa and disposes it on any failure, so a rejected key never leaks
    /// the native handle.
    /// </summary>
    private static DPoPSigner Import(byte[] bytes, bool persistent, string? reason = null)
    {
        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportPkcs8PrivateKey(bytes, out var read);
            // Trailing bytes after the PKCS#8 blob are rejected instead of ignored.
            if (read != bytes.Length)
                throw new CryptographicException("Unsupported stored signing key.");
            var parameters = ecdsa.ExportParameters(false);
            // Only P-256 keys are accepted, because proofs are always signed as ES256.
            if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                throw new CryptographicException("Unsupported stored signing key.");
            return new DPoPSigner(ecdsa) { IsPersistent = persistent, PersistenceFailureReason = reason };
        }
        catch
        {
            ecdsa.Dispose();
            throw;
        }
    }

    internal static DPoPSigner FromStoredKey(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Import(bytes, persistent: true);
    }

    /// <summary>
    /// Every call imports the same process key again, so signers built for one storage share a
    /// thumbprint until the process exits.
    /// </summary>
    internal static DPoPSigner InMemoryFor(IBravelyStorage storage, string reason)
    {
        var identity = StorageLane.IdentityOf(storage);
        var process = identity is null
            ? ProcessKeys.GetValue(storage, static _ => new ProcessKey())
            : StoreProcessKeys.GetOrAdd(identity, static _ => new ProcessKey());
        return Import(process.Bytes, persistent: false, reason);
    }

    private static DPoPSigner InMemoryFor(IBravelyStorage storage, IBravelyStorage processKeyScope, string reason)
    {
        // The storage argument is discarded; only the scope decides which process key is reused.
        _ = storage;
        return InMemoryFor(processKeyScope, reason);
    }

    private sealed class ProcessKey
    {
        internal readonly byte[] Bytes;
        internal ProcessKey()
        {
            // The ECDsa is disposed at once; only its PKCS#8 bytes are kept for later imports.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            Bytes = key.ExportPkcs8PrivateKey();
        }
    }

    public static async Task<DPoPSigner> LoadOrCreateAsync(IBravelyStorage storage, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);
        return await LoadOrCreateAsync(storage, storage, ct).ConfigureAwait(false);
    }

    internal static async Task<DPoPSigner> LoadOrCreateAsync(IBravelyStorage storage, IBravelyStorage processKeyScope, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(storage);
        ArgumentNullException.ThrowIfNull(processKeyScope);
        var readResult = await storage.ReadSecretAsync(PersistentKeyStorageKey, ct).ConfigureAwait(false);
        // Unavailable storage gets no write attempt, so an unreadable key is never overwritten
        // with a fresh one.
        if (readResult.Status == StorageReadStatus.Unavailable)
            return InMemoryFor(storage, processKeyScope, readResult.Unreadable ? KeyUnreadableReason : "key_read_failed");
        var existing = readResult.Value;
        if (existing is not null)
        {
            try { return Import(existing, persistent: true); }
            catch (CryptographicException) { return InMemoryFor(storage, processKeyScope, "key_import_failed"); }
        }
        try
        {
            using var fresh = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The write succeeds only while the slot is still empty, so two racing loaders cannot
            // overwrite each other's key.
            await StorageTransaction.TryCompareAndUpdateAsync(
                storage,
                new System.Collections.Generic.Dictionary<string, byte[]?> { [PersistentKeyStorageKey] = null },
                new[] { new System.Collections.Generic.KeyValuePair<string, byte[]?>(PersistentKeyStorageKey, fresh.ExportPkcs8PrivateKey()) },
                ct).ConfigureAwait(false);
            // Reads the key back instead of trusting the write: if another process won the race,
            // its stored key is the one used.
            var verified = await storage.ReadSecretAsync(PersistentKeyStorageKey, ct).ConfigureAwait(false);
            if (verified.Value is null)
                return InMemoryFor(storage, processKeyScope, "key_verification_failed");
            try
            {
                return Import(verified.Value, persistent: true);
            }
            catch (CryptographicException)
            {
                return InMemoryFor(storage, processKeyScope, "key_import_failed");
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return InMemoryFor(storage, processKeyScope, "key_write_failed");
        }
    }

    /// <summary>
    /// RFC 7638 JSON Web Key thumbprint of the public key. Stable across
    /// process restarts so long as the keypair is persistent. Computed once
    /// and cached.
    /// </summary>
    public string JktThumbprint
    {
        get
        {
            // Double-checked locking: reads without the lock, computes at most once under it.
            var cached = cachedJktThumbprint;
            if (cached is not null)
                return cached;
            lock (jwkLock)
            {
                cached = cachedJktThumbprint;
                if (cached is not null)
                    return cached;
                cachedJktThumbprint = cached = ComputeJkt();
                return cached;
            }
        }
    }

    /// <summary>
    /// Sign a DPoP proof for a single HTTP request. The returned string is the
    /// JWT-form proof that goes in the <c>DPoP</c> HTTP header.
    /// </summary>
    /// <param name="htu">The full target URI without query string.</param>
    /// <param name="htm">HTTP method, e.g. "POST".</param>
    /// <param name="accessToken">When non-null, embeds <c>ath</c> bound to the
    ///     SHA-256 of the access token (RFC 9449 §4.2).</param>
    public Task<string> GenerateProofAsync(Uri htu, string htm, string? accessToken = null)
    {
        ArgumentNullException.ThrowIfNull(htu);
        ArgumentException.ThrowIfNullOrEmpty(htm);

        var header = new DPoPHeader
        {
            Type = "dpop+jwt",
            Algorithm = "ES256",
            Jwk = ExportPublicJwk()
        };

        // 16 random bytes give a 22-character base64url jti, unique per proof.
        var jti = PKCE.Base64UrlEncode(RandomNumberGenerator.GetBytes(16));
        var iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        var payload = new DPoPPayload
        {
            Jti = jti,
            HttpMethod = htm.ToUpperInvariant(),
            HttpUri = NormalizeHtu(htu),
            IssuedAt = iat,
            AccessTokenHash = accessToken is null ? null : HashAccessToken(accessToken)
        };

        var headerJson = JsonSerializer.SerializeToUtf8Bytes(header, DPoPJsonContext.Default.DPoPHeader);
        var payloadJson = JsonSerializer.SerializeToUtf8Bytes(payload, DPoPJsonContext.Default.DPoPPayload);

        var headerB64 = PKCE.Base64UrlEncode(headerJson);
        var payloadB64 = PKCE.Base64UrlEncode(payloadJson);
        var signingInput = $"{headerB64}.{payloadB64}";
        // IEEE P1363 gives the fixed 64-byte r||s form that JWS ES256 expects, not DER.
        var signature = key.SignData(
            Encoding.ASCII.GetBytes(signingInput),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        var signatureB64 = PKCE.Base64UrlEncode(signature);
        // The work is synchronous; the Task is already completed on return.
        return Task.FromResult($"{signingInput}.{signatureB64}");
    }

    public DPoPJwk ExportPublicJwk()
    {
        var parameters = key.ExportParameters(includePrivateParameters: false);

        // Components are checked before encoding, since a public key without X or Y cannot form a
        // JWK.
        if (parameters.Q.X is null || parameters.Q.Y is null)
            throw new InvalidOperationException("Public key does not contain X/Y components.");

        return new DPoPJwk
        {
            KeyType = "EC",
            Curve = "P-256",
            X = PKCE.Base64UrlEncode(parameters.Q.X),
            Y = PKCE.Base64UrlEncode(parameters.Q.Y)
        };
    }

    private string ComputeJkt()
    {
        var jwk = ExportPublicJwk();

        // RFC 7638 §3.2: thumbprint inputs are the required public members in
        // lexicographic order, no whitespace, sha256-hashed, base64url-encoded.
        var thumbprintInput = $"{{\"crv\":\"{jwk.Curve}\",\"kty\":\"{jwk.KeyType}\",\"x\":\"{jwk.X}\",\"y\":\"{jwk.Y}\"}}";
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(thumbprintInput));
        return PKCE.Base64UrlEncode(hashBytes);
    }

    private static string HashAccessToken(string accessToken)
        => PKCE.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken)));

    /// <summary>
    /// Query-bearing requests (e.g. <c>GET /api/sdk/groups?slugifiedName=foo</c>)
    /// must not include the query string in <c>htu</c> per RFC 9449 §4.2.
    /// </summary>
    internal static string NormalizeHtu(Uri uri)
    {
        var builder = new UriBuilder(uri)
        {
            Query = string.Empty,
            Fragment = string.Empty
        };

        // Drop the port when it's the scheme's canonical port.
        var port = uri.Port;
        if ((uri.Scheme == "https" && port == 443) || (uri.Scheme == "http" && port == 80))
            builder.Port = -1;

        // Trim any trailing slash.
        return builder.Uri.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Disposes the key even when it came from the caller's ECDsa.
    /// </summary>
    public void Dispose()
    {
        key.Dispose();
    }
}
