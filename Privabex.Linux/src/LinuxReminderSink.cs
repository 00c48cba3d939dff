using Gio;
using GLib;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.App.Services.Reminders;
using ApplicationInstance = Gtk.Application;

namespace Privabex.Linux;

/// <summary>
/// Delivers reminder notifications through the GTK application, tracks which ones it has shown so
/// it can withdraw them, and keeps a one-minute tick plus an optional precise timer that ask the
/// coordinator to re-plan.
/// </summary>
internal sealed class LinuxReminderSink : IReminderSink, IDisposable
{
    public const string ActionComplete = "reminder-complete";
    public const string ActionSnooze   = "reminder-snooze";
    public const string ActionOpen     = "reminder-open";

    private readonly ApplicationInstance _app;
    private readonly Func<ReminderCoordinator?> _coordinator;
    private readonly LauncherBadge _badge;

    /// <summary>
    /// Maps a task notification id to its task id, so a notice can be withdrawn once that task no
    /// longer has a reminder time in the plan.
    /// </summary>
    private readonly Dictionary<string, string> _shownTaskNotifications = new(StringComparer.Ordinal);
    /// <summary>
    /// Daily-list and "could not complete" ids, which are withdrawn only on a device-off, an
    /// account switch or a full clear.
    /// </summary>
    private readonly HashSet<string> _shownOther = new(StringComparer.Ordinal);
    private uint _timer;
    private uint _tick;
    private string? _lastAccount;
    private string? _zoneId;
    private bool _disposed;
    private readonly string _recordPath;
    /// <summary>
    /// Persisted record of occurrences already delivered, so a restart within the due window does
    /// not show them again.
    /// </summary>
    private readonly ReminderFiring _delivered;

    public LinuxReminderSink(ApplicationInstance app, Func<ReminderCoordinator?> coordinator, LauncherBadge badge, string configDir)
    {
        _app = app;
        _coordinator = coordinator;
        _badge = badge;
        _recordPath = Path.Combine(configDir, "reminders-handled.txt");
        // Loaded before any plan arrives, so the first Apply already knows what was delivered in
        // an earlier run.
        _delivered = ReminderFiring.Load(_recordPath, DateTimeOffset.Now);
        _zoneId = SafeZoneId();
        RegisterActions();
        // Returning true keeps the source repeating. The catch stops one failed tick from escaping
        // the main loop and lets the next minute try again.
        _tick = GLib.Functions.TimeoutAdd(0, SafetyTickMs, () =>
        {
            try { OnSafetyTick(); }
            catch (Exception ex) { AppLog.Warn("reminders", "The reminder tick failed.", ex); }
            return true;
        });
    }

    public ReminderLimits Limits => ReminderLimits.Linux;

    /// <summary>Desktop notification id for a task reminder. Also how the UI
    /// withdraws one the user completed or moved (see <c>RemoveDelivered</c>).</summary>
    public static string TaskNotificationId(string taskId) => "privabex-reminder-" + taskId;

    /// <summary>Desktop notification id for one occurrence of the daily list, so
    /// each of a day's reminders is delivered and withdrawn with its own
    /// identity rather than sharing one.</summary>
    public static string DailyNotificationId(int slot) => $"privabex-daily-{slot}";

    /// <summary>Bound by the UI to its present-Privabex action.</summary>
    public System.Action? PresentApp { get; set; }

    /// <summary>
    /// Runs on every re-plan. Delivering, withdrawing, re-arming the timer and setting the badge
    /// all work from the same plan.Now, so they agree on one instant.
    /// </summary>
    public void Apply(ReminderPlan plan, string accountId)
    {
        if (_disposed) return;
        var now = plan.Now;
        var fired = _delivered;

        // The device is off: hide the notifications ALREADY SHOWING too, not only
        // the ones that would have come next.
        if (plan.DeviceOff)
        {
            WithdrawEverything();
            CancelTimer();
            _badge.Show(0);
            return;
        }

        // While reminders are defined as account-independent, nothing of the
        // previous account's may remain once a different user signs in.
        if (!string.Equals(_lastAccount, accountId, StringComparison.Ordinal))
        {
            // A first sign-in (no previous account) withdraws nothing. Only a switch between two
            // accounts clears the shown notices.
            if (_lastAccount is not null) WithdrawEverything();
            _lastAccount = accountId;
        }

        // Show one now only when it is due, has not been delivered before, and
        // is not silent. Each occurrence is delivered exactly once.
        var changed = false;
        foreach (var item in plan.Items)
        {
            // Badge-only items and items still in the future are skipped here. Future ones wake the
            // app through ArmTimer instead.
            if (item.Kind == ReminderKind.BadgeOnly || item.FireAt > now) continue;
            if (!fired.ShouldFire(item.Identifier, item.FireAt, now)) continue;
            // A silent item still counts as changed and is recorded as fired, so it stays
            // suppressed later even though nothing was shown.
            changed = true;
            if (!item.Silent) Send(item);
        }

        // Withdraw a task's notice when its reminder was removed since.
        foreach (var (id, taskId) in _shownTaskNotifications.ToList())
        {
            if (plan.ReminderTimes.ContainsKey(taskId) == false)
            {
                Withdraw(id);
                _shownTaskNotifications.Remove(id);
            }
        }

        ArmTimer(plan, now);

        _badge.Show(plan.Badge);
        // The record is written only when something fired or Prune dropped old entries, which
        // avoids a disk write every minute.
        if (changed || fired.Prune(now) > 0) fired.Save(_recordPath);
    }

    public void ClearAll()
    {
        WithdrawEverything();
        CancelTimer();
        _delivered.Clear();
        _delivered.Save(_recordPath);
        _lastAccount = null;
        _badge.Clear();
    }

    /// <summary>
    /// Snoozes are never restored on this platform, so this always returns an empty list.
    /// </summary>
    public IReadOnlyList<ReminderSnooze> RestoreSnoozes(string accountId) => [];

    public void RemoveDelivered(string taskId)
    {
        var id = TaskNotificationId(taskId);
        Withdraw(id);
        _shownTaskNotifications.Remove(id);
    }

    public void ShowCompleteFailed(string taskTitle)
    {
        try
        {
            var notification = Notification.New("Todoing.ly");
            notification.SetBody(ReminderContent.CompleteFailedBody(taskTitle));
            ((Gio.Application)_app).SendNotification("privabex-complete-failed", notification);
            _shownOther.Add("privabex-complete-failed");
        }
        catch (Exception ex) { AppLog.Warn("reminders", "The 'could not complete' notification failed.", ex); }
    }

    private void Send(PlannedNotification item)
    {
        try
        {
            var notification = Notification.New(item.Title);
            notification.SetBody(item.Body);
            // The same encoded payload is the target of every action, so Open, Complete and Snooze
            // all decode to the same reminder.
            var parameter = Variant.NewString(item.Payload.Encode());
            notification.SetDefaultActionAndTarget("app." + ActionOpen, parameter);
            if (item.CanComplete) notification.AddButtonWithTarget("Complete", "app." + ActionComplete, parameter);
            if (item.CanSnooze) notification.AddButtonWithTarget("Snooze 15 min", "app." + ActionSnooze, parameter);

            if (item.Kind == ReminderKind.Daily)
            {
                // A missing slot falls back to 0, so such items share the daily-0 id.
                var id = DailyNotificationId(item.Payload.Slot.GetValueOrDefault());
                ((Gio.Application)_app).SendNotification(id, notification);
                _shownOther.Add(id);
            }
            else if (item.Payload.TaskId is { } taskId)
            {
                var id = TaskNotificationId(taskId);
                ((Gio.Application)_app).SendNotification(id, notification);
                _shownTaskNotifications[id] = taskId;
            }
        }
        catch (Exception ex) { AppLog.Warn("reminders", "Failed to send a reminder notification.", ex); }
    }

    private void Withdraw(string id)
    {
        try { ((Gio.Application)_app).WithdrawNotification(id); }
        catch (Exception ex) { AppLog.Warn("reminders", "Failed to withdraw a reminder notification.", ex); }
    }

    private void WithdrawEverything()
    {
        // Each failed withdraw is only logged, and both sets are still cleared afterwards.
        foreach (var id in _shownTaskNotifications.Keys.ToList()) Withdraw(id);
        foreach (var id in _shownOther.ToList()) Withdraw(id);
        _shownTaskNotifications.Clear();
        _shownOther.Clear();
    }

    private void ArmTimer(ReminderPlan plan, DateTimeOffset now)
    {
        CancelTimer();
        // Only the next VISIBLE firing may wake the app. A badge-only item shows
        // nothing, and a daily occurrence already shown must not re-arm the same instant.
        var next = plan.Items.Where(i => i.Kind != ReminderKind.BadgeOnly && i.FireAt > now)
                             .Select(i => i.FireAt)
                             .DefaultIfEmpty()
                             .Min();
        // The default value means there is no future firing, so no timer is armed.
        if (next == default) return;

        // One extra second makes the wake-up land after FireAt, so the item counts as due (FireAt
        // <= now) when it is re-planned.
        var wait = next - now + System.TimeSpan.FromSeconds(1);
        // Anything more than an hour away is left to the minute tick. For example, a firing 90
        // minutes out arms no timer.
        if (wait > System.TimeSpan.FromHours(1)) return;   // the safety tick re-plans within a minute
        // Clamped to at least one second. An hour plus one second (3,601,000 ms) fits in a uint.
        var ms = (uint)Math.Max(1000, wait.TotalMilliseconds);
        _timer = GLib.Functions.TimeoutAdd(0, ms, () =>
        {
            // This is a one-shot source (it returns false), so the id is cleared before
            // re-planning, where ArmTimer may store a new one.
            _timer = 0;
            _coordinator()?.Trigger("reminder-due");
            return false;
        });
    }

    private void CancelTimer()
    {
        if (_timer == 0) return;
        try { GLib.Functions.SourceRemove(_timer); } catch { }
        _timer = 0;
    }

    private const uint SafetyTickMs = 60_000;

    /// <summary>
    /// One-minute safety tick: a reminder that falls due while no timer is armed
    /// is still delivered within about a minute, and a changed time zone is
    /// noticed.
    /// </summary>
    private void OnSafetyTick()
    {
        var c = _coordinator();
        if (c is null) return;
        // A changed time zone needs a crossing scan, not a plain re-plan.
        var zone = SafeZoneId(clearCache: true);
        // A failed read gives null. A change from or to null counts as a zone change too.
        if (!string.Equals(zone, _zoneId, StringComparison.Ordinal))
        {
            _zoneId = zone;
            c.TimeChanged();
        }
        else
        {
            c.Trigger("minute-tick");
        }
    }

    // Never let a time-zone read take the whole tick down with it.
    private static string? SafeZoneId(bool clearCache = false)
    {
        try
        {
            if (clearCache) TimeZoneInfo.ClearCachedData();
            return TimeZoneInfo.Local.Id;
        }
        catch { return null; }
    }

    // ---- actions: complete / snooze / open from the notification -----

    private void RegisterActions()
    {
        Register(ActionComplete, "complete");
        Register(ActionSnooze, "snooze");
        Register(ActionOpen, "open");
    }

    private void Register(string name, string action)
    {
        var act = SimpleAction.New(name, VariantType.New("s"));
        // Fire-and-forget call. HandleAsync catches its own exceptions, and a missing or
        // unreadable parameter ends up presenting the app.
        act.OnActivate += (sender, e) => _ = HandleAsync(e.Parameter?.GetString(out _), action);
        _app.AddAction(act);
    }

    private async System.Threading.Tasks.Task HandleAsync(string? text, string action)
    {
        try
        {
            var coordinator = _coordinator();
            // When there is no coordinator or the payload does not decode, the app is brought to
            // the front and nothing is changed.
            if (coordinator is null || !ReminderPayload.TryDecode(text, out var payload, out _))
            {
                PresentApp?.Invoke();
                return;
            }
            await coordinator.HandleAsync(payload, action);
        }
        catch (Exception ex) { AppLog.Warn("reminders", "Handling a notification action failed.", ex); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CancelTimer();
        if (_tick != 0)
        {
            try { GLib.Functions.SourceRemove(_tick); } catch { }
            _tick = 0;
        }
        _badge.Dispose();
    }
}
