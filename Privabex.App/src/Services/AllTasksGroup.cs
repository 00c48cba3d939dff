/*
 * Names the All Tasks grouping modes; ViewPreferences.AllTasksGroup starts at Flat, the zero
 * value.
 */
namespace Privabex.App.Services;

public enum AllTasksGroup
{
    Flat = 0,
    ByProject = 1,
    ByPriority = 2,
    ByDueDate = 3,
}
