/*
 * Builds the mid-trial nudge on the offer screen base, adding a heading, a body line and a Keep
 * trying button around the base's card row, and rebuilds them in Refresh after calling
 * RefreshCards.
 */
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace BravelyAccountGtk;

/// <summary>The mid-trial upgrade nudge: time left, the nudge card set, and keep trying.</summary>
public sealed class BravelyTrialNudge : BravelyOfferScreenBase
{
    private readonly Gtk.Label _heading = Text("h1");
    private readonly Gtk.Label _body = Text("muted");
    private readonly Gtk.Button _keepTrying;
    private TimeSpan _remaining, _trialAge;

    public BravelyTrialNudge(OfferTheme theme) : base(theme)
    {
        var column = Column(700, 12);
        column.Append(_heading);
        column.Append(_body);
        CardRow.MarginTop = 12;
        column.Append(CardRow);
        _keepTrying = Cta("Keep trying it free", "btn-secondary", () => KeepTryingRequested?.Invoke(this, EventArgs.Empty));
        _keepTrying.Halign = Gtk.Align.Center;
        column.Append(_keepTrying);
        Refresh();
    }

    public TimeSpan Remaining { get => _remaining; set => Set(ref _remaining, value); }
    public TimeSpan TrialAge { get => _trialAge; set => Set(ref _trialAge, value); }

    public event EventHandler? KeepTryingRequested;

    protected override void Refresh()
    {
        RefreshCards();
        // Uses the same remaining-time copy as the trial chip.
        _heading.SetText(OnboardingCopy.ChipText(_remaining));
        // TotalDays is truncated: an age of 1.9 days reads "1 day", 2.5 days reads "2 days", and
        // anything under one day takes the second sentence with no count.
        int days = (int)_trialAge.TotalDays;
        _body.SetText(days >= 1
            ? $"You've been using {AppName} for {days} day{(days == 1 ? "" : "s")}. Upgrade now and keep everything you've made."
            : $"Upgrade now and keep everything you make in {AppName}.");
        _keepTrying.Sensitive = !IsBusy;
    }
}
