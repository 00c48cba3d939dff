namespace Privabex.App.Services;

/// <summary>
/// The purchase record the paywall, settings and sign-in keep in step with the account: logged
/// in to the signed-in Bravely account, refreshed from the server's entitlement read, logged out
/// to the anonymous user on sign-out. Access itself is only ever what the server says.
/// </summary>
public sealed class EntitlementService
{
    private readonly BravelyAccountService _account;

    public EntitlementService(BravelyAccountService account)
    {
        _account = account ?? throw new ArgumentNullException(nameof(account));
    }

    /// <summary>The account the record belongs to; null for the anonymous user.</summary>
    public string? BravelyAccountId { get; private set; }

    public Task LogInAsync(string bravelyAccountId, CancellationToken ct)
    {
        BravelyAccountId = bravelyAccountId;
        return RefreshAsync(ct);
    }

    public Task LogOutAsync(CancellationToken ct = default)
    {
        BravelyAccountId = null;
        return Task.CompletedTask;
    }

    /// <summary>A live entitlement read for the logged-in account; nothing for the anonymous user.</summary>
    public Task RefreshAsync(CancellationToken ct = default) =>
        BravelyAccountId is null ? Task.CompletedTask : _account.RefreshIsProAsync(ct);
}
