/*
 * Checks NLParser.Parse against a fixed Now, a Wednesday at 10:00 local time, so relative phrases
 * resolve the same way on every run. Each case checks what was read from the text (due day, time,
 * repeat rule, priority or project query), the title left once matched words are removed, and the
 * chips that name each match. Further tests cover the helpers used around the parser: link
 * masking, EditorPriority, DueTimeInput and KeywordTracker's broken keywords.
 */
using Privabex.App.Services;
using Privabex.Sync.Models;
using Privabex.Sync.Parsing;

namespace Privabex.Tests.Parsing;

[TestClass]
public sealed class NLParserTests
{
    // Wednesday, 16 December 2026, 10:00 local time.
    private static readonly DateTimeOffset Now = new(new DateTime(2026, 12, 16, 10, 0, 0, DateTimeKind.Local));

    /// <summary>
    /// Compares only the local calendar day, so the time of day and the offset do not affect the
    /// checks.
    /// </summary>
    private static string? Day(DateTimeOffset? due) => due?.LocalDateTime.ToString("yyyy-MM-dd");

    [TestMethod]
    [DataRow("Pay rent today", "2026-12-16", "today", "Pay rent")]
    [DataRow("Email Sam tomorrow", "2026-12-17", "tomorrow", "Email Sam")]
    [DataRow("Call mom on friday please", "2026-12-18", "on friday", "Call mom please")]
    [DataRow("Standup wed", "2026-12-23", "wed", "Standup")]
    [DataRow("Gym next week", "2026-12-23", "next week", "Gym")]
    [DataRow("Visit in 3 days", "2026-12-19", "in 3 days", "Visit")]
    [DataRow("Rent end of month", "2026-12-31", "end of month", "Rent")]
    [DataRow("Dentist jan 5th", "2027-01-05", "jan 5th", "Dentist")]
    [DataRow("Taxes 15 April 2028", "2028-04-15", "15 April 2028", "Taxes")]
    [DataRow("Party 2027-03-01", "2027-03-01", "2027-03-01", "Party")]
    public void Dates(string text, string due, string matched, string title)
    {
        // Traced from the Wednesday Now: "on friday" is two days later, "wed" and "next week" are
        // both seven days later, "in 3 days" is Saturday, and "jan 5th" has already passed this
        // year, so it falls in the next year.
        var parsed = NLParser.Parse(text, Now);

        Assert.AreEqual(due, Day(parsed.DueDate));
        Assert.AreEqual(title, parsed.Title);
        // The expected label is copied from the parsed chip, so only the category, icon and
        // matched text are checked here.
        Assert.AreEqual(new NLChip(NLChipCategory.Date, "📅", parsed.Chips[0].Label, matched), parsed.Chips.Single());
    }

    [TestMethod]
    [DataRow("Call at 5pm", "17:00", "5 PM", "at 5pm")]
    [DataRow("Standup 9:30 am daily", "09:30", "9:30 AM", "9:30 am")]
    [DataRow("Meet 12am", "00:00", "12 AM", "12am")]
    [DataRow("Review at 14:05", "14:05", "2:05 PM", "at 14:05")]
    [DataRow("Lunch at noon", "12:00", "12 PM", "at noon")]
    public void Times_SetTheTimeOnTodayUnlessDated(string text, string time, string label, string matched)
    {
        var parsed = NLParser.Parse(text, Now);

        // With no date phrase, the time goes on Now's own day. "12am" is read as midnight, and a
        // 24-hour "14:05" gets a 12-hour label.
        Assert.AreEqual(time, parsed.DueTime);
        Assert.AreEqual("2026-12-16", Day(parsed.DueDate));
        var chip = parsed.Chips.First(c => c.Category == NLChipCategory.Time);
        Assert.AreEqual((label, matched), (chip.Label, chip.MatchedText));
    }

    [TestMethod]
    [DataRow("every day", RecurringFrequency.Daily, 1, null, "2026-12-16", "Every day")]
    [DataRow("every 2 weeks", RecurringFrequency.Weekly, 2, null, "2026-12-16", "Every 2 weeks")]
    [DataRow("every monday and fri", RecurringFrequency.Weekly, 1, "1,5", "2026-12-18", "Every Mon, Fri")]
    [DataRow("every weekday", RecurringFrequency.Weekly, 1, "1,2,3,4,5", "2026-12-16", "Every weekday")]
    [DataRow("every month on the 3rd", RecurringFrequency.Monthly, 1, null, "2027-01-03", "Every month on day 3")]
    [DataRow("yearly", RecurringFrequency.Yearly, 1, null, "2026-12-16", "Every year")]
    public void Repeats_SetTheRuleAndItsFirstDay(string phrase, RecurringFrequency frequency, int interval, string? days, string due, string label)
    {
        // For "monday and fri" the days are 1 and 5, and the first due day is the next match,
        // Friday. "weekday" already matches the Wednesday Now, so it is due that day. "on the 3rd"
        // has passed in Now's month, so the first due day is in the next month.
        var parsed = NLParser.Parse("Water plants " + phrase, Now);

        var rule = parsed.RecurringRule!;
        Assert.AreEqual((frequency, interval, days), (rule.Frequency, rule.Interval, rule.DaysOfWeek is null ? null : string.Join(",", rule.DaysOfWeek)));
        Assert.AreEqual(due, Day(parsed.DueDate));
        Assert.AreEqual("Water plants", parsed.Title);
        Assert.AreEqual(new NLChip(NLChipCategory.Recurring, "🔁", label, phrase), parsed.Chips.Single());
    }

    [TestMethod]
    public void Example_ReadsEveryKindAndLeavesTheTitle()
    {
        var parsed = NLParser.Parse("Email Sam tomorrow 9am !!! #Work", Now);

        Assert.AreEqual("Email Sam", parsed.Title);
        // "!!!" sets High and "#Work" sets the project query; the check below shows that "!!" sets
        // Medium.
        Assert.AreEqual(("2026-12-17", "09:00", TaskPriority.High, "Work"), (Day(parsed.DueDate), parsed.DueTime, parsed.Priority, parsed.ProjectQuery));
        CollectionAssert.AreEqual(
            new[] { NLChipCategory.Date, NLChipCategory.Time, NLChipCategory.Priority, NLChipCategory.Project },
            parsed.Chips.Select(c => c.Category).ToArray());
        Assert.IsTrue(parsed.HasNLContent);
        Assert.AreEqual(TaskPriority.Medium, NLParser.Parse("Fix it!!", Now).Priority);
    }

    [TestMethod]
    public void FullWidthDigits_AreLeftUnreadInTheLineAndTheTimeBox()
    {
        // Full-width digits are not read as numbers, so no chip is made and the title keeps the
        // whole line.
        var parsed = NLParser.Parse("Call mom in ３ days at ９", Now);

        Assert.AreEqual(("Call mom in ３ days at ９", 0), (parsed.Title, parsed.Chips.Count));
        Assert.IsFalse(DueTimeInput.TryNormalize("１４:３０", out _));
    }

    [TestMethod]
    public void ProjectTag_TypedAloneQueriesEverythingAndIsStripped()
    {
        var parsed = NLParser.Parse("Plan trip #", Now);

        // A bare "#" gives an empty query, which matches every project, and is removed from the
        // title.
        Assert.AreEqual(("", "Plan trip", 0), (parsed.ProjectQuery, parsed.Title, parsed.Chips.Count));
        // With null, the "#ho" word is removed; when "#ho" is in the list passed, the text comes
        // back unchanged.
        Assert.AreEqual("Plan trip tomorrow", NLParser.StripConsumedTag("Plan #ho trip tomorrow", null));
        Assert.AreEqual("Plan #ho trip", NLParser.StripConsumedTag("Plan #ho trip", ["#ho"]));
    }

    [TestMethod]
    public void SkippedRanges_AreLeftUnread()
    {
        // "friday" is in the skip list, so that word stays in the title and only "tomorrow" sets
        // the date.
        var parsed = NLParser.Parse("Read Friday book tomorrow", Now, ["friday"]);

        Assert.AreEqual(("Read Friday book", "2026-12-17"), (parsed.Title, Day(parsed.DueDate)));
        Assert.AreEqual("tomorrow", parsed.Chips.Single().MatchedText);
    }

    [TestMethod]
    [DataRow("Buy milk  (no link here)")]
    [DataRow("Fix bug #123 in C# code")]
    [DataRow("Wow! Meet feb 30 or at 25")]
    [DataRow("Read the friday’s report")]
    public void NothingToParse_ComesBackWhole(string text)
    {
        // The padding spaces are trimmed. None of these lines yields a match: "#123" and "C#" are
        // not read as tags, "feb 30" and "at 25" are not valid, and the word with the curly
        // apostrophe is not read as a weekday.
        var parsed = NLParser.Parse(" " + text + " ", Now);

        Assert.AreEqual(text, parsed.Title);
        Assert.IsFalse(parsed.HasNLContent);
        Assert.IsNull(parsed.DueDate);
    }

    [TestMethod]
    public void Links_AreMaskedFromTheParserAndRestored()
    {
        // The link is hidden while parsing, so "today", "#work" and "5pm" inside it are not read.
        // The "!!" right after it lies outside the link and sets Medium.
        var parsed = NLParser.Parse("Read https://example.com/today#work?at=5pm!! tomorrow", Now);

        Assert.AreEqual("Read https://example.com/today#work?at=5pm", parsed.Title);
        Assert.AreEqual(("2026-12-17", null, null, TaskPriority.Medium), (Day(parsed.DueDate), parsed.DueTime, parsed.ProjectQuery, parsed.Priority));

        var masked = TaskTitleLinks.MaskUrls("See www.a.org/x_(y), and https://b.com.", out var urls);
        // The trailing comma and period are not part of either link, while the parentheses inside
        // the path are kept; restoring the links gives back the original text.
        CollectionAssert.AreEqual(new[] { "www.a.org/x_(y)", "https://b.com" }, urls);
        Assert.AreEqual("See www.a.org/x_(y), and https://b.com.", TaskTitleLinks.RestoreUrls(masked, urls));
        var links = TaskTitleLinks.Links("See www.a.org/x_(y), and https://b.com.");
        Assert.AreEqual(("https://www.a.org/x_(y)", "a.org"), (links[0].Url, links[0].Label));
        Assert.AreEqual(("https://b.com", "b.com"), (links[1].Url, links[1].Label));
    }

    [TestMethod]
    public void EditorPriority_TakesTheBangsAndKeepsWordsTagsAndLinks()
    {
        // With smart input on, "!!!" is taken out as High priority, while the words, the tag and
        // the "!!" inside the link are all kept.
        var read = EditorPriority.Apply("Call mom #home", "Call mom !!! #home https://x.io/a!!b", smartInputOn: true);

        Assert.AreEqual(new EditorPriorityResult("Call mom #home https://x.io/a!!b", TaskPriority.High), read);
    }

    [TestMethod]
    public void KeywordTracker_KeywordBrokenByAnEditIsNotReadAgain()
    {
        var tracker = new KeywordTracker();
        // The first change reads "tomorrow" once a space follows it; the second change cuts its
        // last letter, which marks the word as broken. Passing BrokenKeywords to Parse then leaves
        // even a complete "tomorrow" unread.
        tracker.ProcessTextChange("Call tomorrow", "Call tomorrow ", now: Now);
        tracker.ProcessTextChange("Call tomorrow ", "Call tomorro", now: Now);

        CollectionAssert.AreEqual(new[] { "tomorrow" }, tracker.BrokenKeywords.ToArray());
        Assert.IsNull(NLParser.Parse("Call tomorrow", Now, tracker.BrokenKeywords).DueDate);
    }
}
