/*
 * Saves a project's settings through ProjectSettingsViewModel and checks that changing a kanban
 * column's title renames the column and moves the project's tasks in that column to the new name.
 */
using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;

namespace Privabex.Tests.App;

[TestClass]
public sealed class ProjectSettingsTests
{
    [TestMethod]
    public async Task SaveWritesTheSettingsAndTasksFollowARenamedColumn()
    {
        var dir = Directory.CreateTempSubdirectory("privabex-settings-").FullName;
        try
        {
            var data = new PrivabexDataService(dir, "acct-1", null, _ => Task.FromResult<string?>(null));
            var projects = new ProjectService(data);
            var tasks = new TaskService(data);
            await projects.CreateAsync(new Project { Id = "p1", Name = "Home", KanbanColumns = ["todo", "Waiting", "done"] });
            await tasks.CreateAsync(new TLTask { Id = "t1", Title = "Call the plumber", ProjectId = "p1", KanbanColumn = "Waiting" });

            // The initializer only changes fields on the view model; nothing is stored until
            // SaveAllAsync runs.
            var settings = new ProjectSettingsViewModel(projects, data.Projects.Single(), data.ProjectGroups, data, tasks)
            {
                Name = "House",
                HideFromToday = true,
            };
            // A column is found by its Key, which is the old name; setting Title gives the new
            // name that saving writes out.
            settings.Columns.Single(c => c.Key == "Waiting").Title = "On Hold";

            Assert.IsTrue(await settings.SaveAllAsync());
            var saved = data.Projects.Single();
            Assert.AreEqual("House", saved.Name);
            Assert.IsTrue(saved.HideFromToday);
            CollectionAssert.AreEqual(new[] { "todo", "On Hold", "done" }, saved.KanbanColumns);
            // t1 was in "Waiting" before the save and is in "On Hold" after it, so tasks follow
            // the renamed column.
            Assert.AreEqual("On Hold", data.LocateTask("t1")!.Task.KanbanColumn);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
