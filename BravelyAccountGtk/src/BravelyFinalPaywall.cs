using BravelyAccount.Offer;

namespace BravelyAccountGtk;

/// <summary>The hard paywall once the trial is over: the final card set, with no way back into the app.</summary>
public sealed class BravelyFinalPaywall : BravelyPlansPageBase
{
    public BravelyFinalPaywall(OfferTheme theme) : base(theme) => Refresh();

    protected override void Refresh()
    {
        base.Refresh();
        Heading.SetText(string.IsNullOrEmpty(AppName) ? "Choose a plan to continue" : $"Keep using {AppName}");
        Show(Subtitle, "Your trial has ended. Your tasks are safe; choose a plan to pick up where you left off.");
    }
}
