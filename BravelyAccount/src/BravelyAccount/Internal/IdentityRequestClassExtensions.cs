/*
 * Maps each request class to the budget, circuit-breaker and retry rules the throttle applies, and
 * converts classes to and from the request-class header string. Telemetry is the only class that
 * neither affects the circuit breaker nor retries. An unknown class maps to "steady" on the way
 * out, and a null or unrecognised header maps to Steady on the way in, so the two conversions
 * round-trip for every named class.
 */
namespace BravelyAccount.Internal;

internal static class IdentityRequestClassExtensions
{
    public static bool IsSteadyState(this IdentityRequestClass requestClass) =>
        requestClass == IdentityRequestClass.Steady;

    /// <summary>
    /// Only activation polls draw on the activation bucket. Confirmation and AuthRecovery, like
    /// Steady, fall through to the steady bucket in TryConsumeBudget.
    /// </summary>
    public static bool SpendsActivationBudget(this IdentityRequestClass requestClass) =>
        requestClass == IdentityRequestClass.ActivationPoll;

    public static bool SpendsTelemetryBudget(this IdentityRequestClass requestClass) =>
        requestClass == IdentityRequestClass.Telemetry;

    public static bool AffectsCircuitBreaker(this IdentityRequestClass requestClass) =>
        requestClass != IdentityRequestClass.Telemetry;

    public static bool IsRetryable(this IdentityRequestClass requestClass) =>
        requestClass != IdentityRequestClass.Telemetry;

    public static string ToHeaderValue(this IdentityRequestClass requestClass) => requestClass switch
    {
        IdentityRequestClass.Confirmation => "confirmation",
        IdentityRequestClass.ActivationPoll => "activation_poll",
        IdentityRequestClass.AuthRecovery => "auth_recovery",
        IdentityRequestClass.Telemetry => "telemetry",
        _ => "steady",
    };

    public static IdentityRequestClass Parse(string? headerValue) => headerValue switch
    {
        "confirmation" => IdentityRequestClass.Confirmation,
        "activation_poll" => IdentityRequestClass.ActivationPoll,
        "auth_recovery" => IdentityRequestClass.AuthRecovery,
        "telemetry" => IdentityRequestClass.Telemetry,
        _ => IdentityRequestClass.Steady,
    };
}
