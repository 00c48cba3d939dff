using System;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>
/// A linked member shown next to a shared template—who they are and
/// what they may change. Mirrors <c>ProjectSharingMemberRow</c> so the
/// template people section reads like the project one.
/// </summary>
/// <remarks>
/// The lead is the person's <b>display name</b>. A member who has set no name reads as
/// their address, and one with neither as "Member". The email gets its own softer line
/// only under a name, never on its own.
/// </remarks>
public sealed class TemplateMemberRow
{
    public TemplateMemberRow(SharedProjectMember member)
    {
        UserId = member.UserId;

        // Both fields are trimmed first, so a name of only spaces counts as unset and falls
        // through to the address, then to "Member".
        var name = member.DisplayName?.Trim();
        var email = member.Email?.Trim();

        // Name first; a member who has set none falls back to the address, then to the
        // generic term.
        Name = !string.IsNullOrWhiteSpace(name) ? name
             : !string.IsNullOrWhiteSpace(email) ? email
             : "Member";

        // The address earns its own line only next to a name. Where it IS the lead it is
        // already the line, and a second "name (email)" twin would say the same thing twice.
        Email = !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(email)
            ? email
            : null;

        // Only an explicit CanEdit of true grants full access; a member with no permissions
        // object, or CanEdit false, reads as read only.
        Access = member.Permissions?.CanEdit == true ? "Full Access" : "Read Only";
    }

    /// <summary>The member's account id—the key a remove request is made against.</summary>
    public string UserId { get; }
    public string Name { get; }

    /// <summary>
    /// The address, but only where a <i>name</i> is the lead; where the address is itself
    /// the lead a second line would only restate it. <c>null</c> hides the softer line.
    /// </summary>
    public string? Email { get; }
    public string Access { get; }
    /// <summary>
    /// Built from the lead line, so a nameless member's button reads "Remove User" plus their
    /// address, or plus "Member".
    /// </summary>
    public string RemoveLabel => "Remove User " + Name;
}
