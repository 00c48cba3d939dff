using Privabex.App.Services;

namespace Privabex.App.ViewModels;

/// <summary>
/// One day in the month grid, pre-shaped for the view.
/// </summary>
public sealed record CalendarDayModel(
    DateTime Date,
    string Day,
    bool InMonth,
    bool IsToday,
    bool IsSelected,
    CalendarDots Dots,
    string AccessibleName)
{
    /// <summary>
    /// These flags let the view bind to simple booleans instead of comparing against the dot enum.
    /// </summary>
    public bool HasDots => Dots != CalendarDots.None;
    public bool IsOverdueDot => Dots == CalendarDots.Overdue;
    public bool HasSecondDot => Dots == CalendarDots.Two;
}
