namespace Privabex.App.Services;

using Privabex.Sync.Models;

// Ephemeral, in-memory view state for the Today tab: which active tasks pass a
// filter, in what order. Nothing here is persisted — the view rebuilds from a
// fresh snapshot every time. The defaults leave the Today tab unfiltered, so an
// inactive filter preserves prior behavior.
public sealed class TodayFilter {
  public TodaySort Sort { get; set; }
  public TaskPriority? Priority { get; set; }
  public string? ProjectId { get; set; }
  public string? Search { get; set; }

  // Active means narrowed or reordered. A search term is judged live by the
  // caller (it must not persist into a clear).
  public bool IsActive => Sort != TodaySort.Default || Priority is not null || ProjectId is not null;

  /// <summary>
  /// Search is left as is, matching IsActive, which ignores it.
  /// </summary>
  public void Clear() {
    Sort = TodaySort.Default;
    Priority = null;
    ProjectId = null;
  }
}

// Ephemeral view state for the All tab — its own filter, independent of the
// Today filter. Status and Group are structural axes (which tasks match and
// how results key into sections); priority narrows within the matched set.
public sealed class AllTasksFilter {
  public AllTasksSort Sort { get; set; }
  public TaskPriority? Priority { get; set; }
  public string? ProjectId { get; set; }
  /// <summary>
  /// Starts as an empty string rather than null, unlike TodayFilter.Search.
  /// </summary>
  public string? Search { get; set; } = "";
  public AllTasksStatus Status { get; set; }
  public AllTasksGroup Group { get; set; }

  /// <summary>
  /// Group is not counted, so grouping alone never marks the filter active. Clear leaves Group and
  /// Search as they are.
  /// </summary>
  public bool IsActive => Priority is not null || ProjectId is not null
    || Status != AllTasksStatus.AllDates || Sort != AllTasksSort.Default;

  public void Clear() {
    Sort = AllTasksSort.Default;
    Priority = null;
    ProjectId = null;
    Status = AllTasksStatus.AllDates;
  }
}

// One section of an All-tab group list; `Kind` tells the view what sort of
// section it is.
public sealed record TaskSection(
  string Header,
  TaskSectionKind Kind,
  IReadOnlyList<TLTask> Tasks);

public sealed record AllTasksResult(
  IReadOnlyList<TaskSection> Active,
  IReadOnlyList<TLTask> Completed,
  int ActiveCount,
  int CompletedCount) {
  /// <summary>
  /// For example, 3 and 1 give "3 active · 1 completed".
  /// </summary>
  public string CountLine => $"{ActiveCount} active · {CompletedCount} completed";
  /// <summary>
  /// Judged from the counts, not from the section or list contents.
  /// </summary>
  public bool IsEmpty => ActiveCount == 0 && CompletedCount == 0;
}
