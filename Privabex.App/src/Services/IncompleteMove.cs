namespace Privabex.App.Services;

/// <summary>One item that Move (cut+paste) could not finish, with the reason and the name of
/// the source project where the original stayed.</summary>
/// <param name="IsNote">Whether the item is a note rather than a task, so the summary can
/// pick the right noun.</param>
public sealed record IncompleteMove(string TaskId, bool DestinationRefused,
    string Reason, string SourceProjectName, bool IsNote = false)
{
    /// <summary>The <c>reason</c> value for a refusal on permission.</summary>
    public const string PermissionDenied = "permission_denied";

    /// <summary>This refusal's reason is permission - named in the summary's own words.</summary>
    public bool ForPermission => Reason == PermissionDenied;
}
