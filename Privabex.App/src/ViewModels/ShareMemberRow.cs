namespace Privabex.App.ViewModels;

using Privabex.Sync.Models;

/// <summary>
/// One member of a shared project, ready for the sharing card: who they are,
/// their current permissions as plain toggles, and whether this account may
/// change any of it.
///
/// <see cref="Editable"/> decides whether the controls are enabled; every
/// permission change is handed straight to the owning view model.
/// </summary>
public sealed class ShareMemberRow : ViewModelBase
{
    private readonly Action<ShareMemberRow> _applyPermissions;
    private readonly Action<ShareMemberRow> _remove;
    private readonly Action<ShareMemberRow>? _makeOwner;

    private bool _canView;
    private bool _canAdd;
    private bool _canEdit;
    private bool _canComplete;

    public ShareMemberRow(
        SharedProjectMember member,
        bool editable,
        Action<ShareMemberRow> applyPermissions,
        Action<ShareMemberRow> remove,
        Action<ShareMemberRow>? makeOwner = null)
    {
        UserId = member.UserId;
        DisplayName = !string.IsNullOrWhiteSpace(member.DisplayName)
            ? member.DisplayName!
            : !string.IsNullOrWhiteSpace(member.Email) ? member.Email! : "Member";
        Email = member.Email;
        IsOwner = member.IsOwner;
        // The owner's own permissions are not settable from here.
        Editable = editable && !member.IsOwner;

        _applyPermissions = applyPermissions;
        _remove = remove;
        _makeOwner = makeOwner;

        // Seeded from the member's permissions; without any, the member can
        // only view.
        _canView = member.Permissions?.CanView ?? true;
        _canAdd = member.Permissions?.CanAdd ?? false;
        _canEdit = member.Permissions?.CanEdit ?? false;
        _canComplete = member.Permissions?.CanComplete ?? false;

        // Both commands are bound to Editable, which never changes, so they never need
        // RaiseCanExecuteChanged.
        RemoveCommand = new RelayCommand(_ => _remove?.Invoke(this), () => Editable);
        MakeOwnerCommand = new RelayCommand(_ => _makeOwner?.Invoke(this), () => Editable && _makeOwner is not null);
    }

    /// <summary>Account id. This, not email, is what decides ownership and equality.</summary>
    public string UserId { get; }

    /// <summary>Friend label, falling back to email, then "Member".</summary>
    public string DisplayName { get; }

    /// <summary>Friend email, when there is one.</summary>
    public string? Email { get; }

    /// <summary>True for the account that owns the project. Owners are never removable.</summary>
    public bool IsOwner { get; }

    /// <summary>True when this account may change this row.</summary>
    public bool Editable { get; }

    public RelayCommand RemoveCommand { get; }

    public RelayCommand MakeOwnerCommand { get; }

    /// <summary>The role badge: "Owner" or "Member".</summary>
    public string RoleLabel => IsOwner ? "Owner" : "Member";

    /// <summary>Permission toggles only appear on non-owner rows.</summary>
    public bool ShowPermissions => !IsOwner;

    // The permission toggles; each change is applied right away.
    public bool CanView { get => _canView; set => SetPermission(ref _canView, value, nameof(CanView)); }

    public bool CanAdd { get => _canAdd; set => SetPermission(ref _canAdd, value, nameof(CanAdd)); }

    public bool CanEdit { get => _canEdit; set => SetPermission(ref _canEdit, value, nameof(CanEdit)); }

    public bool CanComplete { get => _canComplete; set => SetPermission(ref _canComplete, value, nameof(CanComplete)); }

    /// <summary>Builds the permission object the service expects from the current toggle values.</summary>
    public SharingPermissions ToPermissions() => new()
    {
        CanView = _canView,
        CanAdd = _canAdd,
        CanEdit = _canEdit,
        CanComplete = _canComplete,
    };

    private void SetPermission(ref bool field, bool value, string name)
    {
        // A row that is not editable ignores writes, and setting a toggle to its current value
        // sends no server call; every real change fires its own separate apply.
        if (!Editable || field == value) return;
        field = value;
        OnPropertyChanged(name);
        _applyPermissions?.Invoke(this);
    }
}
