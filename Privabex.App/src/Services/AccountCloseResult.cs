/*
 * Gives the three results of an account-close request: accepted, refused, or offline.
 */
namespace Privabex.App.Services;

public enum AccountCloseResult
{
    Accepted = 0,
    Refused = 1,
    Offline = 2,
}
