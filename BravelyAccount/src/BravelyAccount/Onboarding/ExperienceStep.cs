namespace BravelyAccount.Onboarding;

/// <summary>One step of the first-run walkthrough, defined as data by the app.</summary>
public abstract class ExperienceStep
{
    private protected ExperienceStep(string id, string title, string body, ExperienceStepKind kind)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        Id = id;
        Title = title;
        Body = body;
        Kind = kind;
    }

    public string Id { get; }
    public string Title { get; }
    public string Body { get; }
    public ExperienceStepKind Kind { get; }

    /// <summary>
    /// A step done in the app itself, pointed at an anchor; the success signal marks it done (and
    /// moves on at once when it auto-advances), and the success line is the beat shown then.
    /// </summary>
    public static ExperienceStep Guided(string id, string title, string body, AnchorRef anchor,
        string successSignal, bool autoAdvancesOnSuccessSignal, string? successLine = null) =>
        new GuidedExperienceStep(id, title, body, anchor, successSignal, autoAdvancesOnSuccessSignal, successLine);

    public static ExperienceStep Card(string id, string title, string body) => new CardExperienceStep(id, title, body);

    /// <summary>A step that sends the person to the app on another device; context names it to the server.</summary>
    public static ExperienceStep CrossDevice(string id, string title, CrossDeviceTarget target,
        string context, bool offersDownloadEmail, string detail) =>
        new CrossDeviceExperienceStep(id, title, target, context, offersDownloadEmail, detail);
}

public sealed class GuidedExperienceStep : ExperienceStep
{
    internal GuidedExperienceStep(string id, string title, string body, AnchorRef anchor, string successSignal,
        bool autoAdvancesOnSuccessSignal, string? successLine) : base(id, title, body, ExperienceStepKind.Guided)
    {
        Anchor = anchor;
        SuccessSignal = successSignal;
        AutoAdvancesOnSuccessSignal = autoAdvancesOnSuccessSignal;
        SuccessLine = successLine;
    }

    public AnchorRef Anchor { get; }
    public string SuccessSignal { get; }
    public bool AutoAdvancesOnSuccessSignal { get; }
    public string? SuccessLine { get; }
}

public sealed class CardExperienceStep : ExperienceStep
{
    internal CardExperienceStep(string id, string title, string body) : base(id, title, body, ExperienceStepKind.Card)
    {
    }
}

public sealed class CrossDeviceExperienceStep : ExperienceStep
{
    internal CrossDeviceExperienceStep(string id, string title, CrossDeviceTarget target, string context,
        bool offersDownloadEmail, string detail) : base(id, title, detail, ExperienceStepKind.CrossDevice)
    {
        Target = target;
        Context = context;
        OffersDownloadEmail = offersDownloadEmail;
        Detail = detail;
    }

    public CrossDeviceTarget Target { get; }
    public string Context { get; }
    public bool OffersDownloadEmail { get; }
    public string Detail { get; }
}

/// <summary>The step a host is asked to present.</summary>
public sealed partial class ExperienceStepContext
{
    internal ExperienceStepContext(ExperienceStep step)
    {
        Step = step;
    }

    public ExperienceStep Step { get; }
}
