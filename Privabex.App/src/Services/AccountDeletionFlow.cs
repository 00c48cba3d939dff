using Privabex.App.Logging;

namespace Privabex.App.Services;

/// <summary>
/// The account-deletion USER STORY, pure and transport-injectable so it is
/// unit-testable without any HTTP — it never treats "offline" as "deleted":
///
/// <list type="number">
///  <item><description>Take the short-lived app-data token BEFORE closing the
///  account.</description></item>
///  <item><description><b>Close the Lanvabex account</b>. Offline returns
///  <see cref="AccountDeletionOutcome.Offline"/> and anything but Accepted
///  returns <see cref="AccountDeletionOutcome.Refused"/>; nothing is wiped in
///  either case.</description></item>
///  <item><description>Only after an Accepted close: purge the app data, then
///  clean up local data, and report Deleted.</description></item>
/// </list>
///
/// Subscription data is never touched here.
/// </summary>
public sealed class AccountDeletionFlow
{
    private readonly Func<CancellationToken, Task<string?>> takeDataToken;
    private readonly Func<CancellationToken, Task<AccountCloseResult>> closeAccount;
    private readonly Func<string, CancellationToken, Task<bool>> purgeAppData;
    private readonly Func<Task> localTeardown;
    private readonly Action? onAccepted;

    /// <param name="onAccepted">
    /// Optional hook fired once, the instant the whole account has
    /// definitively closed — before the app-data purge and local clean-up. Lets
    /// the owner cancel work the user no longer needs. Best-effort: a faulting
    /// hook can never hold up the rest of the deletion.
    /// </param>
    public AccountDeletionFlow(
        Func<CancellationToken, Task<string?>> takeDataToken,
        Func<CancellationToken, Task<AccountCloseResult>> closeAccount,
        Func<string, CancellationToken, Task<bool>> purgeAppData,
        Func<Task> localTeardown,
        Action? onAccepted = null)
    {
        this.takeDataToken =
            takeDataToken ?? throw new ArgumentNullException(nameof(takeDataToken));
        this.closeAccount = closeAccount ?? throw new ArgumentNullException(nameof(closeAccount));
        this.purgeAppData = purgeAppData ?? throw new ArgumentNullException(nameof(purgeAppData));
        this.localTeardown = localTeardown ?? throw new ArgumentNullException(nameof(localTeardown));
        this.onAccepted = onAccepted;
    }

    /// <summary>
    /// Runs the documented order and returns the HONEST outcome. Data is only
    /// purged and cleaned up once the close was accepted; "Offline" never
    /// sounds like success.
    /// </summary>
    public async Task<AccountDeletionOutcome> RunAsync(CancellationToken ct = default)
    {
        // 1) Take the app's short-lived token for the data purge.
        string? dataToken = null;
        try
        {
            // A failure here only skips the purge later. The account close still goes ahead.
            dataToken = await takeDataToken(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn("account", "Could not take the data token before deleting the account; the app-data purge will be skipped.", ex);
        }

        // 2) Close the account FIRST. Outcomes mean what they say, straight.
        AccountCloseResult close;
        try
        {
            close = await closeAccount(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Surprise off the transport — treat as Refused; nothing was wiped
            // and nothing is reported as "deleted".
            AppLog.Warn("account", "Closing the account faulted; nothing was removed.", ex);
            close = AccountCloseResult.Refused;
        }

        // Offline is tested before the general not-Accepted check; otherwise it would be reported
        // as Refused.
        if (close == AccountCloseResult.Offline)
        {
            return AccountDeletionOutcome.Offline;
        }

        if (close != AccountCloseResult.Accepted)
        {
            return AccountDeletionOutcome.Refused;
        }

        // The close is now confirmed — fire the owner's hook so work the user
        // no longer needs stops now. A faulting hook is ignored.
        try
        {
            // The hook runs synchronously, on whatever thread the close resumed on after
            // ConfigureAwait(false).
            onAccepted?.Invoke();
        }
        catch
        {
        }

        // 3) Only a confirmed close permits data deletion. When the purge
        //    fails, the scheduled account deletion still removes the data.
        if (!string.IsNullOrWhiteSpace(dataToken))
        {
            try
            {
                // CancellationToken.None is deliberate: once the close is confirmed, the caller
                // cancelling must not abort the purge. The outcome is Deleted either way.
                if (!await purgeAppData(dataToken, CancellationToken.None).ConfigureAwait(false))
                {
                    AppLog.Warn("account", "The app-data purge did not confirm; the scheduled account deletion removes the data.");
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("account", "The app-data purge faulted; the scheduled account deletion removes the data.", ex);
            }
        }
        else
        {
            AppLog.Warn("account", "No data token was available, so the app-data purge was not asked for; the scheduled account deletion removes the data.");
        }

        // 4) Local clean-up after the accepted close.
        try
        {
            // A failed teardown is only logged. The account has closed, so the outcome stays
            // Deleted.
            await localTeardown().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("account", "Local clean-up after the account deletion faulted.", ex);
        }

        return AccountDeletionOutcome.Deleted;
    }
}
