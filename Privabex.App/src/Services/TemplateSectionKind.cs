/*
 * Four section kinds; SharedWithMe is value zero, so it is the default.
 */
namespace Privabex.App.Services;

#region types

public enum TemplateSectionKind
{
    SharedWithMe,
    Starters,
    Default,
    Custom,
}
#endregion
