using Privabex.App.Logging;
using Privabex.Sync;
using Privabex.Sync.Models;

namespace Privabex.App.Services.Reminders;

/// <summary>
/// The thing that turns "the planner produced a plan" into notifications on the device.
///
/// Runs are started from several places at once:
///
///	- the app's data service, when the sync snapshot or the sync status moves
///	    (<see cref="Bind"/> → <see cref="PrivabexDataService.SnapshotUpdated"/>);
///	- an explicit run (<see cref="RunNowAsync"/>), which is the same run as every other;
///	- any caller of <see cref="Trigger"/>, coalesced into one run.
///
///	<para>
///	Never act on a thin cache. A run with no trustworthy cache leaves the posted reminders
///	alone. With the master switch off the run applies an empty plan, which clears everything.
///	</para>
///
///	<para>
///	Everything the platform side posts is computed here; the sink only applies the plan.
///	</para>
/// </summary>
public sealed class ReminderCoordinator : IDisposable
{
	public const string ActionComplete = "complete";
	public const string ActionSnooze = "snooze";
	public const string ActionOpen = "open";

	private readonly IReminderSink _sink;
	private readonly NotificationSwitch _device;
	private readonly Func<DateTimeOffset> _clock;
	private readonly Func<TimeZoneInfo> _zone;
	private readonly TimeSpan _debounce;
	private readonly TimeSpan _actionWait;
	private readonly Func<Action, Task> _onUi;
	private readonly Action<string, IDictionary<string, object?>>? _track;
	private readonly bool _armMidnight;
	private readonly Func<bool>? _isStartingUp;
	private PrivabexDataService? _data;
	private TaskService? _tasks;
	private bool _trusted;
	private string? _plannedFor;
	private string? _snoozesRestoredFor;
	private int _epoch;
	private bool _dirty;
	private bool _loopRunning;
	private bool _disposed;
	private System.Threading.Timer? _midnight;
	private DateTimeOffset? _nextWakeAt;
	private ReminderPlan? _lastPlan;
	private readonly object _gate = new();
	private readonly SemaphoreSlim _runGate = new(1, 1);
	private readonly List<ReminderSnooze> _snoozes = [];

	public ReminderCoordinator(
		IReminderSink sink,
		NotificationSwitch device,
		Func<DateTimeOffset>? clock = null,
		Func<TimeZoneInfo>? zone = null,
		TimeSpan? debounce = null,
		Func<Action, Task>? onUiThread = null,
		Action<string, IDictionary<string, object?>>? track = null,
		bool armMidnightTimer = true,
		TimeSpan? actionWait = null,
		Func<bool>? isStartingUp = null)
	{
		_sink = sink ?? throw new ArgumentNullException(nameof(sink));
		_device = device ?? throw new ArgumentNullException(nameof(device));
		_clock = clock ?? (() => DateTimeOffset.Now);
		_zone = zone ?? (() => TimeZoneInfo.Local);
		_debounce = debounce ?? DefaultDebounce;
		_actionWait = actionWait ?? DefaultActionWait;
		_onUi = onUiThread ?? UiDispatcher.InvokeAsync;
		_track = track;
		_armMidnight = armMidnightTimer;
		_isStartingUp = isStartingUp;

		_device.Changed += OnDeviceChanged;
		TimeFormatting.FormatChanged += OnTimeFormatChanged;
	}

	/// <summary>How long planner triggers are coalesced before one run (a burst of snapshot
	/// changes is one re-plan, not one per change).</summary>
	public static readonly TimeSpan DefaultDebounce = TimeSpan.FromSeconds(1);

	/// <summary>How long a notification action waits for the saved account to open before it
	/// concludes there is no account.</summary>
	public static readonly TimeSpan DefaultActionWait = TimeSpan.FromSeconds(30);

	// ------------------------------------------------------------------ events

	/// <summary>Fires after every applied plan, on the UI thread. Readers can also use
	/// <see cref="LastPlan"/>.</summary>
	public event Action<ReminderPlan>? Planned;

	/// <summary>
	/// A notification action asked the app to open a task (or, with no task, the app itself).
	/// The host decides what "open" means. Raised on no particular thread; hosts hop to the UI
	/// thread themselves.
	/// </summary>
	public event Action<ReminderOpenRequest>? OpenRequested;

	/// <summary>
	/// The app should come to the front without opening a specific task (a notification
	/// action whose account is not the one open). May fire on a platform thread.
	/// </summary>
	public event Action? ShowAppRequested;

	// ------------------------------------------------------------------ state

	/// <summary>The last plan that was allowed to act, or null before the first one.</summary>
	public ReminderPlan? LastPlan
	{
		get { lock (_gate) return _lastPlan; }
	}

	/// <summary>When the next unattended re-plan is due, or null.</summary>
	public DateTimeOffset? NextWakeAt
	{
		get { lock (_gate) return _nextWakeAt; }
	}

	/// <summary>The master switch this coordinator obeys.</summary>
	public NotificationSwitch Device => _device;

	// ------------------------------------------------------------------ wiring

	/// <summary>Attach to the app's data service (replacing any previous one) and run.</summary>
	public void Bind(PrivabexDataService? data, TaskService? tasks)
	{
		lock (_gate)
		{
			if (_data is not null)
			{
				_data.SnapshotUpdated -= OnSnapshotUpdated;
				_data.SyncStatusChanged -= OnSyncStatusChanged;
			}

			_data = data;
			_tasks = tasks;
			_trusted = false;
			if (data is not null)
			{
				data.SnapshotUpdated += OnSnapshotUpdated;
				data.SyncStatusChanged += OnSyncStatusChanged;
			}
		}

		if (data is not null)
			Trigger("bind");
	}

	/// <summary>
	/// The saved account is gone (the user logged out): take everything away and forget what
	/// was planned, so signing in again starts from an empty plan.
	/// </summary>
	public void AccountEnded()
	{
		lock (_gate)
		{
			_epoch++;
			_plannedFor = null;
			_snoozesRestoredFor = null;
			_snoozes.Clear();
			_trusted = false;
			_lastPlan = null;
		}

		try
		{
			_sink.ClearAll();
		}
		catch (Exception ex)
		{
			AppLog.Warn("reminders", "Clearing notifications on an account change failed.", ex);
		}
	}

	// ------------------------------------------------------------------ triggering

	/// <summary>Coalesce a re-plan. Safe from any thread; cheap when nothing would change.</summary>
	public void Trigger(string reason)
	{
		lock (_gate)
		{
			if (_disposed)
				return;
			_dirty = true;
			if (_loopRunning)
				return;
			_loopRunning = true;
		}

		// Only the caller that flips _loopRunning starts a loop; later triggers just set _dirty,
		// and the running loop picks them up after its debounce, so a burst gives one run.
		_ = Task.Run(RunLoopAsync);
	}

	/// <summary>
	/// The wall clock or the zone changed: clear the cached zone data and re-plan, which also
	/// re-arms the next unattended wake.
	/// </summary>
	public void TimeChanged()
	{
		try
		{
			TimeZoneInfo.ClearCachedData();
		}
		catch
		{
			// an implementation without a settable cache is fine to ignore
		}

		Trigger("time-changed");
	}

	/// <summary>
	/// One re-plan, right now, and wait for it to finish. It is <em>the same run</em> as the
	/// one <see cref="Trigger"/> starts.
	/// </summary>
	public Task RunNowAsync() => RunOnceAsync();

	/// <summary>
	/// Resolves once the planner has nothing pending: the debounce loop has drained and no
	/// run is in flight.
	/// </summary>
	internal async Task WhenIdleAsync()
	{
		while (true)
		{
			lock (_gate)
			{
				if (!_loopRunning && !_dirty)
					break;
			}

			await Task.Delay(10).ConfigureAwait(false);
		}

		await _runGate.WaitAsync().ConfigureAwait(false);
		_runGate.Release();
	}

	private async Task RunLoopAsync()
	{
		try
		{
			if (_debounce > TimeSpan.Zero)
				await Task.Delay(_debounce).ConfigureAwait(false);

			while (true)
			{
				lock (_gate)
				{
					// _dirty is cleared under the lock before the run, so a trigger arriving
					// mid-run sets it again and costs exactly one more pass instead of being lost.
					if (!_dirty || _disposed)
					{
						_loopRunning = false;
						return;
					}

					_dirty = false;
				}

				await RunOnceAsync().ConfigureAwait(false);
			}
		}
		catch (Exception ex)
		{
			AppLog.Warn("reminders", "The reminder planner loop faulted.", ex);
			// Without this reset a faulted loop would leave _loopRunning true and every later
			// Trigger would return early, so nothing would ever re-plan again.
			lock (_gate)
				_loopRunning = false;
		}
	}

	/// <summary>
	/// One planner run. With the master switch off it applies an empty plan; without a
	/// trustworthy cache it *leaves the posted reminders alone* — taking away what a person
	/// was just shown because a sync stream stuttered is exactly what this must not do.
	/// </summary>
	private async Task RunOnceAsync()
	{
		// Serialises runs from the loop and from RunNowAsync, so two plans for the same account
		// are never computed and applied at once.
		await _runGate.WaitAsync().ConfigureAwait(false);
		try
		{
			PrivabexDataService? data;
			int epoch;
			string? plannedFor;
			lock (_gate)
			{
				if (_disposed)
					return;
				data = _data;
				// The epoch is captured before planning; AccountEnded bumps it, and the UI-thread
				// step drops any plan whose epoch no longer matches.
				epoch = _epoch;
				plannedFor = _plannedFor;
			}

			if (data is null)
				return;

			string? account = data.CallerUid;
			if (plannedFor is not null && !string.Equals(plannedFor, account, StringComparison.Ordinal))
			{
				// The last plan belongs to another account: clear what it posted before
				// planning anything for this one.
				await _onUi(AccountEnded).ConfigureAwait(false);
				// Re-read the epoch after our own AccountEnded bumped it, or this run's plan would
				// be dropped as stale.
				lock (_gate)
					epoch = _epoch;
			}

			// An empty or null caller means no signed-in account; this returns before anything is
			// planned or applied.
			if (string.IsNullOrEmpty(account))
				return;

			DateTimeOffset now = _clock();
			ReminderPlan plan;
			if (!_device.IsOn)
			{
				// The device's answer is "no": the empty plan, so the sink clears everything
				// it posted.
				plan = new ReminderPlan { Now = now, DeviceOff = true };
			}
			else
			{
				// Only the switch-on path checks trust: the switch-off plan clears everything and
				// needs nothing from the cache.
				if (!IsTrustworthy(data))
				{
					// No read yet, or a live-cache read that did not move. Do not act on it.
					return;
				}

				List<ReminderSnooze> snoozes = SnoozesFor(account);
				plan = ReminderPlanner.Plan(BuildInput(data, account, now, snoozes));
				// Snoozes the planner dropped are forgotten here, so the in-memory list only holds
				// ones the plan still schedules.
				ForgetDroppedSnoozes(snoozes, plan.Snoozes);
			}

			await _onUi(() =>
			{
				// Re-check on the UI thread: the account can have ended while this waited.
				if (!string.Equals(data.CallerUid, account, StringComparison.Ordinal))
					return;
				lock (_gate)
				{
					if (_disposed || epoch != _epoch)
						return;
					_plannedFor = account;
					_lastPlan = plan;
				}

				_sink.Apply(plan, account);
				try { Planned?.Invoke(plan); } catch { /* a UI surface's problem */ }
			}).ConfigureAwait(false);

			// Armed even when the UI step dropped the plan, so an unattended wake still comes and
			// retries.
			ArmWake(now, plan);
		}
		catch (Exception ex)
		{
			AppLog.Warn("reminders", "A reminder planner run failed; what is pending stays as it is.", ex);
		}
		finally
		{
			_runGate.Release();
		}
	}

	/// <summary>True when the cache can be acted on: a live cache this process has seen
	/// online, or saved content from before.</summary>
	private bool IsTrustworthy(PrivabexDataService data)
	{
		SyncStatus status = data.SyncStatus;
		if (status.Connection == SyncConnection.Online)
		{
			// The cache just came up live.
			lock (_gate)
				_trusted = true;
		}

		lock (_gate)
		{
			// Saved content from an earlier session counts as trustworthy even before the live
			// stream is online.
			return _trusted || status.HasSavedContent;
		}
	}

	private List<ReminderSnooze> SnoozesFor(string account)
	{
		bool firstWindow;
		lock (_gate)
		{
			// Snoozes are read back from the sink once per account; later runs use only the
			// in-memory list.
			firstWindow = !string.Equals(_snoozesRestoredFor, account, StringComparison.Ordinal);
			_snoozesRestoredFor = account;
		}

		if (firstWindow)
		{
			IReadOnlyList<ReminderSnooze> standing = [];
			try
			{
				standing = _sink.RestoreSnoozes(account);
			}
			catch (Exception ex)
			{
				AppLog.Warn("reminders", "Could not read back the snoozes kept by the system.", ex);
			}

			lock (_gate)
			{
				foreach (ReminderSnooze snooze in standing)
				{
					// Deduplicated by task id, so a snooze already held in memory wins over the
					// one restored from the system.
					if (!_snoozes.Any(s => s.TaskId == snooze.TaskId))
						_snoozes.Add(snooze);
				}
			}
		}

		lock (_gate)
		{
			return [.. _snoozes];
		}
	}

	/// <summary>Drop, from the coordinator's own memory, any snooze the planner no longer
	/// schedules (the task changed, completed, the time passed). The sink applies the plan's
	/// snooze list itself; this keeps the in-memory accounting from growing without bound.</summary>
	private void ForgetDroppedSnoozes(List<ReminderSnooze> planned, IReadOnlyList<ReminderSnooze> standing)
	{
		lock (_gate)
		{
			foreach (ReminderSnooze snooze in planned)
			{
				// A snooze stands only if the plan kept the same task, fire time and until; any
				// change counts as dropped.
				bool stillStanding = standing.Any(s => s.TaskId == snooze.TaskId && s.FireAtMs == snooze.FireAtMs && s.Until == snooze.Until);
				if (!stillStanding)
					_snoozes.Remove(snooze);
			}
		}
	}

	/// <summary>
	/// Build the planner's input for one account: its own tasks plus every shared project
	/// the data service holds for it, with that project's permissions, and the account's
	/// projects (deleted ones too).
	/// </summary>
	private ReminderPlanInput BuildInput(PrivabexDataService data, string account, DateTimeOffset now, IReadOnlyList<ReminderSnooze> snoozes)
	{
		// The null tree argument stands for the account's own tasks; every shared project follows
		// as its own tree.
		List<ReminderTree> trees = new() { new ReminderTree { Tasks = data.TasksInTree(null) } };
		foreach (SharedProject? shared in data.SharedProjects)
		{
			trees.Add(new ReminderTree
			{
				SharedProjectId = shared.Id,
				Tasks = shared.Tasks,
				Permissions = shared.Permissions,
				Name = shared.EffectiveName,
				IsInbox = shared.IsSharedInbox || MetaFlag(shared, "isSharedInbox") || MetaFlag(shared, "isPersonalInbox"),
				IsDeleted = MetaFlag(shared, "isDeleted")
			});
		}

		List<ReminderProject> projects = [];
		foreach (Project project in data.Projects)
			projects.Add(ToProject(project));
		foreach (Project project in data.DeletedProjects)
			projects.Add(ToProject(project));

		return new ReminderPlanInput
		{
			Trees = trees,
			Projects = projects,
			PersonIds = data.CallerUids,
			AccountId = account,
			DeviceOn = true,
			Settings = ReminderSettings.From(data.SyncedSettings),
			Snoozes = snoozes,
			Now = now,
			TimeZone = _zone(),
			Use24Hour = TimeFormatting.Use24Hour,
			Limits = _sink.Limits
		};
	}

	private static ReminderProject ToProject(Project project) =>
		new(project.Id, project.Name, project.IsDeleted, project.HideFromToday, project.IsSharedInbox || project.IsPersonalInbox);

	private static bool MetaFlag(SharedProject shared, string key) =>
		shared.Meta is not null
		&& shared.Meta.TryGetValue(key, out System.Text.Json.JsonElement value)
		&& value.ValueKind == System.Text.Json.JsonValueKind.True;

	// ------------------------------------------------------------------ unattended wake

	/// <summary>
	/// When the next unattended re-plan is due: the plan's next badge change, if it lies
	/// after now and before the next local midnight; otherwise two seconds past that midnight.
	/// </summary>
	internal static DateTimeOffset WakeAt(DateTimeOffset now, TimeZoneInfo zone, ReminderPlan plan)
	{
		DateTime day = ReminderPlanner.LocalDay(now, zone);
		// Two seconds past local midnight, so the wake lands on the new day rather than on the
		// boundary itself. With a zone of UTC+2 and now 15:00 local, this is 00:00:02 local
		// tomorrow, 22:00:02 UTC today.
		DateTimeOffset midnight = ReminderPlanner.LocalToInstant(day.AddDays(1), 0, 0, zone) + TimeSpan.FromSeconds(2);
		DateTimeOffset? badgeChange = plan.NextBadgeChangeAt;
		// A badge change that is already past, or falls at or after midnight, is replaced by the
		// midnight wake.
		return badgeChange is { } at && at > now && at < midnight ? at : midnight;
	}

	/// <summary>Re-plan now. Safe from any thread.</summary>
	internal void Wake() => Trigger("wake");

	private void ArmWake(DateTimeOffset now, ReminderPlan plan)
	{
		try
		{
			DateTimeOffset at = WakeAt(now, _zone(), plan);
			TimeSpan due = at - now;
			// A due time under one second is raised to one second, so a badge change that is
			// already due cannot re-arm the timer for an immediate fire.
			if (due < TimeSpan.FromSeconds(1))
				due = TimeSpan.FromSeconds(1);

			lock (_gate)
			{
				if (_disposed)
					return;

				_nextWakeAt = at;
				if (!_armMidnight)
					return;

				if (_midnight is null)
				{
					// Created once and only re-pointed with Change afterwards; the infinite period
					// makes each arming fire a single time.
					_midnight = new System.Threading.Timer(_ => Wake(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
				}

				_midnight.Change(due, Timeout.InfiniteTimeSpan);
			}
		}
		catch (Exception ex)
		{
			AppLog.Warn("reminders", "Could not arm the next re-plan.", ex);
		}
	}

	// ------------------------------------------------------------------ sources of change

	private void OnSnapshotUpdated() => Trigger("snapshot");

	private void OnSyncStatusChanged(SyncStatus status)
	{
		lock (_gate)
		{
			if (status.Connection == SyncConnection.Online)
				_trusted = true;
			else if (status.Connection == SyncConnection.Offline)
				_trusted = false;
		}

		Trigger("sync-status");
	}

	private void OnDeviceChanged() => Trigger("device");

	private void OnTimeFormatChanged() => Trigger("time-format");

	// ------------------------------------------------------------------ notification actions

	/// <summary>
	/// A notification body was tapped, or an action button was used. The payload's account
	/// must be the signed-in caller; a completion checks the live task and the sharing
	/// permission again before it lands, and a snooze is kept on <em>this device</em> only.
	///
	/// Returns what happened: <see cref="ReminderActionResult.Gone"/> when the task or the
	/// reminder no longer stands — the stale notification is removed.
	/// </summary>
	public async Task<ReminderActionResult> HandleAsync(ReminderPayload payload, string action)
	{
		ArgumentNullException.ThrowIfNull(payload);

		// Any unknown action string, including null, is treated as open, so only the two named
		// buttons can change a task.
		action = action switch
		{
			ActionComplete => ActionComplete,
			ActionSnooze => ActionSnooze,
			_ => ActionOpen
		};

		string kind = payload.Kind == ReminderKind.Daily ? "daily" : "task";
		ReminderActionResult result;
		try
		{
			// The context is kept (ConfigureAwait true) because the events raised afterwards may
			// be handled by UI hosts.
			result = await HandleCoreAsync(payload, action).ConfigureAwait(true);
		}
		catch (Exception ex)
		{
			AppLog.Warn("reminders", $"Handling '{action}' from a notification failed.", ex);
			result = ReminderActionResult.Failed;
		}

		Track(kind, action, result);
		return result;
	}

	private async Task<ReminderActionResult> HandleCoreAsync(ReminderPayload payload, string action)
	{
		(PrivabexDataService? data, bool correctData) = await WaitForAccountAsync()
			.ConfigureAwait(true);
		string? caller = data?.CallerUid;
		// The payload's own recipient must be the current caller; otherwise only the app
		// is shown.
		if (data is null || !correctData || string.IsNullOrEmpty(caller) || !string.Equals(payload.AccountId, caller, StringComparison.Ordinal))
		{
			// An action for a different or absent account only brings the app forward; it never
			// opens or changes a task.
			RaiseShowApp();
			return ReminderActionResult.Failed;
		}

		if (payload.Kind == ReminderKind.Daily || string.IsNullOrEmpty(payload.TaskId))
		{
			// The daily reminder is "come look at today": open the app, not a task.
			RaiseOpen(new ReminderOpenRequest(null, false));
			return ReminderActionResult.Done;
		}

		string taskId = payload.TaskId;
		TaskLocation? location = data.LocateTask(taskId);
		// A deleted task is treated like a missing one.
		TLTask? live = location is { Task.IsDeleted: false } ? location.Task : null;

		if (action == ActionOpen)
		{
			if (live is null)
			{
				// Open on a gone task still opens the app (null task, gone flag) so the tap is not
				// silent.
				RaiseOpen(new ReminderOpenRequest(null, true));
				return ReminderActionResult.Gone;
			}

			RaiseOpen(new ReminderOpenRequest(live, false));
			return ReminderActionResult.Done;
		}

		// The planner is rerun without snoozes; a notification whose task, time or rule has since
		// changed no longer matches and is treated as gone.
		bool stillStanding = live is not null
			&& !live.IsCompleted
			&& StillReminds(data, caller, taskId, payload.FireAtMs);

		// Whatever else happens, the notification that was acted on must not remain in the
		// shade.
		SafeRemoveDelivered(taskId);
		if (!stillStanding)
		{
			DropSnooze(taskId);
			Trigger("action-gone");
			return ReminderActionResult.Gone;
		}

		if (action == ActionSnooze)
		{
			DateTimeOffset until = _clock() + ReminderContent.SnoozeLength;
			lock (_gate)
			{
				_snoozes.RemoveAll(s => s.TaskId == taskId);
				// One snooze per task: any earlier snooze for it is replaced. A payload with no
				// tree id is recorded under "personal".
				_snoozes.Add(new ReminderSnooze(taskId, payload.TreeId ?? "personal", until, payload.FireAtMs));
			}

			Trigger(ActionSnooze);
			return ReminderActionResult.Done;
		}

		// Complete — through the task service, and only where the shared project's
		// permissions allow completing.
		TaskService? tasks = _tasks;
		string? sharedProjectId = location!.SharedProjectId;
		// A shared project whose permissions deny completion fails with a notification; a shared
		// project with no permissions returned does not block.
		if (tasks is null || sharedProjectId is not null && data.PermissionsForSharedProject(sharedProjectId) is { CanComplete: false })
		{
			SafeShowCompleteFailed(live!.Title);
			return ReminderActionResult.Failed;
		}

		try
		{
			await tasks.SetCompletedAsync(live!, true).ConfigureAwait(true);
		}
		catch (Exception ex)
		{
			AppLog.Warn("reminders", "Completing a task from its reminder failed.", ex);
			SafeShowCompleteFailed(live!.Title);
			return ReminderActionResult.Failed;
		}

		DropSnooze(taskId);
		Trigger(ActionComplete);
		return ReminderActionResult.Done;
	}

	/// <summary>Whether the planner — rerun now, with the same rules that produced the
	/// notification and without snoozes — still reminds about this exact task at this exact
	/// time.</summary>
	private bool StillReminds(PrivabexDataService data, string account, string taskId, long fireAtMs)
	{
		ReminderPlan plan = ReminderPlanner.Plan(BuildInput(data, account, _clock(), []));
		return plan.ReminderTimes.TryGetValue(taskId, out DateTimeOffset at)
			&& ReminderPlanner.SameMoment(at.ToUnixTimeMilliseconds(), fireAtMs);
	}

	/// <summary>
	/// The data service a notification action is about, and whether it may be acted on.
	/// </summary>
	/// <remarks>
	/// The wait ends with <c>true</c> when a caller is open <em>and</em> the cache is
	/// trustworthy. It ends with <c>false</c> when there is no caller and nothing is still
	/// starting up, or when the wait budget has run out.
	/// </remarks>
	private async Task<(PrivabexDataService? Data, bool Correct)> WaitForAccountAsync()
	{
		DateTime deadline = DateTime.UtcNow + _actionWait;
		while (true)
		{
			PrivabexDataService? data;
			lock (_gate)
			{
				data = _data;
			}

			bool hasCaller = data is not null && !string.IsNullOrEmpty(data.CallerUid);
			// Trustworthy, not just open: a cache that has not answered yet must not be the
			// basis for acting on a task.
			if (hasCaller && IsTrustworthy(data!))
				return (data, true);

			bool startingUp = false;
			try
			{
				startingUp = _isStartingUp?.Invoke() ?? false;
			}
			catch
			{
				// a probe that cannot answer must not strand the wait
			}

			// No caller and nothing starting up means no account will appear, so the wait ends at
			// once instead of using the budget.
			if (!hasCaller && !startingUp)
				return (data, false);

			if (DateTime.UtcNow >= deadline)
				return (data, false);

			// Poll rather than block: what this waits for may be marshalled to this thread.
			await Task.Delay(200).ConfigureAwait(true);
		}
	}

	/// <summary>Forget any snooze kept for the task.</summary>
	private void DropSnooze(string taskId)
	{
		lock (_gate)
			_snoozes.RemoveAll(s => s.TaskId == taskId);
	}

	private void SafeRemoveDelivered(string taskId)
	{
		try
		{
			_sink.RemoveDelivered(taskId);
		}
		catch (Exception ex)
		{
			AppLog.Warn("reminders", "Could not remove a delivered reminder.", ex);
		}
	}

	private void SafeShowCompleteFailed(string title)
	{
		try
		{
			_sink.ShowCompleteFailed(ReminderContent.Title(title));
		}
		catch (Exception ex)
		{
			AppLog.Warn("reminders", "Could not show the 'could not complete' notification.", ex);
		}
	}

	private void RaiseOpen(ReminderOpenRequest request)
	{
		try
		{
			OpenRequested?.Invoke(request);
		}
		catch (Exception ex)
		{
			AppLog.Warn("reminders", "Opening a task from its reminder failed.", ex);
		}
	}

	private void RaiseShowApp()
	{
		try
		{
			ShowAppRequested?.Invoke();
		}
		catch
		{
			// A host that cannot show a window — nothing to do about it.
		}
	}

	private void Track(string kind, string action, ReminderActionResult result)
	{
		if (_track is null)
			return;
		try
		{
			_track("reminder_action", new Dictionary<string, object?>
			{
				["kind"] = kind,
				["action"] = action,
				["result"] = result switch
				{
					ReminderActionResult.Done => "done",
					ReminderActionResult.Gone => "gone",
					_ => "failed"
				}
			});
		}
		catch
		{
			// analytics never touch sync or a reminder
		}
	}

	// ------------------------------------------------------------------ lifecycle

	public void Dispose()
	{
		PrivabexDataService? data;
		System.Threading.Timer? midnight;
		lock (_gate)
		{
			if (_disposed)
				return;
			_disposed = true;
			data = _data;
			_data = null;
			midnight = _midnight;
			_midnight = null;
		}

		// Unsubscribed outside the lock, and a run already in flight sees _disposed and drops its
		// plan.
		if (data is not null)
		{
			data.SnapshotUpdated -= OnSnapshotUpdated;
			data.SyncStatusChanged -= OnSyncStatusChanged;
		}

		_device.Changed -= OnDeviceChanged;
		TimeFormatting.FormatChanged -= OnTimeFormatChanged;
		midnight?.Dispose();
	}
}
