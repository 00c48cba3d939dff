/*
 * Tests PrivabexDataService with no reachable server. Each test uses a temp folder, and the token
 * callback returns null or the sync URL points at a port with nothing listening. The tests check
 * that local writes are applied, raise update events, are saved to disk and wait in the outbox.
 * Open builds a new service over the same folder, so a second Open reads what the first one wrote;
 * this is how survival across a reload is checked.
 */
using System.Text.Json;
using Privabex.App.Services;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.Tests.App;

[TestClass]
public sealed class DataServiceTests
{
    private string _dir = "";

    [TestInitialize]
    public void Init() => _dir = Directory.CreateTempSubdirectory("privabex-data-").FullName;

    [TestCleanup]
    public void Cleanup() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The callback always yields a null token, so these services never hold a sync session.
    /// </summary>
    private PrivabexDataService Open() => new(_dir, "acct-1", "ann@example.test", _ => Task.FromResult<string?>(null));

    [TestMethod]
    public async Task TaskLifecycleThroughTheServicesSurvivesAReload()
    {
        var data = Open();
        var tasks = new TaskService(data);
        var updates = 0;
        data.SnapshotUpdated += () => updates++;

        await new ProjectService(data).CreateAsync(new Project { Id = "p1", Name = "Home" });
        var task = new TLTask { Id = "t1", Title = "Buy milk" };
        Assert.IsTrue(await tasks.CreateAsync(task));
        task.Title = "Buy oat milk";
        Assert.IsTrue(await tasks.UpdateAsync(task));
        await tasks.SetCompletedAsync(task, true);
        await tasks.SetProjectAsync(task, "p1");
        await tasks.DeleteAsync(task);
        Assert.AreEqual("t1", data.DeletedTasks.Single().Id);
        await tasks.RestoreAsync(task);
        await tasks.DeleteAsync(task);
        await data.Undo.UndoLastAsync();
        await new NoteService(data).CreateAsync(new TLNote { Id = "n1", Title = "Shop", Body = "Oat milk", ProjectId = "p1" });
        await new TemplateService(data).CreateAsync(new Template { Id = "tp1", Name = "Weekly", Items = [new TemplateItem { Id = "i1", Title = "Plan" }] });
        // Eleven write calls are made above (project, create, update, complete, move, delete,
        // restore, delete, undo, note, template), and the count is 11.
        Assert.AreEqual(11, updates);

        // The same checks run on the live instance and on a freshly reopened one, which proves the
        // state was saved to disk.
        foreach (var d in new[] { data, Open() })
        {
            var stored = d.TasksForProject("p1").Single();
            Assert.AreEqual("Buy oat milk", stored.Title);
            Assert.IsTrue(stored.IsCompleted);
            // The undo brought back the task deleted last, so nothing is left in the deleted list.
            Assert.AreEqual(0, d.DeletedTasks.Count);
            // The task was moved into p1, so no task is left without a project.
            Assert.AreEqual(0, d.TasksForProject(null).Count);
            Assert.AreEqual(1, d.Streaks!.CurrentStreak);
            Assert.AreEqual(1, d.Stats!.TotalTasksCompleted);
            Assert.AreEqual(1, d.Stats.TotalTasksCreated);
            Assert.AreEqual("Oat milk", d.NotesForProject("p1").Single().Body);
            Assert.AreEqual("Plan", d.Templates.Single().Items.Single().Title);
            Assert.AreEqual("Home", d.ProjectName("p1"));
            // With no server, t1's changes are still waiting to sync after the reload.
            Assert.IsTrue(d.WaitingToSyncTaskIds.Contains("t1"));
        }
        Assert.IsTrue(Open().SyncStatus.HasSavedContent);
    }

    [TestMethod]
    public async Task WithoutTheSyncServerChangesWaitAndOnlineCallsReportOffline()
    {
        // Nothing listens on a port just freed on this machine: the sync server can't be reached.
        var saved = Environment.GetEnvironmentVariable(PrivabexDataService.SyncUrlEnvVar);
        // The variable is set before the service is built and restored right after, so the service
        // has to read the address while it is being built.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        Environment.SetEnvironmentVariable(PrivabexDataService.SyncUrlEnvVar, $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}");
        probe.Stop();
        var data = new PrivabexDataService(_dir, "acct-1", null, _ => Task.FromResult<string?>("token"));
        Environment.SetEnvironmentVariable(PrivabexDataService.SyncUrlEnvVar, saved);
        SyncStatus? reported = null;
        data.SyncStatusChanged += s => reported = s;
        await data.StartAsync();
        // The settings change applies locally and queues exactly one op (PendingCount 1) that
        // cannot be sent.
        await data.UpdateRoamingSettingsAsync(s => s.DisplayName = "Ann");

        Assert.AreEqual(SyncConnection.Offline, reported!.Connection);
        Assert.AreEqual(1, data.SyncStatus.PendingCount);
        Assert.AreEqual("Ann", data.SyncedSettings!.DisplayName);
        Assert.IsFalse(data.CanCollaborate);
        // Returns false because no sync pass can reach the server.
        Assert.IsFalse(await data.RefreshEntitlementSessionAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => data.ShareProjectAsync("p1", "Home"));
        await Assert.ThrowsAsync<HttpRequestException>(() => data.SendFriendRequestAsync("bob@example.test", null));

        await data.StopAsync();
        Assert.AreEqual(SyncConnection.SignedOut, data.SyncStatus.Connection);
    }

    [TestMethod]
    public async Task AMalformedOpInABatchAppliesNothingOfTheBatch()
    {
        var data = Open();
        var good = SyncOp.ForModel("tasks", "t1", SyncOpType.Set, new TLTask { Id = "t1", Title = "Kept out" });
        // The Merge payload is a bare number rather than an object, which makes this op malformed.
        var bad = new SyncOp("tasks", "t2", SyncOpType.Merge, JsonSerializer.SerializeToElement(3));

        await Assert.ThrowsAsync<ArgumentException>(() => data.MutateAsync([good, bad]));

        // The valid op of the same batch was not applied either, and a reopened copy has nothing
        // queued, so the batch left no trace.
        Assert.IsNull(data.LocateTask("t1"));
        Assert.AreEqual(0, Open().SyncStatus.PendingCount);
    }
}
