namespace Privabex.App.Services;

using Privabex.Sync.Models;

/// <summary>
/// Resolves where a shared copy's tree lives in the caller's vault, and which of the
/// visible copies of one tree `Id` is authoritative for display.
///
/// `TargetTree` maps a copy's `ProjectId` back to a local tree: a matching shared
/// `TreeRef` first (`SharedProjectId ?? Id`), else a matching name in `snapshotTrees`,
/// so a tree that is no longer in the reference list still resolves to the tree
/// imported under that name. `CanonicalIndex` and `Prefer` apply one comparison
/// ladder over principal-visible copies.
/// </summary>
public static class TaskTreeResolver {
  public readonly record struct TreeRef(
    string Id,
    bool IsShared,
    string? SharedProjectId);

  /// `projectId` is required; `refs` is the caller's whole principal-visible reference list.
  public static string? TargetTree(string? projectId, IEnumerable<TreeRef> refs,
      IEnumerable<string>? snapshotTrees = null) {
    // Blank or whitespace ids resolve to nothing, even if a ref or snapshot entry is blank too.
    if (string.IsNullOrWhiteSpace(projectId)) return null;
    foreach (var r in refs)
      if (string.Equals(r.Id, projectId, StringComparison.Ordinal)) {
        // A matching but non-shared ref ends the ref search and falls through to the snapshot
        // names instead of returning its Id.
        if (!r.IsShared) break;
        // An empty or null SharedProjectId falls back to the ref's own Id.
        return string.IsNullOrEmpty(r.SharedProjectId) ? r.Id : r.SharedProjectId!;
      }
    if (snapshotTrees is not null)
      foreach (var t in snapshotTrees)
        if (string.Equals(t, projectId, StringComparison.Ordinal)) return t;
    return null;
  }

  public readonly record struct Copy(
    string? Tree,
    bool HasTitle,
    bool IsDeleted,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? CompletedAt,
    DateTimeOffset CreatedAt,
    string? ProjectId);

  /// Never selects a titleless placeholder; otherwise applies Prefer's ladder,
  /// keeping the first canonical maximum.
  public static int CanonicalIndex(IReadOnlyList<Copy> copies) {
    var canonical = -1;
    for (var k = 0; k < copies.Count; k++) {
      if (!copies[k].HasTitle) continue;
      // Prefer returns false on a full tie, so the earliest of equal copies is kept.
      if (canonical < 0 || Prefer(copies[k], copies[canonical])) canonical = k;
    }
    return canonical;
  }

  public static bool Prefer(Copy candidate, Copy existing) {
    // A live copy always wins over a deleted one, whatever its timestamps.
    if (candidate.IsDeleted != existing.IsDeleted) return !candidate.IsDeleted;
    var candidateUntagged = candidate.Tree is not null;
    var existingUntagged = existing.Tree is not null;
    // A copy with a non-null Tree beats one with a null Tree.
    if (candidateUntagged != existingUntagged) return candidateUntagged;
    if (candidate.UpdatedAt != existing.UpdatedAt) return candidate.UpdatedAt > existing.UpdatedAt;
    if (candidate.CompletedAt != existing.CompletedAt)
      return (candidate.CompletedAt ?? DateTimeOffset.MinValue) > (existing.CompletedAt ?? DateTimeOffset.MinValue);
    if (candidate.CreatedAt != existing.CreatedAt) return candidate.CreatedAt > existing.CreatedAt;
    // When everything else ties, only a copy with a ProjectId beats one without. Otherwise the
    // existing copy stays.
    return !string.IsNullOrEmpty(candidate.ProjectId) && string.IsNullOrEmpty(existing.ProjectId);
  }
}
