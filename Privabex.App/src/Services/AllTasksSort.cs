/*
 * Names the All Tasks sort orders; ViewPreferences.AllTasksSort starts at Default, the zero value.
 */
namespace Privabex.App.Services;

public enum AllTasksSort
{
    Default = 0,
    Priority = 1,
    DueDate = 2,
    Title = 3,
    Project = 4,
}
