/*
 * Checks EntitlementCache over FileStorage in a fresh temporary directory per test, with a clock
 * the test moves by hand. A snapshot is refused for another key thumbprint, account or app slug,
 * is refused once its stored bytes are edited, and turns stale just after FreshWindow.
 */
using BravelyAccount;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class EntitlementCacheTests
{
    /// <summary>
    /// This TimeProvider's time moves only when a test assigns Now.
    /// </summary>
    private sealed class ManualClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private DirectoryInfo dir = null!;
    private FileStorage storage = null!;
    /// <summary>
    /// The field is readonly, but Now stays settable, so tests can advance time.
    /// </summary>
    private readonly ManualClock clock = new(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero));
    private static readonly Entitlement[] Pro = [new Entitlement { LookupKey = "privabex_pro", Active = true, Store = "paddle" }];

    [TestInitialize]
    public void Init()
    {
        dir = Directory.CreateTempSubdirectory();
        storage = new FileStorage("privabex", dir.FullName);
    }

    [TestCleanup]
    public void Cleanup() => dir.Delete(true);

    [TestMethod]
    public async Task Cache_IsRefusedForAnotherKeyOrAccount()
    {
        var cache = new EntitlementCache(storage, "privabex", clock);
        // The snapshot is stored for key "jkt-a" and "account-1"; the two nulls are left unset.
        await cache.UpdateSnapshotAsync(Pro, "jkt-a", null, null, "account-1", default);

        Assert.AreEqual("privabex_pro", (await cache.GetCachedAsync("jkt-a"))!.Entitlements[0].LookupKey);
        Assert.IsNull(await cache.GetCachedAsync("jkt-b"));
        // The matching key with the wrong account still gives null.
        Assert.IsNull(await cache.GetCachedForAccountAsync("jkt-a", "account-2", default));
        // The same storage read under another app slug gives null.
        Assert.IsNull(await new EntitlementCache(storage, "other-app", clock).GetCachedAsync("jkt-a"));
    }

    [TestMethod]
    public async Task Cache_IsRefusedOnceTampered()
    {
        var cache = new EntitlementCache(storage, "privabex", clock);
        await cache.UpdateSnapshotAsync(Pro, "jkt-a", null, null, "account-1", default);
        var raw = System.Text.Encoding.UTF8.GetString((await storage.GetSecretAsync(EntitlementCache.CacheKey))!);
        // Only the store name is swapped in the raw stored text; the cache must then return null
        // rather than the altered snapshot.
        await storage.SetSecretAsync(EntitlementCache.CacheKey, System.Text.Encoding.UTF8.GetBytes(raw.Replace("paddle", "stripe")));

        Assert.IsNull(await cache.GetCachedAsync("jkt-a"));
    }

    [TestMethod]
    public async Task Cache_IsStalePastItsAge()
    {
        var cache = new EntitlementCache(storage, "privabex", clock);
        await cache.UpdateAsync(Pro, "jkt-a");

        // An entry exactly FreshWindow old is still fresh; one more minute makes it stale.
        clock.Now += EntitlementCache.FreshWindow;
        Assert.IsFalse(await cache.IsStaleAsync());
        clock.Now += TimeSpan.FromMinutes(1);
        Assert.IsTrue(await cache.IsStaleAsync());
        // The static overload returns true when its first time is one minute after the second.
        Assert.IsTrue(EntitlementCache.IsStale(clock.Now.AddMinutes(1), clock.Now));
    }
}
