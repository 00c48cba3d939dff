namespace Privabex.App.Onboarding;

/// <summary>
/// The one guard around showing an onboarding surface: ignore an already-current step,
/// release the outgoing surface, then - unless the step is None - build and present the
/// incoming one.
/// <para>
/// A release that throws is swallowed so it cannot strand the build; a build that throws
/// propagates, leaving no content held.
/// </para>
/// </summary>
public sealed class StepHost<TContent> where TContent : class
{
    private readonly Func<StepSurface, TContent> _build;
    private readonly Action<TContent>? _release;
    private readonly List<StepSurface> _built = new();

    public StepHost(Func<StepSurface, TContent> build, Action<TContent>? release = null)
    {
        _build = build ?? throw new ArgumentNullException(nameof(build));
        _release = release;
    }

    public StepSurface Current { get; private set; }

    public TContent? Content { get; private set; }

    /// <summary>Every non-None surface actually built, in order.</summary>
    public IReadOnlyList<StepSurface> BuiltSurfaces => _built;

    /// <summary>
    /// Shows the surface, returning whether a surface was (re)built. Idempotent on the
    /// current surface.
    /// </summary>
    public bool Show(StepSurface surface)
    {
        // Showing the current surface again builds nothing, and None over None returns false.
        if (surface == Current) return false;

        var old = Content;
        if (old is not null)
        {
            // Content is dropped before release runs, so a throwing release never leaves the old
            // content held.
            Content = null;
            try { _release?.Invoke(old); }
            catch
            {
                // A misbehaving release must not strand the build.
            }
        }

        // Current is set before the build, so a build that throws leaves Current on the new
        // surface with no content, and a retry of the same surface is ignored.
        Current = surface;
        if (surface == StepSurface.None) return false;

        Content = _build(surface);
        // Recorded only after a successful build, so a failed build is not listed.
        _built.Add(surface);
        return true;
    }

    /// <summary>Releases whatever is shown - the all-complete handoff.</summary>
    public void Clear() => Show(StepSurface.None);
}
