using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Privabex.App.Onboarding;

/// <summary>
/// The purchase claim's two verdicts and the refused-report tick loop.
/// </summary>
public static class PurchaseActivationRule
{
    // 30 attempts, backing off from 1s by 1.5x up to 8s; a throttled tick does not count
    // against them.
    public static readonly RetryBudget DefaultBudget = new(30, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(8), 1.5);

    /// <summary>
    /// Whether a key match proves the purchase for the access kind read at checkout: it does
    /// not when the account already held a trial or a subscription.
    /// </summary>
    public static bool KeyMatchProvesThePurchase(AccessStateKind kindAtCheckout) =>
        kindAtCheckout is not (AccessStateKind.TrialActive or AccessStateKind.Entitled);

    /// <summary>
    /// Whether the landing's activation step proves something here: only a paid grant may
    /// advance the wall.
    /// </summary>
    public static bool PurchaseLanded(AccessStateKind kind) => kind == AccessStateKind.Entitled;

    /// <summary>
    /// The refused-report tick loop: reads until the verdict shows the purchase landed, the
    /// session ends, or the budget runs out.
    /// </summary>
    /// <param name="readTick">One read per loop pass.</param>
    /// <param name="verdict">The current answer PurchaseLanded is tested against.</param>
    /// <param name="sessionLive">Checked right after every tick's read returns; a session that
    /// ended inside the read stops the loop.</param>
    public static async Task<bool> WaitForOwnershipAsync(
        Func<CancellationToken, Task<ActivationPollRead>> readTick,
        Func<AccessStateKind> verdict,
        Func<bool> sessionLive,
        RetryBudget budget,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken ct)
    {
        var throttledTicks = 0;
        // The attempt only advances on non-throttled ticks, so the loop increments it inside the
        // body.
        for (var attempt = 0; attempt < budget.MaxRetries;)
        {
            ct.ThrowIfCancellationRequested();

            var tick = await readTick(ct).ConfigureAwait(false);
            // Checked after the read rather than before, so a sign-out during a slow read stops
            // the loop instead of acting on a stale answer.
            if (!sessionLive()) return false;

            var backoff = budget.BackoffFor(attempt);
            // The server's retry-after wins when it is longer than the local backoff; e.g. a 5s
            // retry-after on the first 1s backoff waits 5s.
            var wait = tick.RetryAfter > backoff ? tick.RetryAfter : backoff;

            if (tick.Outcome == ActivationPollOutcome.Throttled)
            {
                // A throttled tick spends no attempt; its own counter bounds a server that
                // throttles forever.
                if (++throttledTicks > budget.MaxRetries * 2) return false;
                await delay(wait, ct).ConfigureAwait(false);
                continue;
            }

            // Only an answered tick consults the verdict; a refused or failed tick spends an
            // attempt and waits.
            if (tick.Outcome == ActivationPollOutcome.Answered &&
                PurchaseLanded(verdict()))
            {
                return true;
            }

            // Returning here skips the final delay, so the last attempt does not sleep before
            // giving up.
            if (++attempt >= budget.MaxRetries) return false;
            await delay(wait, ct).ConfigureAwait(false);
        }

        return false;
    }
}
