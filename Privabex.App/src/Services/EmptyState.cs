namespace Privabex.App.Services;

/// <summary>
/// One drawn message: a card title and the two body lines (the "\n" the view breaks on).
/// </summary>
public sealed record EmptyStateMessage(string Title, string Subtitle);

/// <summary>
/// The empty-state messages and tips: a draw picks a message, and an out-of-range index wraps through the table.
/// </summary>
public static class EmptyStates
{
    /// <summary>
    /// Resolves a drawn index onto the table: negative indices fold from the end, anything else wraps.
    /// </summary>
    public static EmptyStateMessage At(IReadOnlyList<EmptyStateMessage> table, int index) =>
        table[((index % table.Count) + table.Count) % table.Count];

    /// <summary>
    /// A fresh draw: uniform over 0–19. <paramref name="random"/> lets tests pin the draw.
    /// </summary>
    public static int Draw(Random? random = null) => (random ?? Random.Shared).Next(0, 20);

    /// <summary>
    /// Today-context table.
    /// </summary>
    public static readonly IReadOnlyList<EmptyStateMessage> Today =
    [
        new("Clear Skies", "Not a cloud in your task list.\nSuspicious, but we'll allow it."),
        new("Blank Canvas", "No tasks. Just vibes.\nDo with that what you will."),
        new("Mission Complete", "Every task handled.\nCommander, you're free to go."),
        new("Off the Clock", "Nothing pending.\nThere is grass that needs touching."),
        new("Smooth Sailing", "Not a task in sight.\nThe seas are calm."),
        new("Chef's Kiss", "Today's list? Demolished.\nBeautifully."),
        new("Mic Drop", "All done.\nWalk away slowly."),
        new("Ghost Town", "No tasks live here anymore.\nIt's giving tumbleweed."),
        new("Victory Lap", "Everything's checked off.\nTake a bow."),
        new("Fresh Slate", "Nothing due.\nHonestly kind of suspicious."),
        new("Nailed It", "Zero tasks remaining.\nZero regrets."),
        new("Free Agent", "No commitments.\nGo be mysterious and unavailable."),
        new("Launchpad Clear", "All systems go.\nNothing blocking the runway."),
        new("Clean Sweep", "Every last thing — done.\nNot a crumb left."),
        new("Coasting", "Nothing to do but coast.\nMaybe get a snack."),
        new("Plot Twist", "You actually finished everything.\nDidn't see that coming."),
        new("Legendary", "Zero tasks.\nSomeone screenshot this."),
        new("Gone Fishin'", "Out of tasks.\nBack whenever."),
        new("Standing Ovation", "The crowd goes wild.\nYour list is empty."),
        new("Wrapped Up", "Everything's done.\nThat's a wrap on today."),
    ];

    /// <summary>
    /// Inbox-context table.
    /// </summary>
    public static readonly IReadOnlyList<EmptyStateMessage> Inbox =
    [
        new("All Sorted", "Every task has a home.\nNothing left to organize."),
        new("Filed Away", "Inbox empty.\nEverything's where it belongs."),
        new("Spotless", "Not a single stray task.\nMarie Kondo would be proud."),
        new("Ship Shape", "Everything stowed, nothing loose.\nReady to sail."),
        new("Squeaky Clean", "Inbox scrubbed.\nYou could eat off this thing."),
        new("Suspiciously Tidy", "Every task accounted for.\nWe're watching you."),
        new("Nothing to See Here", "Move along.\nThe inbox is handled."),
        new("Inbox? What Inbox?", "It's so empty\nyou forgot it existed."),
        new("Immaculate", "Not a thing out of place.\nIt's almost unsettling."),
        new("Zero Loose Ends", "Every task has a project.\nNothing dangling awkwardly."),
        new("Put Away", "All tasks shelved properly.\nThe inbox is at peace."),
        new("Label Maker Energy", "Everything tagged, sorted, and filed\nwith frightening precision."),
        new("The Librarian", "Every task cataloged.\nDewey Decimal would approve."),
        new("Cleared for Takeoff", "Inbox processed.\nYou're ready to fly."),
        new("Tupperware Drawer", "Everything has a lid,\nand they all match. Incredible."),
        new("Scary Organized", "Zero unassigned tasks.\nAre you okay? That's impressive."),
        new("Gone Without a Trace", "The inbox was here.\nNow it's not. You're welcome."),
        new("Color Coded", "Everything organized.\nProbably by priority too, you overachiever."),
        new("Folded and Stacked", "Every task in its project,\ncrisp as fresh laundry."),
        new("Empty Nest", "All your tasks have flown\nto their projects."),
    ];

    /// <summary>
    /// Today's tip lines.
    /// </summary>
    public static readonly IReadOnlyList<EmptyStateTip> TodayTips =
    [
        new EmptyStateTip("🔎", "Smart Input parses dates and times"),
        new EmptyStateTip("#", "Type # to pick a project"),
        new EmptyStateTip("🔁", "\"every week\" creates recurring tasks"),
        new EmptyStateTip("!!!", "\"!!!\" sets high priority, \"!!\" medium"),
    ];
}
