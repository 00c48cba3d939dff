namespace Privabex.App.Services;

/// Plain-language notices for outcomes that happen *alongside* a successful write.
/// <para>
/// Kept outside any View so the exact words are pinnable by a unit test.
/// </para>
public static class TaskWriteNotice
{
    /// <summary>
    /// These strings are public constants so tests can compare them exactly; changing the wording
    /// changes what those tests pin.
    /// </summary>
    public const string CouldNotAdd = "Couldn't add the task — try again.";
    public const string NotSyncingSaved = "Not syncing right now. Your changes are saved and will sync.";
    public const string NotSyncingEmail = "Not syncing right now. Confirm your email address, then try again.";
    public const string NotSyncingAccess = "Not syncing right now. We couldn't confirm your access.";

    /// <summary>
    /// The line after a task the person just made is held on this device.
    /// <para>
    /// <b>Only when writes were <i>stopping</i> — <see cref="SyncConnection.Stalled"/>.</b>
    /// Any other connection state says nothing now.
    /// </para>
    /// <para>
    /// <b>The reason decides the words.</b> A rejection of 401 or 402 means the access
    /// couldn't be confirmed, and a 403 means the account's email is unconfirmed — for
    /// them "your changes are saved and will sync" would be <i>false</i>. Any other
    /// reason, or none, gets that reassurance.
    /// </para>
    /// </summary>
    public static string? AfterSavedAdd(SyncStatus status, int? lastRejectionStatus)
    {
        // Every state but Stalled returns null, so the caller shows no line at all rather than an
        // empty one.
        if (status.Connection != SyncConnection.Stalled)
        {
            return null;
        }

        // Only the last rejection's status code decides the words; a null code, or any code not
        // listed, falls to the reassuring default.
        return lastRejectionStatus switch
        {
            401 or 402 => NotSyncingAccess,
            403 => NotSyncingEmail,
            _ => NotSyncingSaved,
        };
    }
}
