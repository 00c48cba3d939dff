/*
 * Key codes with explicit values, plus a three-way handling result.
 */
namespace Privabex.App.Services;

#region types

public enum ProjectTagKey
{
    None = 0,
    Up = 1,
    Down = 2,
    /// <summary>
    /// Equals Up at 1, and Right likewise equals Down at 2.
    /// </summary>
    Left = 1,
    Right = 2,
    Accept = 3,
    Dismiss = 4,
}

public enum ProjectTagKeyResult
{
    NotHandled,
    Handled,
    Accepted,
}
#endregion
