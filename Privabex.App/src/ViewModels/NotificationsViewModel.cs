using System;
using System.Collections.Generic;
using System.Linq;
using Privabex.App.Services;
using Privabex.App.Services.Reminders;

namespace Privabex.App.ViewModels;

/// <summary>One daily-reminder slot: a switch, plus the slot's local clock time as a picker: <see cref="TimeChoices"/> (the day's quarter-hour labels) with <see cref="TimeIndex"/> naming the slot's CURRENT time.</summary>
public sealed class DailySlotViewModel : ViewModelBase
{
    /// <summary>The picker's step: four choices an hour.</summary>
    public const int StepMinutes = 15;

    private readonly NotificationSettingsViewModel _owner;
    private bool _enabled;
    private int _minuteOfDay;
    private List<int> _timeMinutes = new();
    private List<string> _timeChoices = new();

    internal DailySlotViewModel(NotificationSettingsViewModel owner, DailySlot slot, bool use24Hour)
    {
        _owner = owner;
        Slot = slot.Slot;
        Name = slot.Name;
        Load(slot, use24Hour);
    }

    public int Slot { get; }

    public string Name { get; }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            OnPropertyChanged(nameof(Enabled));
            _owner.WriteSlotEnabled(Slot, value);
        }
    }

    /// <summary>The dropdown items: every quarter hour, labelled in 12h or 24h format, plus the slot's CURRENT time spliced in sorted position when it lands off-grid, so the control always names a concrete value. This is a NEW list object whenever the slot reloads.</summary>
    public IReadOnlyList<string> TimeChoices => _timeChoices;

    public string TimeText => ReminderContent.TimeText(_minuteOfDay / 60, _minuteOfDay % 60, _owner.Use24Hour);

    /// <summary>The index of the slot's CURRENT time in <see cref="TimeChoices"/> (0 if absent). Picking a DIFFERENT index writes that time through the owner; an index with no change writes nothing.</summary>
    public int TimeIndex
    {
        // IndexOf returns -1 when the time is not in the list; Max turns that into 0 so the picker
        // never gets a negative index.
        get => Math.Max(0, _timeMinutes.IndexOf(_minuteOfDay));
        set
        {
            // Out-of-range indexes, such as the -1 a list control may send while its items are
            // replaced, are ignored.
            if (value < 0 || value >= _timeMinutes.Count) return;
            var minute = _timeMinutes[value];
            // Reselecting the current time writes nothing, so a reload that restores the same
            // index does not echo a settings write.
            if (minute == _minuteOfDay) return;
            _minuteOfDay = minute;
            OnPropertyChanged(nameof(TimeIndex));
            OnPropertyChanged(nameof(TimeText));
            _owner.WriteSlotTime(Slot, minute / 60, minute % 60);
        }
    }

    /// <summary>Reapplies synced settings onto this row, raising change notifications only for what actually changed.</summary>
    internal void Load(DailySlot slot, bool use24Hour)
    {
        var minute = slot.Hour * 60 + slot.Minute;
        // Capacity is 96 quarter-hour steps plus room for one off-grid time.
        var minutes = new List<int>((60 / StepMinutes) * 24 + 1);
        for (var m = 0; m < 24 * 60; m += StepMinutes) minutes.Add(m);
        // An off-grid time joins the grid in order: 07:10 lands between 07:00 and 07:15, giving 97
        // entries.
        if (!minutes.Contains(minute)) { minutes.Add(minute); minutes.Sort(); }
        var choices = new List<string>(minutes.Count);
        foreach (var m in minutes) choices.Add(ReminderContent.TimeText(m / 60, m % 60, use24Hour));
        var enabledChanged = _enabled != slot.Enabled;
        // Prior state is compared before the assignments overwrite it.
        var choicesChanged = _minuteOfDay != minute;
        // Labels change when the 12/24h format flips, even when the minutes stay the same.
        var listChanged = !ListsEqual(choices, _timeChoices);
        _enabled = slot.Enabled;
        _minuteOfDay = minute;
        _timeMinutes = minutes;
        _timeChoices = choices;
        // Fields are set without going through the setters, so reloading synced values never
        // writes them back through the owner.
        if (enabledChanged) OnPropertyChanged(nameof(Enabled));
        if (listChanged) OnPropertyChanged(nameof(TimeChoices));
        // A new list can move the current time to another index or label, so both the index and
        // the text are re-raised.
        if (choicesChanged || listChanged)
        {
            OnPropertyChanged(nameof(TimeIndex));
            OnPropertyChanged(nameof(TimeText));
        }
    }

    /// <summary>Element-wise equality between two built lists.</summary>
    private static bool ListsEqual(List<string> a, List<string> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
        return true;
    }
}

/// <summary>The Settings page's Notifications family: the device switch, its state line, plus the SYNCED configuration beneath it — the default reminder and the daily slots, read from and written to the roaming settings.</summary>
public sealed class NotificationSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly NotificationSwitch _device;
    private readonly PrivabexDataService _data;
    private readonly Action<string, IDictionary<string, object?>?>? _track;
    private readonly bool _needsAppRunning;
    private int _defaultMinutes;
    private bool _use24Hour;
    private bool _disposed;
    private readonly List<DailySlotViewModel> _slots = new();
    private List<ReminderChoice> _defaultChoices = new();

    public NotificationSettingsViewModel(NotificationSwitch device, PrivabexDataService data, bool remindersNeedAppRunning, Action<string, IDictionary<string, object?>?>? track = null)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _needsAppRunning = remindersNeedAppRunning;
        _track = track;
        // The format is captured here and refreshed in Reload; slot labels use this captured
        // value, not a live read.
        _use24Hour = TimeFormatting.Use24Hour;
        var reminderSettings = ReminderSettings.From(_data.SyncedSettings);
        _defaultMinutes = reminderSettings.DefaultReminderMinutes;
        RebuildDefaultChoices();
        // Slot rows are built once from the settings read here; Reload only updates rows in place
        // and never adds or removes them.
        foreach (var slot in reminderSettings.Slots) _slots.Add(new DailySlotViewModel(this, slot, _use24Hour));
        ToggleCommand = new RelayCommand(Toggle);
        OpenSystemSettingsCommand = new RelayCommand(() => _device.OpenSystemSettings());
        _device.Changed += OnDeviceChanged;
        _data.SnapshotUpdated += OnSnapshotUpdated;
        // The time picker's option labels follow the platform 12/24h switch.
        TimeFormatting.FormatChanged += OnTimeFormatChanged;
    }

    /// <summary>The Settings row the toggle belongs to.</summary>
    public string CardTitle => "Notifications";

    public string SwitchLabel => "Notifications";

    /// <summary>The switch's caption; mentions that the app must be running where that applies.</summary>
    public string SwitchCaption => _needsAppRunning
        ? "Get reminders for tasks with a due time, plus the daily reminders below. They arrive while Todoing.ly is running, including from the tray."
        : "Get reminders for tasks with a due time, plus the daily reminders below.";

    /// <summary>The default-reminder picker's label.</summary>
    public string DefaultReminderLabel => "Default reminder";

    public string DefaultReminderCaption => "Used for tasks with a due time unless you pick a reminder on the task.";

    public string DailyHeading => "Daily reminders";

    public string DailyFooter => "Daily reminders notify you about tasks due today at the times you choose.";

    /// <summary>Whether the OS will deliver: the state the switch renders from; re-read by <see cref="Refresh"/>.</summary>
    public bool IsOn => _device.IsOn;

    /// <summary>The switch command.</summary>
    public RelayCommand ToggleCommand { get; }

    /// <summary>Re-renders the device switch's state.</summary>
    private void RaiseSwitch()
    {
        // Posts queued before Dispose may still run; after disposal they do nothing.
        if (_disposed) return;
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(ShowBlocked));
        OnPropertyChanged(nameof(BlockedCaption));
        OnPropertyChanged(nameof(ShowDetails));
    }

    /// <summary>Flips the device switch, then repaints.</summary>
    public void Toggle()
    {
        _device.Tap("settings");
        RaiseSwitch();
    }

    /// <summary>Whether the OS-blocked caption shows.</summary>
    public bool ShowBlocked => _device.State.ShowBlockedCaption && _device.BlockedCaption != null;

    public string BlockedCaption => _device.BlockedCaption ?? string.Empty;

    /// <summary>The system-settings affordance's label.</summary>
    public string OpenSystemSettingsLabel => _device.OpenSystemSettingsLabel ?? string.Empty;

    public RelayCommand OpenSystemSettingsCommand { get; }

    /// <summary>The details block shows only while the switch is on.</summary>
    public bool ShowDetails => _device.IsOn;

    /// <summary>The default reminder's dropdown items, plus the current value inserted when it is not among the preset choices, so the control always names a concrete value.</summary>
    public IReadOnlyList<ReminderChoice> DefaultReminderChoices => _defaultChoices;

    /// <summary>The index of the current default reminder in the choice set. Picking a DIFFERENT index writes that minutes value to the roaming settings; an index with no change writes nothing.</summary>
    public int DefaultReminderIndex
    {
        get
        {
            for (var i = 0; i < _defaultChoices.Count; i++) if (_defaultChoices[i].Minutes == _defaultMinutes) return i;
            return 0;
        }
        set
        {
            if (value < 0 || value >= _defaultChoices.Count) return;
            var picked = _defaultChoices[value].Minutes;
            // The value is stored locally before the asynchronous write, so the snapshot that
            // follows compares equal in Reload and causes no rebuild.
            if (picked == _defaultMinutes) return; // no change, no write
            _defaultMinutes = picked;
            OnPropertyChanged(nameof(DefaultReminderIndex));
            // The task is not awaited: the setter returns at once, and a failed write is not
            // observed here.
            _data.UpdateRoamingSettingsAsync(settings => settings.DefaultReminderMinutes = picked);
            Track("default_reminder_changed", new Dictionary<string, object?> { ["minutes"] = picked });
        }
    }

    /// <summary>The daily slots.</summary>
    public IReadOnlyList<DailySlotViewModel> Slots => _slots;

    /// <summary>The effective 12/24h format this instance labels daily times with.</summary>
    internal bool Use24Hour => _use24Hour;

    /// <summary>Re-reads the OS state and the synced settings, then repaints the switch.</summary>
    public void Refresh()
    {
        _device.Refresh();
        Reload();
        RaiseSwitch();
    }

    internal void WriteSlotEnabled(int slot, bool enabled)
    {
        _data.UpdateRoamingSettingsAsync(settings =>
        {
            // Any slot number other than 1 or 2 writes slot 3's fields.
            switch (slot) { case 1: settings.DailyDigest1Enabled = enabled; break; case 2: settings.DailyDigest2Enabled = enabled; break; default: settings.DailyDigest3Enabled = enabled; break; }
        });
        Track("daily_reminder_changed", new Dictionary<string, object?> { ["slot"] = ReminderSettings.SlotName(slot).ToLowerInvariant(), ["change"] = enabled ? "on" : "off" });
    }

    internal void WriteSlotTime(int slot, int hour, int minute)
    {
        _data.UpdateRoamingSettingsAsync(settings =>
        {
            // One picker value writes BOTH halves.
            switch (slot)
            {
                // Hour and minute are written in one update, so a synced copy never pairs a new
                // hour with the old minute.
                case 1: settings.DailyDigest1Hour = hour; settings.DailyDigest1Minute = minute; break;
                case 2: settings.DailyDigest2Hour = hour; settings.DailyDigest2Minute = minute; break;
                default: settings.DailyDigest3Hour = hour; settings.DailyDigest3Minute = minute; break;
            }
        });
        Track("daily_reminder_changed", new Dictionary<string, object?> { ["slot"] = ReminderSettings.SlotName(slot).ToLowerInvariant(), ["change"] = "time" });
    }

    /// <summary>The store's snapshot signal; reloads on the UI thread.</summary>
    private void OnSnapshotUpdated() => UiDispatcher.Post(Reload);

    /// <summary>The device state changed; repaints the switch on the UI thread.</summary>
    private void OnDeviceChanged() => UiDispatcher.Post(RaiseSwitch);

    private void OnTimeFormatChanged() => UiDispatcher.Post(Reload);

    /// <summary>Re-reads the SYNCED settings onto the default-reminder and daily-slot rows.</summary>
    private void Reload()
    {
        // After Dispose, a queued snapshot or format post returns here without touching the rows.
        if (_disposed) return;
        _use24Hour = TimeFormatting.Use24Hour;
        var reminderSettings = ReminderSettings.From(_data.SyncedSettings);
        // Default choices are rebuilt only when the minutes differ; a format change alone leaves
        // them as they are.
        if (reminderSettings.DefaultReminderMinutes != _defaultMinutes)
        {
            _defaultMinutes = reminderSettings.DefaultReminderMinutes;
            var before = _defaultChoices;
            RebuildDefaultChoices();
            if (!SameChoices(before, _defaultChoices)) OnPropertyChanged(nameof(DefaultReminderChoices));
            OnPropertyChanged(nameof(DefaultReminderIndex));
        }
        // Slots are matched by position; extra rows or extra synced slots beyond the shorter count
        // are left untouched.
        for (var i = 0; i < _slots.Count && i < reminderSettings.Slots.Count; i++) _slots[i].Load(reminderSettings.Slots[i], _use24Hour);
    }

    /// <summary>Rebuilds <see cref="DefaultReminderChoices"/> from <see cref="ReminderSettings.DefaultReminderChoices"/>, inserting the CURRENT value before the last choice when it is not among them.</summary>
    private void RebuildDefaultChoices()
    {
        var choices = new List<ReminderChoice>();
        var containsCurrent = false;
        foreach (var candidate in ReminderSettings.DefaultReminderChoices)
        {
            if (candidate == _defaultMinutes) containsCurrent = true;
            choices.Add(new ReminderChoice(candidate, NotificationCopy.DefaultReminderChoice(candidate)));
        }
        // The off-list value goes second to last. Example: presets [5, 15, 60] with a current
        // value of 30 give [5, 15, 30, 60]. This needs at least one preset, or the insert index is
        // -1.
        if (!containsCurrent) choices.Insert(choices.Count - 1, new ReminderChoice(_defaultMinutes, NotificationCopy.DefaultReminderChoice(_defaultMinutes)));
        _defaultChoices = choices;
    }

    /// <summary>Element-wise equality between two built choice lists.</summary>
    private static bool SameChoices(List<ReminderChoice> a, List<ReminderChoice> b)
    {
        if (a.Count != b.Count) return false;
        // Uses the record's value equality, so identical minutes and labels count as unchanged.
        for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
        return true;
    }

    private void Track(string name, IDictionary<string, object?>? properties)
    {
        // A null tracker is skipped, and any exception it throws is swallowed.
        try { _track?.Invoke(name, properties); }
        catch { } // telemetry never breaks a settings write
    }

    /// <summary>Unhooks the device, snapshot and time-format subscriptions.</summary>
    public void Dispose()
    {
        // Dispose can be called more than once; only the first call unhooks.
        if (_disposed) return;
        _disposed = true;
        _device.Changed -= OnDeviceChanged;
        _data.SnapshotUpdated -= OnSnapshotUpdated;
        TimeFormatting.FormatChanged -= OnTimeFormatChanged;
    }
}
