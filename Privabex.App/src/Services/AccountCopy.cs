namespace Privabex.App.Services;

/// <summary>
/// Platform-neutral Account copy. The native headings, placeholders, guards,
/// and row labels live here so no shell invents its own copy.
/// </summary>
public static class AccountCopy
{
    // The confirmed action set of the account pages.
    public const string SignOut = "Sign Out";
    /// <summary>
    /// Same text as SignOut, but a separate constant, so the button label and the dialog title can
    /// differ.
    /// </summary>
    public const string SignOutTitle = "Sign Out";
    public const string SignOutMessage = "Are you sure you want to sign out?";
    public const string Cancel = "Cancel";

    // The quiet front-door rows, the same names on every platform.
    public const string SignedInAs = "Signed in as";
    public const string ManageSubscription = "Manage Subscription";
    public const string SyncPurchases = "Sync purchases";
    public const string ManageYourAccount = "Manage your account";
    public const string ManageDevices = "Manage devices";
    public const string ExportMyData = "Export my data";

    // Source footnotes.
    public const string YourLanvabexApps = "Your Lanvabex apps";
    public const string AppActive = "active";

    // Export.
    public const string YourData = "Your data";
    public const string ExportTasksCsv = "Export Tasks (CSV)…";
    public const string ExportAllDataJson = "Export All Data (JSON)…";

    // Sync purchases.
    public const string Syncing = "Syncing…";
    public const string PurchasesSynced = "Your purchases are synced.";
    public const string NoPurchaseYet =
        "No purchase found yet. It can take a moment to arrive, so try Sync purchases again shortly.";
    public const string CouldNotCheckPurchases =
        "Couldn't check your purchases just now. Please try again in a moment.";
    public const string SignInToSync = "Sign in first to sync your purchases.";

    // The destructive account action.
    public const string DeleteEntry = "Delete My Data & Account";
    public const string DeleteTitle = "Delete Account";
    public const string DeleteBody =
        "This permanently deletes your account, tasks, projects, notes, friends, " +
        "sharing data, and the sign-in account behind Todoing.ly.";
    /// <summary>
    /// The quoted word must match DeletePlaceholder; keep the two in step.
    /// </summary>
    public const string DeleteInstruction = "Type “delete” to confirm.";
    /// <summary>
    /// Also the word ConfirmsDeletion matches. " Delete " and "DELETE" pass; "deleted" and null do
    /// not.
    /// </summary>
    public const string DeletePlaceholder = "delete";
    /// <summary>
    /// A missing or expired session makes the close return Refused, which is why the note tells the
    /// user to sign in again.
    /// </summary>
    public const string DeleteNote =
        "This deletes your Todoing.ly data and sign-in account together. If your " +
        "session has expired, sign in again and retry deletion.";
    public const string DeleteConfirm = "Delete My Data & Account";
    public const string Deleting = "Deleting…";
    /// <summary>
    /// "Nothing was removed" holds because the flow wipes nothing unless the close was Accepted.
    /// </summary>
    public const string DeleteRefused =
        "We couldn't delete your account just now. Nothing was removed. Please try again.";
    /// <summary>
    /// Offline means the account state is unknown, so this text must never suggest the account was
    /// deleted.
    /// </summary>
    public const string DeleteOffline =
        "Couldn't reach your account. Check your connection and try again.";

    /// <summary>
    /// Deletion starts only on the exact confirmation word. Case and
    /// surrounding whitespace are forgiven, nothing more.
    /// </summary>
    public static bool ConfirmsDeletion(string? typed) =>
        string.Equals(typed?.Trim(), DeletePlaceholder, StringComparison.OrdinalIgnoreCase);

    /// <summary>The honest message for a deletion outcome that did not delete.</summary>
    public static string? DeleteError(AccountDeletionOutcome outcome) => outcome switch
    {
        AccountDeletionOutcome.Refused => DeleteRefused,
        AccountDeletionOutcome.Offline => DeleteOffline,
        _ => null,
    };

    /// <summary>
    /// The privacy-safe analytics reason for a deletion outcome — a bounded
    /// label, never the error text.
    /// </summary>
    public static string DeleteFailureReason(AccountDeletionOutcome outcome) => outcome switch
    {
        AccountDeletionOutcome.Refused => "refused",
        AccountDeletionOutcome.Offline => "offline",
        _ => "other",
    };
}
