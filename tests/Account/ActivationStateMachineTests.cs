/*
 * Checks the transitions of ActivationStateMachine.Next and the backoff growth of RetryBudget.
 * Each call passes the current state and the event explicitly, plus an ActivationContext for
 * launch events, so one machine instance can be shared across all assertions.
 */
using BravelyAccount;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class ActivationStateMachineTests
{
    private readonly ActivationStateMachine machine = new();

    [TestMethod]
    public void Launch_WithAndWithoutSession()
    {
        // A launch without a session, or a launch whose first context flag is false, goes to
        // PendingUserAction; a launch with that flag true goes to EntitlementUnresolved.
        Assert.AreEqual(ActivationState.PendingUserAction,
            machine.Next(ActivationState.Idle, ActivationEvent.AppLaunchedNoSession, new ActivationContext(false, false)));
        Assert.AreEqual(ActivationState.EntitlementUnresolved,
            machine.Next(ActivationState.Idle, ActivationEvent.AppLaunched, new ActivationContext(true, false)));
        Assert.AreEqual(ActivationState.PendingUserAction,
            machine.Next(ActivationState.Idle, ActivationEvent.AppLaunched, new ActivationContext(false, false)));
    }

    [TestMethod]
    public void FoundSessionOrFailedCheck_KeepResolvedStates_AndUnresolveOthers()
    {
        // Already-resolved states (Active, CachedValid) keep their state on BasFound or a failed
        // check, while PendingUserAction and Failed fall back to EntitlementUnresolved.
        Assert.AreEqual(ActivationState.EntitlementActive, machine.Next(ActivationState.EntitlementActive, ActivationEvent.BasFound));
        Assert.AreEqual(ActivationState.EntitlementCachedValid, machine.Next(ActivationState.EntitlementCachedValid, ActivationEvent.EntitlementCheckFailure));
        Assert.AreEqual(ActivationState.EntitlementUnresolved, machine.Next(ActivationState.PendingUserAction, ActivationEvent.BasFound));
        Assert.AreEqual(ActivationState.EntitlementUnresolved, machine.Next(ActivationState.Failed, ActivationEvent.EntitlementCheckFailure));
    }

    [TestMethod]
    public void InvalidSession_AsksForSignIn()
    {
        Assert.AreEqual(ActivationState.PendingUserAction, machine.Next(ActivationState.EntitlementActive, ActivationEvent.BasInvalid));
    }

    [TestMethod]
    public void RetryBudget_GrowsByFactorUpToCap()
    {
        // The arguments are 30, a 1s base, an 8s cap and a factor of 1.5. Attempt 2 gives 1 × 1.5²
        // = 2.25s; attempt 10 would be about 57.7s and is held at the 8s cap.
        var budget = new RetryBudget(30, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(8), 1.5);

        Assert.AreEqual(TimeSpan.FromSeconds(1), budget.BackoffFor(0));
        Assert.AreEqual(TimeSpan.FromSeconds(2.25), budget.BackoffFor(2));
        Assert.AreEqual(TimeSpan.FromSeconds(8), budget.BackoffFor(10));
    }
}
