using BravelyAccount.Onboarding;
using Privabex.App.Logging;
using Privabex.App.Models;

namespace Privabex.App.Onboarding;

/// <summary>
/// Keeps the shared onboarding state scoped to the current account.
///
/// <para>This app's store is one local file, so without this binding a second account
/// signing in on the same device would inherit the first account's persisted walkthrough
/// instead of being treated as a first run. Binding the same id again is a no-op.</para>
/// </summary>
public sealed class OnboardingAccountBinding
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Serialises binds so the store's account switch, the migration and the load of one bind never
    /// interleave with another.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _bound;
    /// <summary>
    /// Volatile because AccountId is read without taking the gate.
    /// </summary>
    private volatile string? _accountId;

    public OnboardingAccountBinding(IOnboardingStateStore store, AppSettings settings)
    {
        Store = store ?? throw new ArgumentNullException(nameof(store));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public IOnboardingStateStore Store { get; }

    /// <summary>The account currently bound, or null when no session is present.</summary>
    public string? AccountId => _accountId;

    /// <summary>
    /// Binds the shared store to the given account (or to none) and returns the state for it.
    /// </summary>
    public Task<OnboardingState> BindAsync(string? accountId, CancellationToken ct = default)
        => BindAsync(() => accountId, ct);

    /// <summary>
    /// Binds the shared state to whichever account is current when the queued bind actually
    /// lands: the account id is read after the gate is taken.
    /// </summary>
    public async Task<OnboardingState> BindAsync(
        Func<string?> currentAccountId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(currentAccountId);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Read after the gate is taken, so a bind queued behind another uses the account
            // current when it runs.
            var id = currentAccountId();
            // An empty id is treated as no account, so binding "" and null do not count as a
            // switch.
            if (string.IsNullOrEmpty(id)) id = null;
            // The first bind always switches, even to null, because nothing has been set on the
            // store yet.
            if (!_bound || !string.Equals(id, _accountId, StringComparison.Ordinal))
            {
                // The store is switched before the id is recorded; if the switch throws, the old
                // binding stays and the next bind retries.
                await Store.SetAccountAsync(id, ct).ConfigureAwait(false);
                _accountId = id;
                _bound = true;
                // The migration runs on every account change, so each account's own state gets
                // seeded or reopened the first time it is bound.
                await OnboardingV2Migration.SeedIfLegacyInstallAsync(Store, _settings, ct).ConfigureAwait(false);
            }

            return await Store.LoadAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
