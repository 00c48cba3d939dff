/*
 * Holds the banner, retry label and checking text for when plan setup could not finish on this
 * computer.
 */
namespace Privabex.App.Services;

public static class AccessRefreshCopy
{
    public const string Banner = "We could not finish setting up your plan on this computer. Your work is safe here and nothing is lost.";
    public const string Retry = "Try again";
    public const string Checking = "Checking your account…";
}
