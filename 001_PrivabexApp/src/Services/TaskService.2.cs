using Privabex.Sync.Models;

namespace Privabex.App.Services;

public sealed partial class TaskService
{
    /// <summary>
    /// Save a copy of <paramref name="task"/> as a new task at the end of its list, with the
    /// same rights check, attribution and tallies as <see cref="CreateAsync"/>.
    /// <paramref name="surface"/> names where it was asked for (row, editor).
    /// </summary>
    public async Task DuplicateAsync(TLTask task, string surface, CancellationToken ct = default)
    {
        var (copy, _) = TaskOps.Duplicate(task, task.SortOrder, DateTimeOffset.UtcNow);
        if (await CreateAsync(copy, ct).ConfigureAwait(false))
            ViewsTelemetry.Track("task_duplicated", new Dictionary<string, object> { ["surface"] = surface });
    }
}
