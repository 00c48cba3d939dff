/*
 * Gives the three account-deletion outcomes: deleted, refused, or offline.
 */
namespace Privabex.App.Services;

public enum AccountDeletionOutcome
{
    Deleted = 0,
    Refused = 1,
    Offline = 2,
}
