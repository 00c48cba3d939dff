namespace Privabex.App.ViewModels;

#region types

public enum MoneySurfaceKind
{
    /// <summary>
    /// Chooser is the zero value, so an unset surface kind means the chooser.
    /// </summary>
    Chooser,
    Offers,
    Nudge,
    ExpiryChooser,
    FinalWall,
}

public enum NewProjectFriendState
{
    /// <summary>
    /// Add, Adding and Added follow one friend request from offer to done.
    /// </summary>
    Add,
    Adding,
    Added,
}

/// <summary>Top segment of a project page, and the rail icon that opens it.</summary>
public enum ProjectPageTab
{
    Tasks,
    Notes,
    Activity,
}
#endregion
