using System.Text.Json;
using System.Text.Json.Nodes;
using Privabex.Sync;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.Tests.Sync;

[TestClass]
public sealed class SyncJsonTests
{
    private static JsonObject Wire<T>(T model) => JsonSerializer.SerializeToNode(model, SyncJson.Options)!.AsObject();

    private static T Back<T>(JsonObject wire) => wire.Deserialize<T>(SyncJson.Options)!;

    [TestMethod]
    public void Task_RoundTripsUnderTheWireNamesTaskOpsWrites()
    {
        var task = new TLTask
        {
            Id = "t1", Title = "Email Sam", DueDate = DueDates.ForCalendarDay(2026, 3, 4), DueTime = "09:00",
            Priority = TaskPriority.High, ProjectId = "p1", ReminderMinutes = 15, KanbanColumn = "todo",
            RecurringRule = new RecurringRule(RecurringFrequency.Weekly, 2, [1, 5], null),
            Subtasks = [new SubTask { Id = "s1", Title = "Draft", Unmodelled = new() { ["sortOrder"] = JsonSerializer.SerializeToElement(3) } }],
            AssigneeIds = ["u2"], AssigneeNames = new() { ["u2"] = "Ann" }, SharedProjectId = "p1",
        };

        var wire = Wire(task);

        Assert.AreEqual("high", (string?)wire["priority"]);
        Assert.AreEqual("weekly", (string?)wire["recurringRule"]!["frequency"]);
        Assert.AreEqual(2, (int)wire["recurringRule"]!["interval"]!);
        Assert.AreEqual(15, (int)wire["reminderMinutes"]!);
        Assert.AreEqual("Ann", (string?)wire["assigneeNames"]!["u2"]);
        Assert.AreEqual(3, (int)wire["subtasks"]![0]!["sortOrder"]!);
        Assert.IsFalse(wire.ContainsKey("notes"), "a null field is left out");
        foreach (var key in new[] { "id", "title", "dueDate", "dueTime", "projectId", "isCompleted", "createdAt", "updatedAt", "sortOrder", "kanbanColumn", "assigneeIds", "isDeleted", "sharedProjectId" })
            Assert.IsTrue(wire.ContainsKey(key), key);

        var back = Back<TLTask>(wire);
        Assert.AreEqual(TaskPriority.High, back.Priority);
        Assert.AreEqual(task.DueDate, back.DueDate);
        Assert.AreEqual(task.RecurringRule.Frequency, back.RecurringRule!.Frequency);
        CollectionAssert.AreEqual(new[] { 1, 5 }, back.RecurringRule.DaysOfWeek);
        Assert.AreEqual(3, back.Subtasks![0].Unmodelled!["sortOrder"].GetInt32());
        Assert.AreEqual("Ann", back.AssigneeNames!["u2"]);
    }

    [TestMethod]
    public void Template_RoundTripsAndTravelsInTheTemplateUpdateOp()
    {
        var template = new Template
        {
            Id = "tp1", Name = "Trip", Icon = "🧳", SharedTemplateId = "tp1",
            Items = [new TemplateItem { Id = "i1", Title = "Passport", SortOrder = 0 }, new TemplateItem { Id = "i2", Title = "Tickets", SortOrder = 1 }],
        };

        var wire = Wire(template);
        Assert.AreEqual("Tickets", (string?)wire["items"]![1]!["title"]);
        Assert.AreEqual(1, (int)wire["items"]![1]!["sortOrder"]!);
        Assert.AreEqual("tp1", (string?)wire["sharedTemplateId"]);
        var back = Back<Template>(wire);
        Assert.AreEqual("Passport", back.Items[0].Title);

        var op = TemplateUpdateOp.For("tp1", back.Name, back.Icon!, back.Items);
        Assert.IsTrue(TemplateUpdateOp.Is(op));
        Assert.AreEqual("merge", JsonSerializer.SerializeToNode(op, SyncJson.Options)!["op"]!.GetValue<string>());
        var (name, icon, items) = TemplateUpdateOp.Read(op);
        Assert.AreEqual("Trip", name);
        Assert.AreEqual("🧳", icon);
        Assert.AreEqual("i2", items![1].Id);
    }

    [TestMethod]
    [DataRow("task_added", ActivityEventType.TaskAdded, "task_added")]
    [DataRow("task_created", ActivityEventType.TaskAdded, "task_added")]
    public void ActivityEventType_ReadsEachSpellingAndWritesTheCurrentOne(string wire, ActivityEventType expected, string written)
    {
        var evt = JsonSerializer.Deserialize<ActivityEvent>($$"""{"id":"e1","type":"{{wire}}","actorId":"u1"}""", SyncJson.Options)!;

        Assert.AreEqual(expected, evt.Type);
        Assert.AreEqual(written, (string?)JsonSerializer.SerializeToNode(evt, SyncJson.Options)!["type"]);
    }

    [TestMethod]
    public void ActivityEventType_UnknownSpellingIsRefused()
        => Assert.ThrowsExactly<JsonException>(() =>
            JsonSerializer.Deserialize<ActivityEvent>("""{"id":"e1","type":"Task_Added"}""", SyncJson.Options));

    [TestMethod]
    public void RecurringRule_StepsByCalendarDayAndStopsAtTheEndDate()
    {
        var wednesday = DueDates.ForCalendarDay(2026, 3, 4);
        DateOnly Day(DateTimeOffset? d) => DateOnly.FromDateTime(d!.Value.LocalDateTime);

        // Weekly on Monday and Friday: the Friday of the same week, then the Monday two weeks on.
        var weekly = new RecurringRule(RecurringFrequency.Weekly, 2, [1, 5], null);
        Assert.AreEqual(new DateOnly(2026, 3, 6), Day(weekly.NextOccurrence(wednesday)));
        Assert.AreEqual(new DateOnly(2026, 3, 16), Day(weekly.NextOccurrence(DueDates.ForCalendarDay(2026, 3, 6))));
        // Month ends clamp; the end date is inclusive and the step past it is none.
        Assert.AreEqual(new DateOnly(2026, 2, 28), Day(new RecurringRule(RecurringFrequency.Monthly, 1, null, null).NextOccurrence(DueDates.ForCalendarDay(2026, 1, 31))));
        var ending = new RecurringRule(RecurringFrequency.Daily, 1, null, DueDates.ForCalendarDay(2026, 3, 5));
        Assert.AreEqual(new DateOnly(2026, 3, 5), Day(ending.NextOccurrence(wednesday)));
        Assert.IsNull(ending.NextOccurrence(DueDates.ForCalendarDay(2026, 3, 5)));
    }
}
