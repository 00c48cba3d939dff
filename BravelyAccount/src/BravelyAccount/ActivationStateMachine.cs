namespace BravelyAccount;

/// <summary>
/// Where the session's activation stands: from launch, through the entitlement check, to a
/// purchase that is waiting to show up. Activation is the name callers give the post-checkout
/// wait.
/// </summary>
public enum ActivationState
{
    Unknown,
    Idle,
    PendingUserAction,
    EntitlementFreshValid,
    EntitlementFreshNone,
    EntitlementCachedValid,
    EntitlementUnresolved,
    EntitlementActive,
    NoEntitlement,
    PostCheckoutActivation,
    Failed,
    Activation = PostCheckoutActivation,
}

public enum ActivationEvent
{
    AppLaunched,
    AppLaunchedNoSession,
    BasFound,
    BasInvalid,
    EntitlementCheckFailure,
}

/// <summary>
/// HasSession: a stored session was found. FromCache: the launch is served from the signed
/// entitlement cache.
/// </summary>
public sealed record ActivationContext(bool HasSession, bool FromCache);

/// <summary>
/// Retry schedule: the wait before attempt n is Base × Factor^n, capped at Cap.
/// </summary>
public sealed record RetryBudget(int MaxRetries, TimeSpan Base, TimeSpan Cap, double Factor)
{
    public TimeSpan BackoffFor(int attempt)
    {
        var ms = Base.TotalMilliseconds * Math.Pow(Factor, Math.Max(0, attempt));
        return ms >= Cap.TotalMilliseconds ? Cap : TimeSpan.FromMilliseconds(ms);
    }
}

/// <summary>
/// The activation transitions. A resolved entitlement state (active, none, fresh or cached) is
/// kept by a found session and by a failed check; everything else moves as the event says.
/// </summary>
public sealed class ActivationStateMachine
{
    private readonly IReadOnlyDictionary<ActivationState, RetryBudget> budgets;

    public ActivationStateMachine(IReadOnlyDictionary<ActivationState, RetryBudget>? budgets = null)
    {
        this.budgets = budgets ?? new Dictionary<ActivationState, RetryBudget>();
    }

    public ActivationState Next(ActivationState current, ActivationEvent activationEvent, ActivationContext? context = null) =>
        activationEvent switch
        {
            ActivationEvent.AppLaunchedNoSession => ActivationState.PendingUserAction,
            ActivationEvent.BasInvalid => ActivationState.PendingUserAction,
            ActivationEvent.AppLaunched => context switch
            {
                { HasSession: false } => ActivationState.PendingUserAction,
                { FromCache: true } => ActivationState.EntitlementCachedValid,
                _ => ActivationState.EntitlementUnresolved,
            },
            ActivationEvent.BasFound or ActivationEvent.EntitlementCheckFailure =>
                IsResolved(current) ? current : ActivationState.EntitlementUnresolved,
            _ => current,
        };

    /// <summary>The retry schedule configured for a state; null when none is.</summary>
    public RetryBudget? GetRetryBudget(ActivationState state) =>
        budgets.TryGetValue(state, out var budget) ? budget : null;

    private static bool IsResolved(ActivationState state) => state is ActivationState.EntitlementActive
        or ActivationState.NoEntitlement or ActivationState.EntitlementFreshValid
        or ActivationState.EntitlementFreshNone or ActivationState.EntitlementCachedValid;
}

/// <summary>
/// Answered (also named Conclusive): the server answered and the list is its answer. Throttled:
/// it answered but limited polling, so wait RetryAfter. Unavailable: no answer.
/// </summary>
public enum ActivationPollOutcome
{
    Answered,
    Throttled,
    Unavailable,
    Conclusive = Answered,
}

/// <summary>
/// One read of an activation poll.
/// </summary>
public sealed record ActivationPollRead(IReadOnlyList<Entitlement> Entitlements, bool IsAnswer)
{
    public bool ActivationPollLimited { get; init; }

    public TimeSpan RetryAfter { get; set; }

    public ActivationPollOutcome Outcome => !IsAnswer
        ? ActivationPollOutcome.Unavailable
        : ActivationPollLimited ? ActivationPollOutcome.Throttled : ActivationPollOutcome.Answered;

    public static ActivationPollRead Answered(IReadOnlyList<Entitlement> entitlements) => new(entitlements, true);

    public static ActivationPollRead Unavailable() => new(Array.Empty<Entitlement>(), false);
}
