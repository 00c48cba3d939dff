using System;

namespace BravelyAccount.Offer;

/// <summary>
/// The ONE answer to "how big should the onboarding window be on THIS display" — PER STEP.
/// The compact steps (Sign-in, Welcome, Chooser, Experience) take their natural size, clamped
/// into the work area; the Offer step takes 92 % of the work-area height and at most the natural
/// width and 95 % of the work-area width, never below the offer's minimum footprint. The host
/// calls <see cref="Preferred(double,double,OfferWindowStep)"/> per step and animates the resize.
/// </summary>
public static class BravelyOfferWindowSizer
{
    /// <summary>The offer grid's reference (UI-authored) width.</summary>
    public const double NaturalWidth = 1228.0;

    /// <summary>The offer grid's reference (UI-authored) height.</summary>
    public const double NaturalHeight = 960.0;

    /// <summary>Floor: the offer's own UI design limit.</summary>
    public const double MinWidth = 640.0;

    /// <summary>The offer window's own UI design limit.</summary>
    public const double MinHeight = 480.0;

    /// <summary>Compact sign-in step width.</summary>
    public const double SignInNaturalWidth = 520.0;

    /// <summary>Compact sign-in step height.</summary>
    public const double SignInNaturalHeight = 600.0;

    /// <summary>Welcome step width.</summary>
    public const double WelcomeNaturalWidth = 480.0;

    /// <summary>Welcome step height.</summary>
    public const double WelcomeNaturalHeight = 560.0;

    /// <summary>Experience chooser step width.</summary>
    public const double ChooserNaturalWidth = 760.0;

    /// <summary>Chooser step height.</summary>
    public const double ChooserNaturalHeight = 520.0;

    /// <summary>Experience step width.</summary>
    public const double ExperienceNaturalWidth = 720.0;

    /// <summary>Experience step height.</summary>
    public const double ExperienceNaturalHeight = 560.0;

    /// <summary>Fraction of the work-area height the offer window takes.</summary>
    public const double WorkAreaFraction = 0.92;

    /// <summary>Fraction of the work-area width the offer window may take at most.</summary>
    public const double WidthCapFraction = 0.95;

    /// <summary>Smallest scale factor for the offer grid.</summary>
    public const double MinScale = 0.5;

    /// <summary>Cap on upscaling so a huge display never stretches the grid into airy gaps.</summary>
    public const double MaxScale = 3.0;

    /// <summary>
    /// The size the window should WANT for <paramref name="step"/> on the given work area.
    /// </summary>
    /// <param name="workAreaWidth">Usable display width in DIPs (WPF <c>WorkArea.Width</c>).</param>
    /// <param name="workAreaHeight">Usable display height in DIPs (WPF <c>WorkArea.Height</c>).</param>
    /// <param name="step">Which onboarding step hosts the available space.</param>
    public static OfferWindowSize Preferred(
        double workAreaWidth,
        double workAreaHeight,
        OfferWindowStep step) => step switch
    {
        OfferWindowStep.SignIn => CompactPreferred(workAreaWidth, workAreaHeight, SignInNaturalWidth, SignInNaturalHeight),
        OfferWindowStep.Welcome => CompactPreferred(workAreaWidth, workAreaHeight, WelcomeNaturalWidth, WelcomeNaturalHeight),
        OfferWindowStep.Chooser => CompactPreferred(workAreaWidth, workAreaHeight, ChooserNaturalWidth, ChooserNaturalHeight),
        OfferWindowStep.Experience => CompactPreferred(workAreaWidth, workAreaHeight, ExperienceNaturalWidth, ExperienceNaturalHeight),
        OfferWindowStep.Offer => OfferPreferred(workAreaWidth, workAreaHeight, NaturalWidth, NaturalHeight),
        _ => throw new ArgumentOutOfRangeException(nameof(step), step, "Unknown onboarding window step."),
    };

    /// <summary>
    /// Like <see cref="Preferred(double,double,OfferWindowStep)"/> but with host-provided natural
    /// dimensions instead of the class defaults, so platforms can adapt sizing knobs without
    /// forking the layout rules.
    /// </summary>
    public static OfferWindowSize Preferred(
        double workAreaWidth,
        double workAreaHeight,
        OfferWindowStep step,
        double naturalWidth,
        double naturalHeight) => step switch
        {
            OfferWindowStep.Offer => OfferPreferred(workAreaWidth, workAreaHeight, naturalWidth, naturalHeight),
            OfferWindowStep.SignIn or OfferWindowStep.Welcome or OfferWindowStep.Chooser or OfferWindowStep.Experience
                => CompactPreferred(workAreaWidth, workAreaHeight, naturalWidth, naturalHeight),
            _ => throw new ArgumentOutOfRangeException(nameof(step), step, "Unknown onboarding window step."),
        };

    /// <summary>
    /// Preferred size centered in the work area, position rounded to whole DIPs.
    /// </summary>
    public static OfferWindowPlacement CenteredIn(
        double workAreaLeft,
        double workAreaTop,
        double workAreaWidth,
        double workAreaHeight,
        OfferWindowStep step)
    {
        var size = Preferred(workAreaWidth, workAreaHeight, step);
        return Place(workAreaLeft, workAreaTop, workAreaWidth, workAreaHeight, size);
    }

    /// <summary>Variant of <see cref="CenteredIn(double,double,double,double,OfferWindowStep)"/> with host-specified natural sizes, also rounded to whole DIPs.</summary>
    public static OfferWindowPlacement CenteredIn(
        double workAreaLeft,
        double workAreaTop,
        double workAreaWidth,
        double workAreaHeight,
        OfferWindowStep step,
        double naturalWidth,
        double naturalHeight)
    {
        var size = Preferred(workAreaWidth, workAreaHeight, step, naturalWidth, naturalHeight);
        return Place(workAreaLeft, workAreaTop, workAreaWidth, workAreaHeight, size);
    }

    /// <summary>
    /// Lifts the engine-internal <see cref="global::BravelyAccount.Onboarding.OnboardingStepSize"/>
    /// verdict into <see cref="OfferWindowStep"/> for the window sizer.
    /// </summary>
    public static OfferWindowStep ToWindowStep(this global::BravelyAccount.Onboarding.OnboardingStepSize size) => size switch
    {
        global::BravelyAccount.Onboarding.OnboardingStepSize.Welcome => OfferWindowStep.Welcome,
        global::BravelyAccount.Onboarding.OnboardingStepSize.Chooser => OfferWindowStep.Chooser,
        global::BravelyAccount.Onboarding.OnboardingStepSize.Experience => OfferWindowStep.Experience,
        // The offers surface (both tiers).
        global::BravelyAccount.Onboarding.OnboardingStepSize.Offers => OfferWindowStep.Offer,
        _ => throw new ArgumentOutOfRangeException(nameof(size), size, "Unknown onboarding step size."),
    };

    /// <summary>Pre-cutover single-prefer entry — kept so un-migrated host code still compiles on the new shape; prefer the <see cref="OfferWindowStep"/> variant.</summary>
    [Obsolete("Login-first cutover D3 v1.2: window sizing is PER-STEP — call Preferred(workAreaWidth, workAreaHeight, OfferWindowStep.SignIn | OfferWindowStep.Offer). This alias returns the OFFER-step size.")]
    public static OfferWindowSize Preferred(double workAreaWidth, double workAreaHeight)
        => OfferPreferred(workAreaWidth, workAreaHeight, NaturalWidth, NaturalHeight);

    /// <summary>Pre-cutover single-prefer entry (custom natural) — kept so un-migrated host code still compiles; prefer the <see cref="OfferWindowStep"/> variant.</summary>
    [Obsolete("Login-first cutover D3 v1.2: window sizing is PER-STEP — call Preferred(workAreaWidth, workAreaHeight, OfferWindowStep.SignIn | OfferWindowStep.Offer, naturalWidth, naturalHeight). This alias returns the OFFER-step size.")]
    public static OfferWindowSize Preferred(double workAreaWidth, double workAreaHeight, double naturalWidth, double naturalHeight)
        => OfferPreferred(workAreaWidth, workAreaHeight, naturalWidth, naturalHeight);

    private static OfferWindowSize CompactPreferred(
        double workAreaWidth,
        double workAreaHeight,
        double naturalWidth,
        double naturalHeight)
    {
        var width = Degenerate(workAreaWidth) ? naturalWidth : Math.Min(naturalWidth, workAreaWidth);
        var height = Degenerate(workAreaHeight) ? naturalHeight : Math.Min(naturalHeight, workAreaHeight);
        return new OfferWindowSize(width, height);
    }

    private static OfferWindowSize OfferPreferred(
        double workAreaWidth,
        double workAreaHeight,
        double naturalWidth,
        double naturalHeight)
    {
        // ── Height: keep a vertical margin (when the work area is tall enough),
        // ── NEVER let that margin push the window below its own design minimum.
        var height = Degenerate(workAreaHeight)
            ? MinHeight
            : Math.Max(workAreaHeight * WorkAreaFraction, MinHeight);
        if (!Degenerate(workAreaHeight))
        {
            height = Math.Min(height, workAreaHeight);
        }

        // ── Width: NEVER wider than the natural width (upscaling gives only air), ─
        // ── and never more than WidthCapFraction of the work area.
        var width = Degenerate(workAreaWidth)
            ? MinWidth
            : Math.Min(naturalWidth, workAreaWidth * WidthCapFraction);
        width = Math.Max(width, MinWidth);
        if (!Degenerate(workAreaWidth))
        {
            width = Math.Min(width, workAreaWidth);
        }

        return new OfferWindowSize(width, height);
    }

    private static OfferWindowPlacement Place(
        double workAreaLeft,
        double workAreaTop,
        double workAreaWidth,
        double workAreaHeight,
        OfferWindowSize size)
    {
        var left = Degenerate(workAreaWidth) ? workAreaLeft : workAreaLeft + ((workAreaWidth - size.Width) / 2.0);
        var top = Degenerate(workAreaHeight) ? workAreaTop : workAreaTop + ((workAreaHeight - size.Height) / 2.0);
        return new OfferWindowPlacement(
            Left: Math.Round(left),
            Top: Math.Round(top),
            Width: size.Width,
            Height: size.Height);
    }

    private static bool Degenerate(double value) => double.IsNaN(value) || value <= 0.0;
}

/// <summary>A computed window size (WPF DIPs on the shell).</summary>
public readonly record struct OfferWindowSize(double Width, double Height);

/// <summary>A size plus its computed top-left inside the usable work area.</summary>
public readonly record struct OfferWindowPlacement(double Left, double Top, double Width, double Height)
{
    /// <summary>The window size component (same numbers, <see cref="OfferWindowSize"/> shape for sizer reuse).</summary>
    public OfferWindowSize Size => new(Width, Height);
}
