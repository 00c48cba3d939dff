/*
 * Runs PrivabexDataService's sync against a StubServer hosted in-process on a loopback port that
 * is reserved before each test. Init points the sync URL environment variable at that port before
 * any service is built, so a computer created before StartServerAsync finds nothing listening and
 * works offline, and later reaches the same address once the server starts. Each computer keeps
 * its own local folder and gets a token callback that asks the server's AccountState for an
 * app-data token, or throws HttpRequestException while no person is known. Cleanup stops every
 * started service, disposes the server, restores the variable and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Privabex.App.Services;
using Privabex.Stubs;
using Privabex.Stubs.Account;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.Tests.App;

/// <summary>
/// PrivabexDataService's online side against the stand-in server on this machine
/// (PRIVABEX_SYNC_URL), each computer with its own local copy and app-data tokens the account
/// stand-in issues per request.
/// </summary>
[TestClass]
public sealed class DataServiceSyncTests
{
    /// <summary>
    /// Services that ComputerAsync started; Cleanup stops each one before deleting _dir, whose
    /// subfolders they write to.
    /// </summary>
    private readonly List<PrivabexDataService> _started = new();
    private string _dir = "", _url = "";
    private string? _savedUrl;
    private int _port;
    private WebApplication? _server;

    [TestInitialize]
    public void Init()
    {
        _dir = Directory.CreateTempSubdirectory("privabex-sync-").FullName;
        // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so that
        // StartServerAsync can bind the same port later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = $"http://127.0.0.1:{_port}";
        // The earlier value is kept so Cleanup can put it back, because the variable is
        // process-wide and other tests read it too.
        _savedUrl = Environment.GetEnvironmentVariable(PrivabexDataService.SyncUrlEnvVar);
        Environment.SetEnvironmentVariable(PrivabexDataService.SyncUrlEnvVar, _url);
    }

    [TestCleanup]
    public async Task Cleanup()
    {
        foreach (var data in _started) await data.StopAsync();
        if (_server is not null) await _server.DisposeAsync();
        // Restores the saved value; when it was null, the variable is removed again.
        Environment.SetEnvironmentVariable(PrivabexDataService.SyncUrlEnvVar, _savedUrl);
        Directory.Delete(_dir, recursive: true);
    }

    private async Task StartServerAsync()
    {
        // The port goes to the server as its first argument, so the server listens where _url
        // points.
        _server = StubServer.Create([_port.ToString(), "--Logging:LogLevel:Default=Warning"]);
        await _server.StartAsync();
    }

    private Person Person(string email, bool paid = true)
    {
        // Needs StartServerAsync to have run first, because _server is null until then.
        var account = _server!.Services.GetRequiredService<AccountState>();
        var person = account.SignIn(email);
        // Paid people get a grant for "privabex"; unpaid ones are used to check the 402 refusal.
        if (paid) account.Grant(person, "privabex");
        return person;
    }

    private Task<PrivabexDataService> ComputerAsync(Person person, bool start = true) => ComputerAsync(person.Id, () => person, start);

    /// <summary>One computer of the account, asking the account stand-in for a token per request
    /// (unreachable while the stand-in is down).</summary>
    private async Task<PrivabexDataService> ComputerAsync(string accountId, Func<Person?> person, bool start = true)
    {
        // A fresh subfolder named by a GUID gives each computer of one account its own local copy.
        // The callback reads person() on every request, so a computer made while the person is
        // still null runs offline and starts syncing once the person is set.
        var data = new PrivabexDataService(Path.Combine(_dir, Guid.NewGuid().ToString("N")), accountId, null,
            _ => person() is { } p
                ? Task.FromResult<string?>(_server!.Services.GetRequiredService<AccountState>().IssueAppDataToken(p).Token)
                : throw new HttpRequestException("The account service can't be reached."));
        // Computers built with start false only make direct calls; they are not added to _started
        // and are not stopped in Cleanup.
        if (start)
        {
            await data.StartAsync();
            _started.Add(data);
        }
        return data;
    }

    /// <summary>Seating the session runs a sync pass, as the app does once access is known.</summary>
    private static async Task SyncAsync(PrivabexDataService data) => Assert.IsTrue(await data.RefreshEntitlementSessionAsync());

    [TestMethod]
    public async Task AChangeMadeOffline_WaitsInTheOutbox_ThenReachesAnotherComputerOfTheAccount()
    {
        // ann stays null until the server is up, so the token callback throws and the first
        // computer starts without a connection.
        Person? ann = null;
        var first = await ComputerAsync("ann", () => ann);

        await new TaskService(first).CreateAsync(new TLTask { Id = "t1", Title = "Buy milk" });

        Assert.AreEqual(SyncConnection.Offline, first.SyncStatus.Connection);
        Assert.IsTrue(first.WaitingToSyncTaskIds.Contains("t1"));

        await StartServerAsync();
        ann = Person("ann@example.test");
        var second = await ComputerAsync(ann);
        // The first computer syncs first so that its outbox is uploaded before the second computer
        // pulls.
        await SyncAsync(first);
        await SyncAsync(second);

        Assert.AreEqual(0, first.WaitingToSyncTaskIds.Count);
        Assert.AreEqual(SyncConnection.Online, first.SyncStatus.Connection);
        Assert.AreEqual("Buy milk", second.TasksForProject(null).Single().Title);
        // The created-task count travels with the account's data, so the second computer sees 1
        // without creating anything.
        Assert.AreEqual(1, second.Stats!.TotalTasksCreated);
    }

    [TestMethod]
    public async Task AWriteTheMembersRightsForbid_IsParkedAndAnnounced_AndCanBeDiscardedOrRequeued()
    {
        await StartServerAsync();
        var bo = Person("bo@example.test");
        var owner = await ComputerAsync(Person("ann@example.test"));
        var member = await ComputerAsync(bo);
        await new ProjectService(owner).CreateAsync(new Project { Id = "p1", Name = "Home" });
        await new TaskService(owner).CreateAsync(new TLTask { Id = "t1", Title = "Milk", ProjectId = "p1" });
        await member.AcceptFriendRequestAsync((await owner.SendFriendRequestAsync("bo@example.test", null))!);
        Assert.AreEqual("p1", await owner.ShareProjectAsync("p1", "Home"));
        // With CanView only, the member can read the shared project but not change it, which sets
        // up the refusal below.
        await owner.AddMemberAsync("p1", bo.Id, null, null, new SharingPermissions { CanView = true });
        await SyncAsync(member);
        Assert.AreEqual("Milk", member.TasksForProject("p1").Single().Title);
        var refusals = new List<RefusedWriteMessage.Refusal>();
        member.SharedWriteRefused += refusals.Add;
        // Builds a Merge op on shared task t1 in project p1 that changes only the title.
        SyncOp Rename(string title) => SyncOp.ForSharedModel("sharedTasks", "t1", SyncOpType.Merge, new { title }, "p1");

        // The rename applies locally at once; the server then refuses it with 403, the op is
        // parked (BlockedCount 1), and the local title stays "Oat milk" until the op is dealt
        // with.
        await member.MutateAsync([Rename("Oat milk")]);
        await SyncAsync(member);

        Assert.AreEqual(RefusedWriteMessage.Edit, refusals.Single());
        Assert.AreEqual(403, member.LastRejectionStatus);
        Assert.AreEqual(1, member.SyncStatus.BlockedCount);
        Assert.IsTrue(member.SyncStatus.ParkedAllPermission);
        Assert.AreEqual("Oat milk", member.TasksForProject("p1").Single().Title);

        // Discarding drops the one parked op and rolls the local title back to the server's
        // "Milk".
        Assert.AreEqual(1, member.DiscardParked());
        Assert.AreEqual(0, member.SyncStatus.BlockedCount);
        Assert.AreEqual("Milk", member.TasksForProject("p1").Single().Title);

        // This second rename is refused as well, which makes the second entry in refusals. Once
        // the owner adds CanEdit, requeuing sends it again, and the owner's sync pulls in "Bread".
        await member.MutateAsync([Rename("Bread")]);
        await SyncAsync(member);
        await owner.SetMemberPermissionsAsync("p1", bo.Id, new SharingPermissions { CanView = true, CanEdit = true });
        await member.RequeueParkedAsync();
        await SyncAsync(owner);

        Assert.AreEqual(2, refusals.Count);
        Assert.AreEqual(0, member.SyncStatus.BlockedCount + member.SyncStatus.PendingCount);
        Assert.AreEqual("Bread", owner.TasksForProject("p1").Single().Title);
    }

    [TestMethod]
    public async Task AFriendRequestFromAnotherPerson_ReachesTheCallerThroughASyncPass_AndIsAnnounced()
    {
        await StartServerAsync();
        var bo = await ComputerAsync(Person("bo@example.test"));
        // ann is not started because it only sends a request and needs no sync loop of its own.
        var ann = await ComputerAsync(Person("ann@example.test"), start: false);
        // bo syncs once before subscribing, so the handler records only what the later pass
        // brings.
        await SyncAsync(bo);
        var announced = new List<FriendRequestView>();
        bo.FriendRequestsChanged += () => announced.AddRange(bo.ServerFriendRequests!.Incoming);

        var id = await ann.SendFriendRequestAsync("bo@example.test", null);
        await SyncAsync(bo);

        Assert.AreEqual(id, announced.Single().Id);
    }

    [TestMethod]
    public async Task ARefusedSharingOrFriendsCall_ThrowsTheServersStatusAndText()
    {
        await StartServerAsync();
        var ann = await ComputerAsync(Person("ann@example.test"), start: false);
        var unpaid = await ComputerAsync(Person("cy@example.test", paid: false), start: false);

        // ThrowsExactlyAsync requires SyncException itself, not a type derived from it, and
        // returns the exception so its Status and ServerError can be checked.
        var notFound = await Assert.ThrowsExactlyAsync<SyncException>(() => ann.SendFriendRequestAsync("nobody@example.test", null));
        var noPlan = await Assert.ThrowsExactlyAsync<SyncException>(() => unpaid.ShareProjectAsync("p1", "Home"));

        Assert.AreEqual((404, "We couldn't find that account or code."), (notFound.Status, notFound.ServerError));
        Assert.AreEqual((402, "This needs an active plan."), (noPlan.Status, noPlan.ServerError));
    }
}
