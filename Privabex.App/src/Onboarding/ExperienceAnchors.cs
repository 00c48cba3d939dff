/*
 * Helpers for a guided onboarding experience: they collect the distinct anchor ids its guided
 * steps point at, check that each id resolves to a non-empty rectangle, and choose a sidebar
 * section that shows quick add. PollInterval times PollLimit spans 3 seconds (50 ms × 60).
 */
using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

using Privabex.App.ViewModels;

public static class ExperienceAnchors
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);
    public const int PollLimit = 60;

    public static IReadOnlyList<string> Required(IReadOnlyList<ExperienceStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        // Only guided steps that have an anchor contribute, and ids are deduplicated ordinally, so
        // ids differing only in case count as separate anchors.
        return steps.OfType<GuidedExperienceStep>()
            .Where(step => step.Anchor.HasValue)
            .Select(step => step.Anchor.Id)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public static bool AllResolved(Func<AnchorRef, AnchorRect?> resolve, IReadOnlyList<string> ids)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        ArgumentNullException.ThrowIfNull(ids);
        foreach (var id in ids)
        {
            var rect = resolve(new AnchorRef(id));
            // A null or empty rectangle fails. The first unresolved id stops the loop, and an
            // empty id list returns true.
            if (rect is not { IsEmpty: false }) return false;
        }
        return true;
    }

    public static bool SectionShowsQuickAdd(SidebarSection section) => section is
        SidebarSection.Today or SidebarSection.Upcoming or SidebarSection.Inbox or
        SidebarSection.AllTasks;

    public static SidebarSection SectionWithQuickAdd => SidebarSection.Today;

    /// <summary>
    /// Example: a restored Inbox is kept, while any section outside the four quick-add ones falls
    /// back to Today.
    /// </summary>
    public static SidebarSection SectionForExperience(SidebarSection restored) =>
        SectionShowsQuickAdd(restored) ? restored : SectionWithQuickAdd;
}
