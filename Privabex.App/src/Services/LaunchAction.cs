namespace Privabex.App.Services;

#region types

/// <summary>
/// What to do as the app comes up: nothing, open a new task, or add a task.
/// </summary>
public enum LaunchAction
{
    /// <summary>
    /// None is the zero value, so an unset launch action opens nothing.
    /// </summary>
    None,
    NewTask,
    AddTask,
}
#endregion
