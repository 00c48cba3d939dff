using Privabex.App.Services;

namespace Privabex.App.ViewModels;

/// <summary>One assignable person in a task's assignee picker. A change is published through a
/// callback.</summary>
public sealed class AssigneeChoiceViewModel : ViewModelBase
{
    private readonly System.Action _changed;
    private bool _isAssigned;

    public AssigneeChoiceViewModel(string userId, string name, bool isOwner, bool isMember,
                                   bool isAssigned, System.Action changed)
    {
        UserId   = userId;
        Name     = name;
        IsOwner  = isOwner;
        IsMember = isMember;
        // Written to the field, not the property, so the starting state never counts as a change.
        _isAssigned = isAssigned;
        _changed    = changed;
    }

    public string UserId   { get; }
    public string Name     { get; }
    public bool   IsOwner  { get; }
    public bool   IsMember { get; }

    public string Initial   => AssigneeBadges.Initial(Name);
    /// <summary>
    /// A non-member gets an empty label even when IsOwner is true.
    /// </summary>
    public string RoleLabel => IsMember ? (IsOwner ? "Owner" : "Member") : "";

    /// <summary>Two-way against the picker's checkbox. Setting it publishes the edit, once, and
    /// <b>only</b> when the value actually changed.</summary>
    public bool IsAssigned
    {
        get => _isAssigned;
        set
        {
            // SetField returns false when the value is unchanged, so re-binding the same checkbox
            // state never calls the callback.
            if (!SetField(ref _isAssigned, value))
                return;
            _changed();
        }
    }
}
