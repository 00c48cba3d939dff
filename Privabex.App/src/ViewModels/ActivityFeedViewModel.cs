/*
 * Keeps a shared project's activity events as a newest-first observable list plus day-grouped
 * rows, and rebuilds both whenever the data service publishes a snapshot or the time format
 * changes. Both events post Refresh to the UI dispatcher. LogAsync records new events under the
 * same project id, and Dispose detaches the handlers.
 */
using System.Collections.ObjectModel;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>Drives a shared project's activity feed and records its own changes.</summary>
public sealed class ActivityFeedViewModel : ViewModelBase, IDisposable
{
    private readonly PrivabexDataService _data;
    private readonly ActivityService _activity;
    private readonly string _sharedProjectId;
    private IReadOnlyList<ActivityFeed.Day> _days = Array.Empty<ActivityFeed.Day>();

    public ActivityFeedViewModel(PrivabexDataService data, ActivityService activity, string sharedProjectId)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _activity = activity ?? throw new ArgumentNullException(nameof(activity));
        _sharedProjectId = sharedProjectId ?? throw new ArgumentNullException(nameof(sharedProjectId));

        Events = new ObservableCollection<ActivityEvent>();
        _data.SnapshotUpdated += OnSnapshotUpdated;
        // The time format change reuses the snapshot handler, so rows are rebuilt with the new 12-
        // or 24-hour setting.
        TimeFormatting.FormatChanged += OnSnapshotUpdated;
        // Fills Events and Days before the first binding; Changed has no subscribers yet at this
        // point.
        Refresh();
    }

    public string Title => "Activity";

    public ObservableCollection<ActivityEvent> Events { get; }

    public IReadOnlyList<ActivityFeed.Day> Days
    {
        get => _days;
        // IsEmpty is computed from _days, so it is raised together with Days.
        private set { _days = value; OnPropertyChanged(nameof(Days)); OnPropertyChanged(nameof(IsEmpty)); }
    }

    public bool IsEmpty => _days.Count == 0;

    public string EmptyTitle => "No activity yet";

    public string EmptyMessage => "Activity will appear here when members make changes.";

    /// <summary>Raised after the feed refreshes, so the drawer can animate its rows.</summary>
    public event Action? Changed;

    public void Refresh()
    {
        // An unknown project id or a null Activity list gives an empty feed, so IsEmpty becomes
        // true.
        var events = _data.SharedProjects
                         .FirstOrDefault(p => p.Id == _sharedProjectId)?.Activity
                     ?? new List<ActivityEvent>();

        // Keep the newest-first event list the view binds to, and build grouped/humanised rows on top.
        var ordered = events.OrderByDescending(e => e.CreatedAt).ToList();
        Events.Clear();
        foreach (var e in ordered)
            Events.Add(e);

        Days = ActivityFeed.Build(ordered, DateTime.Today, TimeFormatting.Use24Hour);
        // Exceptions from a subscriber are discarded, so Events and Days stay updated even if one
        // fails.
        try { Changed?.Invoke(); } catch { }
    }

    public Task LogAsync(ActivityEventType type, string? targetId = null, string? targetName = null,
        Dictionary<string, string>? details = null)
        => _activity.LogAsync(_sharedProjectId, type, targetId, targetName, details);

    /// <summary>
    /// Refresh runs on the UI dispatcher because it changes the bound collection.
    /// </summary>
    private void OnSnapshotUpdated() => UiDispatcher.Post(Refresh);

    public void Dispose()
    {
        // TimeFormatting.FormatChanged is static, so it keeps this instance reachable until it is
        // unsubscribed.
        _data.SnapshotUpdated -= OnSnapshotUpdated;
        TimeFormatting.FormatChanged -= OnSnapshotUpdated;
    }
}
