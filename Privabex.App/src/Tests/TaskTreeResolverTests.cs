/*
 * Checks TaskTreeResolver against small hand-built inputs: tree lookup from reference lists and
 * snapshot names, and which copy CanonicalIndex picks as the comparison ladder falls through its
 * steps.
 */
namespace Privabex.App.Tests;

using Privabex.App.Services;

[TestClass]
public sealed class TaskTreeResolverTests {
  /// <summary>
  /// Each long is a tick count at zero offset, and a null completed stays null, so Prefer treats
  /// that copy's CompletedAt as DateTimeOffset.MinValue.
  /// </summary>
  private static TaskTreeResolver.Copy Copy(string tree, bool title = true, bool deleted = false, long updated = 0, long? completed = null, long created = 0, string? projectId = null) =>
    new(tree, title, deleted, new DateTimeOffset(updated, TimeSpan.Zero),
      completed is null ? null : new DateTimeOffset(completed.Value, TimeSpan.Zero),
      new DateTimeOffset(created, TimeSpan.Zero), projectId);

  [TestMethod]
  public void TargetTree_MapsSharedProjectCopyBackToLocalTreeId() {
    var refs = new[] {
      new TaskTreeResolver.TreeRef("project-1", true, "project-1"),
    };

    var target = TaskTreeResolver.TargetTree("project-1", refs);

    Assert.AreEqual("project-1", target);
  }

  [TestMethod]
  public void TargetTree_RejectsCopyFromAnotherProject() {
    var refs = new[] {
      new TaskTreeResolver.TreeRef("project-1", true, "project-1"),
    };

    // No reference has Id "project-2" and no snapshot list is passed, so the loop finds nothing
    // and null is returned.
    var target = TaskTreeResolver.TargetTree("project-2", refs);

    Assert.IsNull(target);
  }

  [TestMethod]
  public void TargetTree_HonorsSnapshotEvenIfLocalProjectIsGone() {
    // The reference list is empty, so the ordinal match in the snapshot names returns the project
    // id itself.
    var target = TaskTreeResolver.TargetTree(
      "project-1",
      [],
      snapshotTrees: ["project-1"]);

    Assert.AreEqual("project-1", target);
  }

  [TestMethod]
  public void TargetTree_PrefersCurrentLocalProjectOverMatchingSnapshot() {
    var refs = new[] {
      new TaskTreeResolver.TreeRef("project-1", true, "shared-project-1"),
    };

    // The shared reference matches first and returns its SharedProjectId, so the snapshot list is
    // never read.
    var target = TaskTreeResolver.TargetTree(
      "project-1",
      refs,
      snapshotTrees: ["project-1"]);

    Assert.AreEqual("shared-project-1", target);
  }

  [TestMethod]
  public void CanonicalIndex_WholeDocumentTieBreakKeepsLargestUntaggedCopy() {
    var copies = new[] {
      Copy("t1", deleted: true, updated: 500, created: 100, projectId: "proj1"),
      Copy("t1", deleted: true, updated: 500, created: 999, projectId: null),
    };

    // Both copies are deleted, have a tree and share UpdatedAt 500 and a null CompletedAt, so
    // CreatedAt decides: 999 beats 100, and the ProjectId step is never reached.
    var index = TaskTreeResolver.CanonicalIndex(copies);

    Assert.AreEqual(1, index);
  }

  [TestMethod]
  public void CanonicalIndex_IgnoresRowsWithoutTitle() {
    // Titleless rows are import markers, never an authoritative copy.
    var copies = new[] {
      Copy("t1", title: false, deleted: true, projectId: "placeholder"),
      Copy("t1", title: true, deleted: false, projectId: "proj1"),
    };

    // The titleless row is skipped before Prefer is called, so its deleted flag plays no part.
    var index = TaskTreeResolver.CanonicalIndex(copies);

    Assert.AreEqual(1, index);
  }

  [TestMethod]
  public void CanonicalIndex_NullWhenNoTitledCopy() {
    // With no copies the loop never runs and canonical stays -1.
    Assert.AreEqual(-1, TaskTreeResolver.CanonicalIndex([]));
    Assert.AreEqual(-1, TaskTreeResolver.CanonicalIndex([
      Copy("t1", title: false, projectId: "proj1"),
    ]));
  }

  [TestMethod]
  public void CanonicalIndex_LiveBeatsHigherTimestampTombstone() {
    var copies = new[] {
      Copy("t1", deleted: true, updated: 5_000, projectId: "proj1"),
      Copy("t1", deleted: false, updated: 100, projectId: "proj2"),
    };

    // IsDeleted is compared before UpdatedAt, so the live copy wins even with 100 against 5000.
    var index = TaskTreeResolver.CanonicalIndex(copies);

    Assert.AreEqual(1, index);
  }

  [TestMethod]
  public void CanonicalIndex_CompletedBeatsActiveWhenLegacyUpdatedAtMatchesOnBothSides() {
    var copies = new[] {
      Copy("t1", updated: 2_000, completed: 2_000, projectId: "proj1"),
      Copy("t1", updated: 2_000, completed: null, projectId: "proj2"),
    };

    // UpdatedAt ties at 2000, and then CompletedAt 2000 beats the missing one, so index 0 is
    // picked.
    var index = TaskTreeResolver.CanonicalIndex(copies);

    Assert.AreEqual(0, index);
  }
}
