/*
 * Exercises DocumentStore, which applies sync ops to JSON documents addressed by collection,
 * document id and an optional tree. Patch and merge overwrite only the keys they carry, set and
 * upsert replace a document whole, increments add saturating integer deltas, and deletes act only
 * in the addressed tree. A move is a write chained through Then to a delete; it is sent through
 * the SyncJson wire format before being applied, and an optional step predicate decides which
 * steps run, with Apply returning the first refused step or null. The store's JSON save form is
 * also read back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Privabex.Sync.Sync;

namespace Privabex.Tests.Sync;

[TestClass]
public sealed class DocumentStoreTests
{
    /// <summary>
    /// Clone detaches the element from its JsonDocument, so the data stays readable after that
    /// document is gone.
    /// </summary>
    private static JsonElement Data(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Seeds a store with one document by applying a Set op; a null tree addresses the document
    /// outside any tree.
    /// </summary>
    private static DocumentStore StoreWith(string collection, string docId, string json, string? tree = null)
    {
        var store = new DocumentStore();
        store.Apply(new SyncOp(collection, docId, SyncOpType.Set, Data(json), tree));
        return store;
    }

    [TestMethod]
    public void Merge_OverwritesOnlyItsKeysStoresNullAndCreatesAnAbsentDocument()
    {
        var store = StoreWith("tasks", "t1", """{"id":"t1","title":"Old","notes":"keep","recurringRule":{"frequency":"daily"}}""");

        // The patch overwrites title and stores recurringRule as an explicit null rather than
        // dropping the key; notes, absent from the patch, is kept.
        store.Apply(new SyncOp("tasks", "t1", SyncOpType.Patch, Data("""{"title":"New","recurringRule":null}""")));
        // A Merge into a document that does not exist creates it from the given keys.
        store.Apply(new SyncOp("tasks", "t2", SyncOpType.Merge, Data("""{"title":"Fresh"}""")));

        var t1 = store.Get("tasks", "t1")!;
        Assert.AreEqual("New", (string?)t1["title"]);
        Assert.AreEqual("keep", (string?)t1["notes"]);
        Assert.IsTrue(t1.ContainsKey("recurringRule") && t1["recurringRule"] is null);
        Assert.AreEqual("Fresh", (string?)store.Get("tasks", "t2")!["title"]);
    }

    [TestMethod]
    public void SetReplacesAndDeleteRemoves_OnlyInTheAddressedTree()
    {
        var store = StoreWith("sharedTasks", "t1", """{"title":"Shared","notes":"x"}""", tree: "p1");
        // The same id under tree p2 is a separate document that the p1 operations below must leave
        // alone.
        store.Apply(new SyncOp("sharedTasks", "t1", SyncOpType.Set, Data("""{"title":"Other"}"""), "p2"));

        // Upsert over an existing document replaces it whole, which is why notes disappears.
        store.Apply(new SyncOp("sharedTasks", "t1", SyncOpType.Upsert, Data("""{"title":"Replaced"}"""), "p1"));
        Assert.IsFalse(store.Get("sharedTasks", "t1", "p1")!.ContainsKey("notes"));

        // Removing the only document in p1 also removes p1 from Trees, leaving just p2.
        store.Apply(SyncOp.ForSharedDelete("sharedTasks", "t1", "p1"));
        Assert.IsNull(store.Get("sharedTasks", "t1", "p1"));
        Assert.AreEqual("Other", (string?)store.Get("sharedTasks", "t1", "p2")!["title"]);
        CollectionAssert.AreEqual(new[] { "p2" }, store.Trees.ToList());
    }

    [TestMethod]
    public void Increments_AddSignedDeltasFromZeroAndSaturate()
    {
        // Seeding one below int.MaxValue shows saturation: adding 5 stops at int.MaxValue instead
        // of wrapping negative.
        var store = StoreWith("stats", "stats", $$"""{"totalTasksCompleted":{{int.MaxValue - 1}},"other":"kept"}""");

        // The absent counter key starts from zero, so +1 here and -3 next gives -2; the
        // non-numeric bad delta is not written, and the non-counter key other is untouched.
        store.Apply(new SyncOp("stats", "stats", SyncOpType.Increments, Data("""{"totalTasksCompleted":5,"tasksCreated_2026_03":1}""")));
        store.Apply(new SyncOp("stats", "stats", SyncOpType.Increments, Data("""{"tasksCreated_2026_03":-3,"bad":"x"}""")));

        var stats = store.Get("stats", "stats")!;
        Assert.AreEqual(int.MaxValue, (int)stats["totalTasksCompleted"]!);
        Assert.AreEqual(-2, (int)stats["tasksCreated_2026_03"]!);
        Assert.AreEqual("kept", (string?)stats["other"]);
        Assert.IsFalse(stats.ContainsKey("bad"));
    }

    [TestMethod]
    public void MoveSteps_DeleteTheSourceOnlyAfterTheDestinationWrite()
    {
        // The write sets t1 in sharedTasks under p1, and its Then is a delete of t1 from tasks
        // flagged AfterMove.
        SyncOp Move()
        {
            var write = new SyncOp("sharedTasks", "t1", SyncOpType.Set, Data("""{"id":"t1","title":"Moved"}"""), "p1");
            var delete = SyncOp.ForDelete("tasks", "t1");
            delete.AfterMove = true;
            write.Then = delete;
            // The move goes through the ops wire format, as the outbox and the server read it.
            return JsonSerializer.Deserialize<SyncOp>(JsonSerializer.Serialize(write, SyncJson.Options), SyncJson.Options)!;
        }

        // The destination refused: nothing happens, the task stays where it was.
        var refusedWrite = StoreWith("tasks", "t1", """{"id":"t1","title":"Moved"}""");
        // The predicate returns true to allow a step; the write carries SharedProjectId p1, so it
        // is refused and returned, and the chained delete is never reached.
        var refused = refusedWrite.Apply(Move(), step => step.SharedProjectId is null);
        Assert.AreEqual("sharedTasks", refused!.Collection);
        Assert.IsNotNull(refusedWrite.Get("tasks", "t1"));
        Assert.IsNull(refusedWrite.Get("sharedTasks", "t1", "p1"));

        // The source delete refused: the task is in both places, never in neither.
        var refusedDelete = StoreWith("tasks", "t1", """{"id":"t1","title":"Moved"}""");
        // Allowing only steps not flagged AfterMove lets the write through but refuses the delete,
        // and Apply returns that delete.
        Assert.IsTrue(refusedDelete.Apply(Move(), step => !step.AfterMove)!.AfterMove);
        Assert.IsNotNull(refusedDelete.Get("tasks", "t1"));
        Assert.IsNotNull(refusedDelete.Get("sharedTasks", "t1", "p1"));

        // Both allowed: moved, and the saved store reads back the same.
        var moved = StoreWith("tasks", "t1", """{"id":"t1","title":"Moved"}""");
        // With no predicate every step runs and Apply returns null; ToJson then FromJson must
        // reproduce the moved state.
        Assert.IsNull(moved.Apply(Move()));
        var reloaded = DocumentStore.FromJson(JsonNode.Parse(moved.ToJson().ToJsonString())!.AsObject());
        Assert.IsNull(reloaded.Get("tasks", "t1"));
        Assert.AreEqual("Moved", (string?)reloaded.Get("sharedTasks", "t1", "p1")!["title"]);
    }

    /// <summary>
    /// An op built without data throws exactly ArgumentException instead of being ignored.
    /// </summary>
    [TestMethod]
    public void AnOpWhoseDataIsNotAnObjectIsRefused()
        => Assert.ThrowsExactly<ArgumentException>(() => new DocumentStore().Apply(new SyncOp("tasks", "t1", SyncOpType.Merge)));
}
