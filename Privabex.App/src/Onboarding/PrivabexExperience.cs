using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

/// <summary>
/// Privabex's onboarding experience, defined as data: the promise, the value type, and the
/// walkthrough steps.
/// </summary>
public static class PrivabexExperience
{
    public const string Promise = "Tasks that stay in sync, wherever you are.";

    public const AppValueType ValueType = AppValueType.Rva;

    /// <summary>
    /// Builds the experience config.
    /// </summary>
    public static OnboardingConfig BuildConfig(object? lockup = null)
    {
        return new OnboardingConfig
        {
            AppSlug = "privabex",
            AppName = "Todoing.ly",
            Promise = Promise,
            ValueType = ValueType,
            Steps = BuildSteps(),
            Lockup = lockup,
            ShowGuarantee = true,
            OfferSetupsOnDesktop = true,
        };
    }

    /// <summary>
    /// Step ids other surfaces query, so nothing else hardcodes its own copy of the id.
    /// </summary>
    public const string StepFirstTask = "first-task";

    /// <summary>The Inbox card.</summary>
    public const string StepInbox = "inbox-walkthrough-inbox";

    /// <summary>The Today card.</summary>
    public const string StepToday = "inbox-walkthrough-today";

    /// <summary>The Upcoming card.</summary>
    public const string StepUpcoming = "inbox-walkthrough-upcoming";

    /// <summary>The closing any-device step.</summary>
    public const string StepAnyDevice = "any-device";

    /// <summary>The first-value signal.</summary>
    public const string SignalFirstTask = "first_task";

    /// <summary>
    /// The guided step's anchor, the quick-add field.
    /// </summary>
    public const string AnchorQuickAdd = "quick_add_field";

    // The platform store links, for the any-device step.
    public const string AppStoreUrl = "https://apps.apple.com/us/app/todoing-ly-to-do-list-tasks/id6760345601";
    public const string PlayStoreUrl = "https://play.google.com/store/apps/details?id=dev.bravely.privabex";

    /// <summary>
    /// The context string is passed to the cross-device step alongside the detail line.
    /// </summary>
    public const string AnyDeviceContext = "any_device";
    public const string AnyDeviceDetail = "Everything you just made is already there. Sign in and it is waiting.";
    public const string FirstTaskSuccess = "Saved. It is on every device you sign in to.";

    /// <summary>
    /// Order is the walkthrough order: the guided first task, the three cards, then the any-device
    /// step.
    /// </summary>
    public static IReadOnlyList<ExperienceStep> BuildSteps() => new[]
    {
        BravelyAccount.Onboarding.ExperienceStep.Guided(StepFirstTask, "Create your first task",
            "Type anything in the box and press Enter. Try \u201cCall the dentist tomorrow\u201d: the date is read out of the words.",
            new AnchorRef(AnchorQuickAdd), SignalFirstTask, autoAdvancesOnSuccessSignal: false,
            successLine: FirstTaskSuccess),

        BravelyAccount.Onboarding.ExperienceStep.Card(StepInbox, "Inbox catches anything with no date",
            "A task with no due date lands in Inbox rather than disappearing. The No Date pill is on by default, so Inbox shows every undated task you have, from every project."),

        BravelyAccount.Onboarding.ExperienceStep.Card(StepToday, "Today is what is ready to be done",
            "Today shows what is due today and anything overdue. That is why a task you just added with no date is not here. It was saved, and it went to Inbox."),

        BravelyAccount.Onboarding.ExperienceStep.Card(StepUpcoming, "Upcoming brings the next few days forward",
            "Turn Upcoming on and Today also shows the days ahead, as far out as you like. Settings is where you choose how many days that is."),

        BravelyAccount.Onboarding.ExperienceStep.CrossDevice(StepAnyDevice, "Check it on any device",
            CrossDeviceTarget.Mobile, AnyDeviceContext, true,
            AnyDeviceDetail),
    };
}
