/*
 * Sets the limits, windows and delays of the identity throttle handler. Production is one shared
 * instance holding the defaults, and because this is a record, variants can be derived with
 * with-expressions.
 */
namespace BravelyAccount.Internal;

internal sealed record IdentityThrottleOptions
{
    public int MaxRequestsPerMinute { get; init; } = 30;
    public int ActivationMaxRequestsPerMinute { get; init; } = 60;
    public int TelemetryMaxRequestsPerMinute { get; init; } = 30;
    /// <summary>
    /// The three class limits add up to 30 + 60 + 30 = 120, which equals this global cap.
    /// </summary>
    public int GlobalMaxRequestsPerMinute { get; init; } = 120;
    public TimeSpan EntitlementMinInterval { get; init; } = TimeSpan.FromSeconds(60);
    public int CircuitBreakerThreshold { get; init; } = 5;
    public TimeSpan CircuitBreakerOpenDuration { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan BackoffBase { get; init; } = TimeSpan.FromSeconds(1);
    public int MaxRetries { get; init; } = 3;

    public static IdentityThrottleOptions Production { get; } = new();
}
