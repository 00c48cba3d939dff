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

    private PrivabexDataService Open() => new(_dir, "acct-1", "ann@example.test", _ => Task.FromResult<string?>(null));

    // TaskService and the other services wait on AppLog (the account library's diagnostics): until
    // they build, the writes go in through the op builders they use.
    [TestMethod]
    public async Task TaskLifecycleSurvivesAReload()
    {
        var data = Open();
        var updates = 0;
        data.SnapshotUpdated += () => updates++;
        var now = DateTimeOffset.UtcNow;

        await data.MutateAsync([SyncOp.ForModel("projects", "p1", SyncOpType.Put, new Project { Id = "p1", Name = "Home" })]);
        var task = new TLTask { Id = "t1", Title = "Buy milk", CreatedAt = now, UpdatedAt = now };
        await data.MutateAsync([.. TaskOps.Create(task), PrivabexDataService.StatsOp(StatsIncrements.Created(1, now))!]);
        task.Title = "Buy oat milk";
        await data.MutateAsync(TaskOps.Update(task, now));
        await data.MutateAsync([.. TaskOps.SetCompleted(data.LocateTask("t1")!.Task, true, now),
            StatsCalculator.StreakOnCompletionOp(data.Streaks, now)!, PrivabexDataService.StatsOp(StatsIncrements.Completed(1, now))!]);
        await data.MutateAsync(TaskOps.SetProject(task, "p1", now));
        await data.MutateAsync(TaskOps.SoftDelete(task, now));
        Assert.AreEqual("t1", data.DeletedTasks.Single().Id);
        Assert.AreEqual(0, data.VisibleTasks.Count);
        await data.MutateAsync(TaskOps.Restore(task, now));
        await data.MutateAsync([SyncOp.ForModel("notes", "n1", SyncOpType.Add, new TLNote { Id = "n1", Title = "Shop", Body = "Oat milk", ProjectId = "p1" })]);
        await data.MutateAsync([SyncOp.ForModel("templates", "tp1", SyncOpType.Put, new Template { Id = "tp1", Name = "Weekly", Items = [new TemplateItem { Id = "i1", Title = "Plan" }] })]);
        Assert.AreEqual(9, updates);

        foreach (var d in new[] { data, Open() })
        {
            var stored = d.TasksForProject("p1").Single();
            Assert.AreEqual("Buy oat milk", stored.Title);
            Assert.IsTrue(stored.IsCompleted);
            Assert.AreEqual(0, d.DeletedTasks.Count);
            Assert.AreEqual(0, d.TasksForProject(null).Count);
            Assert.AreEqual(1, d.Streaks!.CurrentStreak);
            Assert.AreEqual(1, d.Stats!.TotalTasksCompleted);
            Assert.AreEqual(1, d.Stats.TotalTasksCreated);
            Assert.AreEqual("Oat milk", d.NotesForProject("p1").Single().Body);
            Assert.AreEqual("Plan", d.Templates.Single().Items.Single().Title);
            Assert.AreEqual("Home", d.ProjectName("p1"));
            Assert.IsTrue(d.WaitingToSyncTaskIds.Contains("t1"));
        }
        Assert.IsTrue(Open().SyncStatus.HasSavedContent);
    }

    [TestMethod]
    public async Task WithoutTheSyncServerChangesWaitAndOnlineCallsReportOffline()
    {
        var data = Open();
        SyncStatus? reported = null;
        data.SyncStatusChanged += s => reported = s;
        await data.StartAsync();
        await data.UpdateRoamingSettingsAsync(s => s.DisplayName = "Ann");

        Assert.AreEqual(SyncConnection.Offline, reported!.Connection);
        Assert.AreEqual(1, data.SyncStatus.PendingCount);
        Assert.AreEqual("Ann", data.SyncedSettings!.DisplayName);
        Assert.IsFalse(data.CanCollaborate);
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
        var bad = new SyncOp("tasks", "t2", SyncOpType.Merge, JsonSerializer.SerializeToElement(3));

        await Assert.ThrowsAsync<ArgumentException>(() => data.MutateAsync([good, bad]));

        Assert.IsNull(data.LocateTask("t1"));
        Assert.AreEqual(0, Open().SyncStatus.PendingCount);
    }
}
