using BravelyAccount;

namespace Privabex.App.Onboarding;

/// <summary>
/// The launch hold's vocabulary and tap policy, so the account hold and the session-storage
/// hold behave as one screen.
/// </summary>
public static class LaunchHoldRule
{
    /// <summary>The held screen's single line, per hold.</summary>
    public static string Line(LaunchHold hold) => hold switch
    {
        LaunchHold.StorageUnreadable => "We couldn't read the sign-in saved on this computer. Sign in again to keep going.",
        LaunchHold.AccountUnavailable => "We couldn't open your account on this computer.",
        _ => "Checking your account…",
    };

    /// <summary>
    /// Which hold, if any, the restore outcome and the session-storage read call for. A
    /// launch with no restore outcome yet holds on storage.
    /// </summary>
    public static LaunchHold For(
        RestoreOutcome? restoreOutcome,
        bool restoreStorageUnreadable,
        StorageReadStatus sessionStorageStatus,
        bool sessionStorageHolding)
    {
        // A null outcome means restore has not answered yet, which reads as a plain storage wait,
        // never as unreadable.
        if (restoreOutcome is null)
            return LaunchHold.Storage;

        var unreadable = restoreOutcome is RestoreOutcome.StorageUnavailable;
        // Either an unreadable restore or a holding session store keeps the launch held; both
        // clear only when neither applies.
        if (!(unreadable || sessionStorageHolding))
            return LaunchHold.None;

        // The hold turns into the sign-in prompt only when one of the two reads reported
        // unreadable storage; otherwise the screen keeps waiting.
        var ask = restoreStorageUnreadable || sessionStorageStatus == StorageReadStatus.Unreadable;
        return ask ? LaunchHold.StorageUnreadable : LaunchHold.Storage;
    }

    /// <summary>Whether the held screen offers a fresh sign-in at all.</summary>
    public static bool OffersSignIn(LaunchHold hold) => hold == LaunchHold.StorageUnreadable;

    /// <summary>Whether the held screen offers a bare second look.</summary>
    public static bool OffersRetry(LaunchHold hold) =>
        hold is LaunchHold.StorageUnreadable or LaunchHold.AccountUnavailable;

    /// <summary>
    /// Whether the held screen asks again by itself with no control.
    /// </summary>
    public static bool AsksAgainByItself(LaunchHold hold) => hold == LaunchHold.Storage;
}
