using System.Collections.Generic;

namespace Privabex.App.Services;

/// <summary>One keyword row in the smart input bar's reference card.</summary>
/// <param name="Keyword">The keyword as the user types it (e.g. <c>today</c>,
/// <c>every monday</c>), or an example (e.g. <c>every 2 days</c>).</param>
/// <param name="Description">The user-visible meaning of <paramref name="Keyword"/>.</param>
public sealed record SmartInputReferenceRow(string Keyword, string Description);

/// <summary>One section in the smart input bar's reference card.</summary>
/// <param name="Emoji">The section's emoji (e.g. <c>📅</c>).</param>
/// <param name="Title">The section's heading (e.g. "Dates", "Times").</param>
/// <param name="Rows">Every keyword row in this section, in display order.</param>
public sealed record SmartInputReferenceSection(string Emoji, string Title, IReadOnlyList<SmartInputReferenceRow> Rows);

/// <summary>One tip in the smart input bar's reference card.</summary>
/// <param name="Emoji">The tip's emoji prefix (e.g. <c>💡</c>).</param>
/// <param name="Text">The tip's body copy.</param>
public sealed record SmartInputTip(string Emoji, string Text);

/// <summary>What the smart input bar reads out of a task line (<c>NLParser</c>), as the reference
/// card lists it: one section per kind of phrase, then the tips.</summary>
public static class SmartInputReference
{
    public static IReadOnlyList<SmartInputReferenceSection> Sections { get; } =
    [
        new("📅", "Dates",
        [
            new("today, tomorrow", "That day"),
            new("friday, next friday", "The coming weekday"),
            new("next week, next month", "A week or a month from today"),
            new("in 3 days, in 2 weeks", "That long from today"),
            new("jan 5, 5th of march", "That date (add a year: jan 5 2027)"),
            new("2027-03-01", "That date"),
            new("end of month", "The month's last day"),
        ]),
        new("🕒", "Times",
        [
            new("9am, 5:30pm", "That time"),
            new("at 14:30, at 9", "That time"),
            new("noon, midnight", "12:00 or 0:00"),
        ]),
        new("🔁", "Repeats",
        [
            new("daily, weekly, monthly, yearly", "Every day, week, month or year"),
            new("every monday and thursday", "On those weekdays"),
            new("every weekday, every weekend", "Monday to Friday, or Saturday and Sunday"),
            new("every 2 days, every 3 weeks", "Every so many days, weeks, months or years"),
            new("every month on the 15th", "That day of each month"),
        ]),
        new("❗", "Priority",
        [
            new("!!!", "High priority"),
            new("!!", "Medium priority"),
        ]),
        new("#", "Projects",
        [
            new("#work", "Files the task in that project"),
        ]),
    ];

    public static IReadOnlyList<SmartInputTip> Tips { get; } =
    [
        new("🔎", "Smart Input parses dates and times"),
        new("#", "Type # to pick a project"),
        new("🔁", "\"every week\" creates recurring tasks"),
        new("💡", "Click × on a chip to keep that word in the title"),
        new("🔗", "Links in a title are left as they are"),
    ];

    /// <summary>The first three tips, for the empty Today list.</summary>
    public static IReadOnlyList<SmartInputTip> TodayTips { get; } = [.. Tips.Take(3)];
}
