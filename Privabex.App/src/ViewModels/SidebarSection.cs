namespace Privabex.App.ViewModels;

/// <summary>
/// A place the sidebar or the shell can show. Settings keep the selected one by name, so
/// the names stay fixed; the numbers carry no meaning.
/// </summary>
public enum SidebarSection
{
    Today,
    Upcoming,
    Inbox,
    AllTasks,
    /// <summary>Completed tasks, shown as "History".</summary>
    Completed,
    Projects,
    Calendar,
    Notes,
    /// <summary>The personal notes, without the project notes.</summary>
    MyNotes,
    Templates,
    Friends,
    Stats,
    Activity,
    Search,
    Trash,
    Settings,
}
