using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// The device's crash-report consent as stored under error_telemetry_consent.v1. A fresh record
/// sends reports (the first-launch note tells how to turn them off); the EU region turns an
/// existing record off until the one-time opt-in is confirmed.
/// </summary>
public sealed class ConsentRecord
{
    public bool Enabled { get; set; } = true;
    public bool OptOutShown { get; set; }
    public bool OptInEuShown { get; set; }
    public bool RegionResolved { get; set; }
    public bool EuRegion { get; set; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(ConsentRecord))]
internal sealed partial class ConsentJsonContext : JsonSerializerContext;

/// <summary>The one key (or key and value) a compare-and-swap step works on, as a one-item list.</summary>
internal sealed class Cas<T>(T item) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));
    public int Count => 1;
    public IEnumerator<T> GetEnumerator() { yield return item; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// A store seen through the values that succeed an unreadable one: a key counts as resolved when
/// its unreadable bytes were set aside or another writer has since replaced them.
/// </summary>
internal sealed class SuccessorView(IBravelyStorage inner) : IBravelyStorage
{
    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default) => inner.SetSecretAsync(key, value, ct);
    public Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default) => inner.GetSecretAsync(key, ct);
    public Task RemoveSecretAsync(string key, CancellationToken ct = default) => inner.RemoveSecretAsync(key, ct);

    public async Task<SetAsideOutcome> SetAsideOrSupersedeAsync(IReadOnlyList<string> keys, CancellationToken ct) =>
        await StorageTransaction.SetAsideOrSupersedeAsync(inner, keys, ct).ConfigureAwait(false)
        ?? new SetAsideOutcome(Array.Empty<string>(), Array.Empty<string>(), keys);
}
