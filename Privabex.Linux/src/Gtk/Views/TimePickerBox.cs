/*
 * Shows a time as hour and minute drop-downs plus an exclusive AM/PM toggle pair, hidden in
 * 24-hour mode, while storing the value as a 24-hour hour and a minute. Sync pushes the stored
 * value into the widgets under a flag that makes the change handlers ignore the notifications it
 * causes. Each user pick is converted back through EditorFields, updates Hour or Minute, and
 * raises Changed with both values. Set updates the value from outside without raising Changed.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// Native hour/minute/AM-PM fields (an hour menu, minute menu, and AM/PM
/// switch) replacing the web's typed field. Hour choices follow the shared
/// EditorFields rule, so 12-hour mode offers 1-12 and 24-hour mode offers 0-23.
/// </summary>
internal sealed class TimePickerBox : Box
{
    private readonly bool _use24;
    private readonly DropDown _hour;
    private readonly DropDown _minute;
    private readonly ToggleButton _am;
    private readonly ToggleButton _pm;
    private bool _syncing;

    public TimePickerBox(int hour24, int minute, bool use24HourTime)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Horizontal, 6);
        _use24 = use24HourTime;
        // Out-of-range input is clamped (25 becomes 23, -5 becomes 0), so the drop-down indices
        // computed later stay valid.
        Hour = Math.Clamp(hour24, 0, 23);
        Minute = Math.Clamp(minute, 0, 59);

        _hour = DropDown.NewFromStrings(EditorFields.HourChoices(_use24).Select(c => c.Label).ToArray());
        _hour.TooltipText = "Hour";
        Append(_hour);
        Append(Label.New(":"));

        // Sync and MinutePicked both treat a position in this list as the minute value, so its
        // entries must run 0 to 59 in order.
        _minute = DropDown.NewFromStrings(EditorFields.MinuteChoices.Select(c => c.Label).ToArray());
        _minute.TooltipText = "Minute";
        Append(_minute);

        // One AM/PM control reads as a single switch; a radio group (idiomatic
        // for an exclusive pair) shows both states, like the web's AM | PM.
        var meridiem = GtkUi.Box(Orientation.Horizontal, 0);
        meridiem.AddCssClass("linked");
        _am = ToggleButton.NewWithLabel("AM");
        _pm = ToggleButton.NewWithLabel("PM");
        // Grouping makes the toggles exclusive: activating one deactivates the other.
        _pm.SetGroup(_am);
        meridiem.Append(_am);
        meridiem.Append(_pm);
        meridiem.MarginStart = 6;
        // In 24-hour mode the period follows from the hour itself, so the toggles are hidden.
        meridiem.Visible = !_use24;
        Append(meridiem);

        // Runs before the handlers are attached and also sets the syncing flag, so the initial
        // selection raises no Changed.
        Sync();

        _hour.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected")
            {
                HourPicked();
            }
        };
        _minute.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected")
            {
                MinutePicked();
            }
        };
        _am.OnToggled += (_, _) =>
        {
            // Toggled fires for the deactivating button too; act once, on
            // the button that becomes active.
            if (_am.GetActive()) PeriodPicked(pm: false);
        };
        _pm.OnToggled += (_, _) =>
        {
            if (_pm.GetActive()) PeriodPicked(pm: true);
        };
    }

    /// <summary>Current value, 24-hour.</summary>
    public int Hour { get; private set; }
    public int Minute { get; private set; }

    public string Display => TimeFormat.Display(Hour, Minute, _use24);

    public event Action<int, int>? Changed;

    public void Set(int hour24, int minute)
    {
        Hour = Math.Clamp(hour24, 0, 23);
        Minute = Math.Clamp(minute, 0, 59);
        Sync();
    }

    /// <summary>
    /// The period comes from the stored 24-hour hour, not from the toggles.
    /// </summary>
    private bool IsPm => TimeFormat.To12Hour(Hour).IsPm;

    private void Sync()
    {
        _syncing = true;
        var choices = EditorFields.HourChoices(_use24).ToList();
        var pickerHour = EditorFields.PickerHour(Hour, _use24);
        // An hour missing from the choices gives FindIndex -1, which is clamped so the first
        // choice is selected.
        _hour.SetSelected((uint)Math.Max(0, choices.FindIndex(c => c.Hour == pickerHour)));
        _minute.SetSelected((uint)Minute);
        if (IsPm)
        {
            _pm.SetActive(true);
        }
        else
        {
            _am.SetActive(true);
        }
        _syncing = false;
    }

    private void HourPicked()
    {
        if (_syncing) return;
        // GTK reports no selection as the largest unsigned value, which becomes -1 here and is
        // rejected by the range check.
        var index = (int)_hour.GetSelected();
        var choices = EditorFields.HourChoices(_use24);
        if (index < 0 || index >= choices.Count) return;
        // The current period is kept, so in 12-hour mode picking an hour changes it within AM or
        // PM.
        Hour = EditorFields.Hour24(choices[index].Hour, _use24, IsPm);
        Changed?.Invoke(Hour, Minute);
    }

    private void MinutePicked()
    {
        if (_syncing) return;
        var index = (int)_minute.GetSelected();
        // The selected index is the minute itself.
        if (index < 0 || index > 59) return;
        Minute = index;
        Changed?.Invoke(Hour, Minute);
    }

    private void PeriodPicked(bool pm)
    {
        // Picking the period already in effect does nothing.
        if (_syncing || pm == IsPm) return;
        // The hour is converted to its 12-hour picker form and rebuilt with the chosen period,
        // keeping the shown hour while switching AM and PM.
        var picker = EditorFields.PickerHour(Hour, use24Hour: false);
        Hour = EditorFields.Hour24(picker, use24Hour: false, pm);
        Changed?.Invoke(Hour, Minute);
    }
}
