using BravelyAccount.Onboarding;
using Privabex.App.ViewModels;

namespace Privabex.App.Onboarding;

/// <summary>
/// The trial's live end: while the main screen is up on a trial, the access is read again
/// on a bounded interval, skipping whenever a read has already run inside that interval.
/// </summary>
public static class TrialAccessWatch
{
    /// <summary>
    /// The tick interval is the ceiling between reads while watching; the resume floor lets a
    /// foreground return read sooner.
    /// </summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan ResumeFloor = TimeSpan.FromSeconds(10);

    /// <summary>Where to look again after the trial screen comes forward.</summary>
    public static readonly IReadOnlyList<TimeSpan> ResumeFollowUps = new[]
    {
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    };

    public static bool ShouldWatch(ShellScreen screen, AccessStateKind kind)
        => screen == ShellScreen.Main && kind == AccessStateKind.TrialActive;

    /// <summary>
    /// A missing last read, or one in the future after a clock change, counts as infinitely long
    /// ago, so the read runs.
    /// </summary>
    public static bool ShouldTick(DateTimeOffset? lastReadAt, DateTimeOffset now)
        => Elapsed(lastReadAt, now) >= TickInterval;

    /// <summary>
    /// Whether a return to the foreground reads again, the floor keeping quick switches from
    /// reading every time.
    /// </summary>
    public static bool ShouldReadOnResume(DateTimeOffset? lastReadAt, DateTimeOffset now)
        => Elapsed(lastReadAt, now) >= ResumeFloor;

    /// <summary>
    /// Elapsed is clamped to MaxValue rather than negative so both comparisons always pass on a bad
    /// timestamp.
    /// </summary>
    private static TimeSpan Elapsed(DateTimeOffset? lastReadAt, DateTimeOffset now)
        => lastReadAt is { } at && now >= at ? now - at : TimeSpan.MaxValue;
}
