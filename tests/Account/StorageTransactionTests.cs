/*
 * Checks the multi-key compare-and-swap of IBravelyStorage on FileStorage and on a plain
 * dictionary store, using one shared script. Also checks
 * StorageTransaction.SetAsideOrSupersedeAsync over DpapiStorage with injected protect and
 * unprotect functions. PlainStorage is internal, so the firehose tests reuse it.
 */
using System.Security.Cryptography;
using BravelyAccount;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class StorageTransactionTests
{
    private DirectoryInfo dir = null!;

    [TestInitialize]
    public void Init() => dir = Directory.CreateTempSubdirectory();

    [TestCleanup]
    public void Cleanup() => dir.Delete(true);

    /// <summary>A store with no compare-and-swap of its own, as 003's file storage is.</summary>
    internal sealed class PlainStorage : IBravelyStorage
    {
        /// <summary>
        /// Values is public so tests can plant raw bytes directly.
        /// </summary>
        public readonly Dictionary<string, byte[]> Values = new();
        public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default) { Values[key] = value; return Task.CompletedTask; }
        public Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default) => Task.FromResult(Values.GetValueOrDefault(key));
        public Task RemoveSecretAsync(string key, CancellationToken ct = default) { Values.Remove(key); return Task.CompletedTask; }
    }

    private static async Task AssertCompareAndSwap(IBravelyStorage storage)
    {
        await storage.SetSecretAsync("a", [1]);

        // The expected value for a is [2] but the stored one is [1], so nothing is written: a
        // stays [1] and b stays absent. A null expected value means the key must be absent.
        Assert.IsFalse(await storage.TryCompareAndUpdateAsync(
            new Dictionary<string, byte[]?> { ["a"] = [2], ["b"] = null }, [new("a", [3]), new("b", [3])]));
        CollectionAssert.AreEqual(new byte[] { 1 }, await storage.GetSecretAsync("a"));
        Assert.IsNull(await storage.GetSecretAsync("b"));

        // Both expectations match, so the null write removes a and b is set to [4].
        Assert.IsTrue(await storage.TryCompareAndUpdateAsync(
            new Dictionary<string, byte[]?> { ["a"] = [1], ["b"] = null }, [new("a", null), new("b", [4])]));
        Assert.IsNull(await storage.GetSecretAsync("a"));
        CollectionAssert.AreEqual(new byte[] { 4 }, await storage.GetSecretAsync("b"));
    }

    [TestMethod]
    public Task CompareAndSwap_AppliesOnlyWhenExpectedMatches_AtomicStore() =>
        AssertCompareAndSwap(new FileStorage("privabex", dir.FullName));

    [TestMethod]
    public Task CompareAndSwap_AppliesOnlyWhenExpectedMatches_PlainStore() =>
        AssertCompareAndSwap(new PlainStorage());

    [TestMethod]
    public async Task SetAside_MovesOnlyUnreadableValues()
    {
#pragma warning disable CA1416 // the injected protect/unprotect replace DPAPI on any OS
        // protect returns its input unchanged, and unprotect throws CryptographicException when
        // the first byte is 0xFF, so "bad" cannot be read back.
        var storage = new DpapiStorage("privabex", dir.FullName,
            unprotect: bytes => bytes[0] == 0xFF ? throw new CryptographicException() : bytes,
            protect: bytes => bytes);
#pragma warning restore CA1416
        await storage.SetSecretAsync("bad", [0xFF]);
        await storage.SetSecretAsync("good", [1]);

        var read = await storage.ReadSecretAsync("bad");
        // An unreadable value reports Unavailable with Unreadable set, which differs from Missing.
        Assert.AreEqual(StorageReadStatus.Unavailable, read.Status);
        Assert.IsTrue(read.Unreadable);

        // "absent" was never written.
        var outcome = await StorageTransaction.SetAsideOrSupersedeAsync(storage, ["bad", "good", "absent"], default);

        // Only "bad" is set aside; "good" and "absent" are superseded, and nothing is exhausted.
        CollectionAssert.AreEqual(new[] { "bad" }, outcome!.SetAside.ToArray());
        CollectionAssert.AreEquivalent(new[] { "good", "absent" }, outcome.Superseded.ToArray());
        Assert.AreEqual(0, outcome.Exhausted.Count);
        // "bad" now reads as Missing, "good" is unchanged, and the bytes sit in the set-aside
        // directory as bad.bin.
        Assert.AreEqual(StorageReadStatus.Missing, (await storage.ReadSecretAsync("bad")).Status);
        CollectionAssert.AreEqual(new byte[] { 1 }, await storage.GetSecretAsync("good"));
        Assert.IsTrue(File.Exists(Path.Combine(storage.StorageRoot, DpapiStorage.SetAsideDirectoryName, "bad.bin")));
    }

    [TestMethod]
    public async Task SetAside_IsNullForAStoreThatCannotSetAside()
    {
        // For a store that cannot set values aside, the outcome is null.
        Assert.IsNull(await StorageTransaction.SetAsideOrSupersedeAsync(new PlainStorage(), ["a"], default));
    }
}
