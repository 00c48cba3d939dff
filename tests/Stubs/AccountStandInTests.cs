/*
 * Runs the account library's manager against the stub server started in each test, with both the
 * identity and authority URLs pointed at the server's first bound URL and a fresh temporary
 * directory for the manager's storage. Sign-in goes through an authorize override whose browser
 * callback launches a Python browser script, which completes the loopback flow as a fixed person.
 * The tests then check the access state the manager derives from the server's answers: unusable
 * after sign-in, entitled after a test grant, and still unusable after a refused trial. Cleanup
 * disposes the manager, then the server, then deletes the directory.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using BravelyAccount;
using BravelyAccount.Onboarding;
using Microsoft.AspNetCore.Builder;
using Privabex.Stubs;

namespace Privabex.Tests.Stubs;

/// <summary>
/// The account library's own manager against the account stand-in: sign-in through the loopback
/// with the browser stand-in, then what access the server's answers give.
/// </summary>
[TestClass]
public sealed class AccountStandInTests
{
    /// <summary>
    /// The identity the browser script signs in as, handed to it through its environment; the first
    /// test expects the account's email to equal it.
    /// </summary>
    private const string Person = "alice@example.test";

    /// <summary>
    /// These three are rebuilt by StartAsync before every test, so no test sees another's server,
    /// storage or manager.
    /// </summary>
    private WebApplication server = null!;
    private DirectoryInfo dir = null!;
    private BravelyAccountManager manager = null!;

    [TestInitialize]
    public async Task StartAsync()
    {
        // The Warning default log level keeps the server's request logging out of the test output.
        server = StubServer.Create(["0", "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        // Both base URLs point at this server, so the manager's identity and authority calls both
        // reach the stub.
        var url = new Uri(server.Urls.First());
        var config = BravelyConfig.Production("privabex", "1.0.0", "1.0.0") with { IdentityUrl = url, AuthorityUrl = url };
        dir = Directory.CreateTempSubdirectory();
        manager = await BravelyAccountManager.CreateAsync(config, new FileStorage("privabex", dir.FullName));
        // The override keeps the library's OAuth client but passes it OpenBrowser, so the
        // authorization URL goes to the script; the hint is passed through unchanged.
        manager.AuthorizeOverride = (ct, hint) => new OAuthClient(config, OpenBrowser).AuthorizeAsync(ct, hint);
    }

    [TestCleanup]
    public async Task StopAsync()
    {
        // The manager is disposed before the server it talks to; the storage directory is removed
        // last, recursively.
        await manager.DisposeAsync();
        await server.DisposeAsync();
        dir.Delete(true);
    }

    /// <summary>What xdg-open would do in a try: the browser stand-in, for the named person.</summary>
    private static Task OpenBrowser(Uri url, CancellationToken ct)
    {
        // Walks up from the test binary's directory until the solution file is found, so the
        // script path does not depend on the build output depth; the solution must be an ancestor
        // of that directory.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Privabex.sln")))
            root = Path.GetDirectoryName(root)!;
        // ArgumentList passes the script path and the URL as separate arguments, so no quoting is
        // needed.
        var start = new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(root, "stubs", "browser", "browser"), url.ToString() } };
        start.Environment["PRIVABEX_STUB_USER"] = Person;
        // The process is not awaited: the returned task completes at once, and the sign-in
        // finishes when the script reaches the loopback.
        Process.Start(start)!.Dispose();
        return Task.CompletedTask;
    }

    private async Task<BravelyAccount.BravelyAccount> SignInAsync()
    {
        // Each sign-in is capped at 60 seconds, so a script that never reaches the loopback fails
        // the test instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        return await manager.SignInAsync(cts.Token);
    }

    [TestMethod]
    public async Task SignIn_ThroughTheBrowserStandIn_IsUnpaidAndGivesNoAccess()
    {
        var account = await SignInAsync();

        Assert.AreEqual(Person, account.Email);
        Assert.IsTrue(manager.IsSignedInOrOffline);
        var access = await manager.GetAccessStateAsync();
        // A fresh account with no entitlement reads as Unentitled.
        Assert.AreEqual(AccessStateKind.Unentitled, access.Kind);
        Assert.IsFalse(access.IsUsable);
    }

    /// <summary>A re-read with the same entries is no change (listeners re-fetch on each); the grant is one.</summary>
    [TestMethod]
    public async Task TestGrant_MakesTheNextEntitlementReadGiveAccess()
    {
        var account = await SignInAsync();
        using var http = new HttpClient { BaseAddress = new Uri(server.Urls.First()) };
        var changes = 0;
        // The first read after sign-in must raise no event, because its entries match what the
        // manager already holds.
        manager.EntitlementsChanged += (_, _) => changes++;
        await manager.GetAccessStateAsync();
        Assert.AreEqual(0, changes);

        (await http.PostAsJsonAsync("/test/grant", new { bravely_account_id = account.BravelyAccountId, app_slug = "privabex" })).EnsureSuccessStatusCode();

        // After the grant for this account and the privabex slug, the next read is Entitled and
        // raises the event exactly once.
        var access = await manager.GetAccessStateAsync();
        Assert.AreEqual(AccessStateKind.Entitled, access.Kind);
        Assert.IsTrue(access.IsUsable);
        Assert.AreEqual(1, changes);
    }

    [TestMethod]
    public async Task TrialRequest_IsRefusedAndGivesNoAccess()
    {
        await SignInAsync();

        // The stub refuses the no-card trial with status trial_unavailable, and access afterwards
        // stays unusable.
        var trial = await manager.StartTrialAsync(BravelyTrialKind.NoCard24h, "trial-1");

        Assert.IsFalse(trial.Granted);
        Assert.AreEqual("trial_unavailable", trial.Status);
        Assert.IsFalse((await manager.GetAccessStateAsync()).IsUsable);
    }
}
