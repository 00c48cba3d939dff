/*
 * Holds the text for a launch held by an unreadable saved sign-in or an account that could not be
 * opened, plus the Sign in label.
 */
namespace Privabex.App.Onboarding;

public static class LaunchHoldCopy
{
    public const string StorageUnreadable = "We couldn't read the sign-in saved on this computer. Sign in again to keep going.";
    public const string AccountUnavailable = "We couldn't open your account on this computer.";
    public const string SignIn = "Sign in";
}
