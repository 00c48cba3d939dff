using System.Linq;

namespace Privabex.App.Services;

/// <summary>A confirmation dialog's copy.</summary>
/// <param name="Title">The dialog's heading.</param>
/// <param name="ConfirmLabel">The confirm button's label (e.g. "Remove", "Leave").</param>
/// <param name="Destructive">True where confirming destroys access, so the confirm
/// action reads as destructive.</param>
public sealed record ConfirmRequest(
    string Title,
    string Message,
    string ConfirmLabel,
    bool Destructive = true)
{
    /// <summary>Every confirm shares the same Cancel button.</summary>
    public string CancelLabel => "Cancel";
}

/// <summary>The project-sharing screens' user-visible copy. Display strings live here, apart
/// from the view logic, so a wording change skips the ViewModels.</summary>
public static class SharingCopy
{
    // Display-name gate.
    public const string DisplayNameTitle = "Set Your Name";
    /// <summary>
    /// The display-name gate's strings; Continue and Save are separate labels for the first-time
    /// prompt and a later edit.
    /// </summary>
    public const string DisplayNameMessage = "This is how others will see you in shared projects.";
    public const string DisplayNamePlaceholder = "Your name";
    public const string DisplayNameContinue = "Continue";
    public const string DisplayNameSave = "Save";
    public const string DisplayNameRow = "Display Name";
    public const string DisplayNameNotSet = "Not set";

    // Permission grid column headers.
    public const string View = "View";
    /// <summary>
    /// Permission grid headers, in the grid's column order.
    /// </summary>
    public const string Add = "Add";
    public const string Edit = "Edit";
    public const string MarkDone = "Mark Done";

    // Sharing action titles.
    public const string ShareProject = "Share Project";
    /// <summary>
    /// These titles double as dialog headings: LeaveProject heads the leave confirm, StopSharing
    /// heads its confirm and labels its button, MakeOwner labels the ownership button.
    /// </summary>
    public const string ShareInbox = "Share Inbox";
    public const string AddUser = "Add User";
    public const string StopSharing = "Stop Sharing";
    public const string LeaveProject = "Leave Project";
    public const string MakeOwner = "Make Owner";

    /// <summary>The owner's role label.</summary>
    public const string Owner = "Owner";

    /// <summary>A plain member's role label.</summary>
    public const string Member = "Member";

    // Interaction feedback strings.
    public const string NoFriendsYet = "No friends yet";
    /// <summary>
    /// Shown when adding a user has nobody to offer: no friends at all, or every friend already
    /// belongs to the project.
    /// </summary>
    public const string AllFriendsAreMembers = "All friends are already members";
    public const string SharedWithYou = "This project is shared with you.";
    public const string PermissionsFooter = "Tap checkboxes to change member permissions.";
    /// <summary>
    /// Both offline lines end with "Nothing has changed." so the user knows no partial change was
    /// made; stop sharing has its own wording.
    /// </summary>
    public const string OfflineNothingChanged = "You're offline. This needs a connection. Nothing has changed.";
    public const string OfflineStopSharing = "You're offline. Stop sharing needs a connection so nothing gets lost. Nothing has changed.";

    // The owner tried to leave; they must transfer ownership first.
    public const string TransferBeforeLeaving = "You must transfer ownership before leaving the project.";

    /// <summary>Remove a friend's dialog copy.</summary>
    public static ConfirmRequest RemoveFriend(string name) =>
        new("Remove Friend",
            $"Remove {Named(name, "this person")} from your friends? They won't be removed from any shared projects.",
            "Remove");

    /// <summary>Remove a member's dialog copy — its line follows whether this would convert
    /// the project back to personal (no other shared members remain).</summary>
    public static ConfirmRequest RemoveMember(bool isLastOtherMember) =>
        new("Remove Member",
            isLastOtherMember
                ? "This is the last shared member. Removing them will convert this project back to personal."
                : "This person will lose access to the project.",
            "Remove");

    /// <summary>Leave-project dialog copy — reuses the "Leave Project" title as the
    /// dialog heading.</summary>
    public static ConfirmRequest Leave(string projectName) =>
        new(LeaveProject,
            $"You will lose access to \"{Named(projectName, "this project")}\" and its shared tasks.",
            "Leave");

    /// <summary>Stop-sharing dialog copy — its line differs between the Inbox and an
    /// ordinary project.</summary>
    public static ConfirmRequest StopSharingConfirm(string projectName, bool isInbox) =>
        new(StopSharing,
            isInbox
                ? "Your inbox will go back to being personal. All tasks will be preserved."
                : $"\"{Named(projectName, "This project")}\" will go back to being personal. Tasks and notes will be preserved.",
            StopSharing);

    /// <summary>Make-owner confirm copy — deliberately not destructive, unlike the others.</summary>
    public static ConfirmRequest MakeOwnerConfirm(string memberName) =>
        new($"Make {Named(memberName, "this member")} the owner?",
            "You'll stay in the project as a member with full access. Only the new owner can manage members, stop sharing or delete the project.",
            MakeOwner,
            Destructive: false);

    /// <summary>A member/project label with its fallback, trimming stray padding.</summary>
    private static string Named(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value!.Trim();
}
