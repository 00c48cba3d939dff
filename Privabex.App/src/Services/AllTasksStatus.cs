/*
 * Names the All Tasks date filters; ViewPreferences.AllTasksStatus starts at AllDates, the zero
 * value.
 */
namespace Privabex.App.Services;

public enum AllTasksStatus
{
    AllDates = 0,
    Overdue = 1,
    DueToday = 2,
    ThisWeek = 3,
    NoDate = 4,
}
