// The older copies of two methods of BravelyAccountManager.EntitlementsAndTrials.cs, moved out of it: the newer ones in
// the manager's other parts are built, so this file stays out of the build.
namespace BravelyAccount;

public sealed partial class BravelyAccountManager
{
    private async Task<bool> TryRefreshSessionOutOfBandAsync(CancellationToken ct)
    {
        // ownsEnding is true, so a refresh that fails hard may end the session from here.
        try { return await RefreshAsync(Account?.BravelyAccountId, ownsEnding: true, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (IsRefreshOutageFailure(ex))
        {
            TransientRefreshFailure = true;
            return false;
        }
        catch (BravelyApiException ex)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "session.out_of_band_refresh_refused", "/api/session/refresh",
                ex, $"status={ex.StatusCode};hard={RefreshFailure.IsHard(ex)}");
            return false;
        }
        catch (Exception ex)
        {
            BravelyLog.Handled(logger, BravelyLogLevel.Info,
                "session.out_of_band_refresh_refused", "/api/session/refresh", ex, "process_state");
            return false;
        }
    }


    /// <summary>
    /// Convenience lookup against the just-fetched entitlement (or cached, when
    /// the network was skipped). Calling this triggers one network read on cold
    /// cache.
    /// </summary>
    public async Task<bool> HasEntitlementAsync(string lookupKey, CancellationToken ct = default)
    {
        var list = await GetEntitlementsAsync(false, ct).ConfigureAwait(false);
        return EntitlementCache.ContainsEntitlement(list, lookupKey);
    }

}
