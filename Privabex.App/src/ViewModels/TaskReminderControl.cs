using Privabex.App.Services;
using Privabex.App.Services.Reminders;

namespace Privabex.App.ViewModels;

/// <summary>The editor's reminder control, as a model that owns its state. It carries the saved
/// value through untouched when the user never chooses, and it surfaces "Notifications off" on
/// the device as a separate line.</summary>
public sealed class TaskReminderControl : ViewModelBase
{
    private int? _storedMinutes;
    private readonly bool _hadTime;                    // whether the editor opened with a due time
    private readonly System.Func<bool> _hasDueDate;
    private readonly System.Func<string> _dueTimeText;
    private NotificationSwitch? _device;
    /// <summary>
    /// Until Attach supplies one, the account default reads as zero.
    /// </summary>
    private System.Func<int> _accountDefault = () => 0;
    private bool _changed;
    private int _chosenMinutes;

    public TaskReminderControl(int? storedMinutes, System.Func<bool> hasDueDate,
                               System.Func<string> dueTimeText)
    {
        _storedMinutes = storedMinutes;
        _hasDueDate    = hasDueDate    ?? throw new System.ArgumentNullException(nameof(hasDueDate));
        _dueTimeText   = dueTimeText   ?? throw new System.ArgumentNullException(nameof(dueTimeText));
        // Captured once at construction; later due-time edits change IsTimed but not this flag,
        // which ReminderEditorRule uses to tell a newly added time.
        _hadTime       = HasReminderTime(dueTimeText!());
    }

    /// <summary>Wire the device switch and the account default. Subscriptions are paired
    /// with <see cref="Detach"/>.</summary>
    public void Attach(NotificationSwitch? device, System.Func<int> accountDefaultMinutes)
    {
        // Unhooks the previous switch first, so calling Attach twice never leaves a second
        // subscription.
        if (_device is not null)
            _device.Changed -= OnDeviceChanged;
        _device = device;
        if (_device is not null)
            _device.Changed += OnDeviceChanged;
        // A null default keeps the one already set instead of replacing it.
        if (accountDefaultMinutes is not null)
            _accountDefault = accountDefaultMinutes;
        Refresh();
    }

    /// <summary>Unsubscribes from the device switch.</summary>
    public void Detach()
    {
        if (_device is not null)
            _device.Changed -= OnDeviceChanged;
        _device = null;
    }

    /// <summary>Raised by <see cref="NotifySaved"/> with the chosen minutes and whether the task
    /// is timed.</summary>
    public event System.Action<int, bool>? ChangeSaved;

    public string Label => "Reminder";

    /// <summary>True exactly when the task has a due date.</summary>
    public bool IsVisible => _hasDueDate!();

    /// <summary>True exactly when the live due-time text is a valid time.</summary>
    public bool IsTimed =>
        DueTimeInput.TryNormalize(_dueTimeText!(), out var normalized) && normalized is not null;

    /// <summary>What the control shows RIGHT NOW: the saved value until the user chooses, the
    /// chosen value afterwards (zero when a non-negative choice meets an untimed task).</summary>
    public int ShownMinutes => !_changed
        ? ReminderEditorRule.Shown(_storedMinutes, IsTimed, SafeDefault(), _hadTime)
        : (!IsTimed && _chosenMinutes >= 0 ? 0 : _chosenMinutes);

    /// <summary>The list the control offers — rebuilt from the inputs now, so it tracks a
    /// due-time edit live.</summary>
    public IReadOnlyList<ReminderChoice> Choices =>
        ReminderEditorRule.Choices(IsTimed, ShownMinutes, TimeFormatting.Use24Hour);

    /// <summary>The spinner's selected index — the position of the shown value in
    /// <see cref="Choices"/>. Setting an out-of-range index is a no-op.</summary>
    public int SelectedIndex
    {
        get
        {
            var shown = ShownMinutes;
            var list = Choices;
            for (var i = 0; i < list.Count; i++)
                if (list[i].Minutes == shown) return i;
            // Falls back to the first entry when the shown value is not in the list.
            return 0;
        }
        set
        {
            var list = Choices;
            // Out-of-range indexes are ignored, so a spinner resetting to -1 leaves the choice
            // alone.
            if (value < 0 || value >= list.Count) return;
            Pick(list[value].Minutes);
        }
    }

    /// <summary>Picks a value in minutes. A no-op pick changes nothing.</summary>
    public void Pick(int minutes)
    {
        // Comparing against the shown value, not the stored one, means picking what is already
        // displayed never marks the control as changed.
        if (minutes == ShownMinutes) return;
        _changed = true;
        _chosenMinutes = minutes;
        RaiseAll();
    }

    /// <summary>Whether the user chose a value in this editor.</summary>
    public bool Changed => _changed;

    /// <summary>The value the editor writes, using the due time this editor was opened
    /// with.</summary>
    public int? MinutesToWrite => ReminderEditorRule.ValueToWrite(_changed, _chosenMinutes,
        ReminderEditorRule.MinutesWhenTimeAdded(_storedMinutes, _hadTime, IsTimed, SafeDefault()));

    /// <summary>The value to write onto live data: the live stored minutes and the live stored
    /// due time, with the account default read at save time.</summary>
    public int? MinutesToWriteOnto(int? liveStoredMinutes, string? liveDueTime) =>
        ReminderEditorRule.ValueToWrite(_changed, _chosenMinutes,
            ReminderEditorRule.MinutesWhenTimeAdded(liveStoredMinutes,
                HasReminderTime(liveDueTime), IsTimed, SafeDefault()));

    /// <summary>Whether a stored value carries a real due time, in the format the reminder
    /// planner reads.</summary>
    private static bool HasReminderTime(string? stored) =>
        ReminderPlanner.TryParseDueTime(stored, out _, out _);

    /// <summary>Fire ChangeSaved when the user chose and the save ran. A no-op when nothing was
    /// chosen.</summary>
    public void NotifySaved()
    {
        if (!_changed) return;
        // A failing handler is swallowed so the save path is not aborted after the data was
        // written.
        try { ChangeSaved?.Invoke(_chosenMinutes, IsTimed); } catch { /* wiring error */ }
    }

    /// <summary>Re-raises every dependent property, e.g. after a settings or due-time
    /// change.</summary>
    public void Refresh() => RaiseAll();

    /// <summary>Takes a new stored value and discards any pending choice.</summary>
    public void Reset(int? storedMinutes)
    {
        _storedMinutes = storedMinutes;
        // _chosenMinutes is left as is; it is ignored while _changed is false.
        _changed = false;
        RaiseAll();
    }

    /// <summary>The "Notifications off" line — on while the control is visible and the device
    /// switch says off.</summary>
    public bool ShowDeviceOff => IsVisible && _device is { IsOn: false };
    public string DeviceOffText => "Notifications are off on this device.";
    public string TurnOnLabel => "Turn On";

    /// <summary>Asks the device switch to turn notifications on from the editor.</summary>
    public void TurnOn() => _device?.TurnOn("editor");

    /// <summary>
    /// The switch may raise Changed off the UI thread, so the notification is posted to the
    /// dispatcher.
    /// </summary>
    private void OnDeviceChanged() => UiDispatcher.Post(() => OnPropertyChanged(nameof(ShowDeviceOff)));

    /// <summary>
    /// A throwing default provider falls back to zero, so reading ShownMinutes or saving never
    /// throws.
    /// </summary>
    private int SafeDefault() { try { return _accountDefault!(); } catch { return 0; } }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(IsTimed));
        OnPropertyChanged(nameof(Choices));
        OnPropertyChanged(nameof(ShownMinutes));
        OnPropertyChanged(nameof(SelectedIndex));
        OnPropertyChanged(nameof(Changed));
        OnPropertyChanged(nameof(ShowDeviceOff));
    }
}
