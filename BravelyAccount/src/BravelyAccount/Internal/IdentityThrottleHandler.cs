/*
 * Rate-limits, coalesces and circuit-breaks outgoing identity HTTP requests as a
 * DelegatingHandler. SendAsync reads each request's class from the request-class header. Steady
 * GETs of the two entitlement paths are de-duplicated by path, query and credential, so concurrent
 * callers share one send and each gets a buffered copy; every other request goes straight to
 * SendGuardedAsync. Budgets are 60-second sliding windows kept as timestamp queues under one lock,
 * with a global cap checked ahead of a per-class cap. Non-telemetry successes and failures drive a
 * consecutive-failure circuit breaker under a second lock, and helpers derive waits, jittered
 * backoff and Retry-After delays, each capped at maxBackoff.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace BravelyAccount.Internal;

internal sealed partial class IdentityThrottleHandler : DelegatingHandler
{
    internal static readonly HttpRequestOptionsKey<bool> BypassOnce = new("Bravely.BypassOnce");

    internal static readonly HttpRequestOptionsKey<bool> ActivationLadder = new("Bravely.ActivationLadder");

    internal const string ActivationPollHeader = "X-Bravely-Activation-Poll";

    internal const string ActivationPollLimitedHeader = "X-Bravely-Activation-Poll-Limited";

    internal const string RequestClassHeader = "X-Bravely-Request-Class";

    /// <summary>
    /// True when any value of the limited header is exactly "1"; a missing header gives false.
    /// </summary>
    internal static bool IsBypassBudgetResponse(HttpResponseMessage response) =>
        response.Headers.TryGetValues(ActivationPollLimitedHeader, out var values)
        && values.Contains("1", StringComparer.Ordinal);

    /// <summary>
    /// Each queue holds the clock timestamps of admitted requests for one bucket;
    /// recentAllRequestTicks counts every admitted request, whatever its class.
    /// </summary>
    private readonly Queue<long> recentRequestTicks = new();
    private readonly Queue<long> recentActivationRequestTicks = new();
    private readonly Queue<long> recentTelemetryRequestTicks = new();
    private readonly Queue<long> recentAllRequestTicks = new();
    /// <summary>
    /// Guards all four timestamp queues, so a check and its enqueue happen atomically.
    /// </summary>
    private readonly object budgetLock = new();
    /// <summary>
    /// Guards consecutiveFailures and circuitOpenUntilTicks together; an open-until value of 0
    /// means the circuit is closed.
    /// </summary>
    private readonly object circuitLock = new();
    private readonly ConcurrentDictionary<string, long> lastEntitlementReadTicks = new(StringComparer.Ordinal);
    /// <summary>
    /// One Lazy per coalescing key, so at most one send runs per key while the entry exists.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<HttpResponseMessage>>> inFlight = new(StringComparer.Ordinal);

    private readonly int maxRequestsPerMinute;
    private readonly int activationMaxRequestsPerMinute;
    private readonly int telemetryMaxRequestsPerMinute;
    private readonly int globalMaxRequestsPerMinute;
    private readonly TimeSpan entitlementMinInterval;
    private readonly int circuitBreakerThreshold;
    private readonly TimeSpan circuitBreakerOpenDuration;
    private readonly TimeSpan maxBackoff;
    private readonly TimeSpan backoffBase;
    private readonly int maxRetries;

    private readonly TimeProvider clock;
    private readonly IBravelyAccountLogger logger;

    private int consecutiveFailures;
    private long circuitOpenUntilTicks;

    /// <summary>
    /// Null arguments fall back to a no-op logger, the system clock and the Production options.
    /// Every window, breaker deadline and delay reads the given TimeProvider.
    /// </summary>
    public IdentityThrottleHandler(
        IBravelyAccountLogger? logger = null,
        TimeProvider? clock = null,
        IdentityThrottleOptions? options = null)
    {
        this.logger = logger ?? NullBravelyAccountLogger.Instance;
        this.clock = clock ?? TimeProvider.System;
        var o = options ?? IdentityThrottleOptions.Production;
        maxRequestsPerMinute = o.MaxRequestsPerMinute;
        activationMaxRequestsPerMinute = o.ActivationMaxRequestsPerMinute;
        telemetryMaxRequestsPerMinute = o.TelemetryMaxRequestsPerMinute;
        globalMaxRequestsPerMinute = o.GlobalMaxRequestsPerMinute;
        entitlementMinInterval = o.EntitlementMinInterval;
        circuitBreakerThreshold = o.CircuitBreakerThreshold;
        circuitBreakerOpenDuration = o.CircuitBreakerOpenDuration;
        maxBackoff = o.MaxBackoff;
        backoffBase = o.BackoffBase;
        maxRetries = o.MaxRetries;
    }

    /// <summary>
    /// Identifies the credential without putting the raw Authorization value in the key. The first
    /// 8 bytes of its SHA-256 hash become 16 hex characters, and requests with no Authorization
    /// share "anonymous".
    /// </summary>
    private static string CredentialFingerprint(HttpRequestMessage request)
    {
        var authorization = request.Headers.Authorization?.ToString();
        if (string.IsNullOrEmpty(authorization))
        {
            return "anonymous";
        }

        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(authorization)), 0, 8);
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var requestClass = ReadRequestClass(request);
        var isEntitlementRead = IsSteadyStateEntitlementRead(request, requestClass);

        if (!isEntitlementRead)
        {
            return await SendGuardedAsync(request, isEntitlementRead, requestClass, cancellationToken)
                .ConfigureAwait(false);
        }

        var path = request.RequestUri!.AbsolutePath;
        // Including the credential fingerprint keeps callers with different credentials from
        // sharing one response for the same path and query.
        var key = request.RequestUri!.PathAndQuery + "#" + CredentialFingerprint(request);
        if (inFlight.TryGetValue(key, out var existing))
        {
            BravelyLog.Event(logger, BravelyLogLevel.Debug, "identity.throttle.coalesced", Tag("path", path));
            // Every caller, including the one that started the send, gets its own buffered copy to
            // own and dispose. The shared original is buffered once and never handed out.
            return await CloneResponseAsync(await existing.Value.ConfigureAwait(false), cancellationToken)
                .ConfigureAwait(false);
        }

        // The factory buffers the body so that each caller's CloneResponseAsync can read it again.
        // Lazy runs the factory once, so racing callers await the same task.
        var fresh = new Lazy<Task<HttpResponseMessage>>(async () =>
        {
            var response = await SendGuardedAsync(request, isEntitlementRead, requestClass, cancellationToken)
                .ConfigureAwait(false);
            if (response.Content is not null)
            {
                await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            }

            return response;
        });
        // Two callers can both miss TryGetValue. GetOrAdd keeps only one Lazy, and the loser
        // awaits the winner's task instead of starting a second send.
        var winner = inFlight.GetOrAdd(key, fresh);
        if (!ReferenceEquals(winner, fresh))
        {
            BravelyLog.Event(logger, BravelyLogLevel.Debug, "identity.throttle.coalesced", Tag("path", path));
            return await CloneResponseAsync(await winner.Value.ConfigureAwait(false), cancellationToken)
                .ConfigureAwait(false);
        }

        try
        {
            return await CloneResponseAsync(await fresh.Value.ConfigureAwait(false), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs only for the caller whose Lazy won, after its own copy is made. Later reads
            // then start a fresh send rather than reusing a finished response.
            inFlight.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// With no header the class is Steady; with several values only the first is parsed.
    /// </summary>
    private static IdentityRequestClass ReadRequestClass(HttpRequestMessage request) =>
        request.Headers.TryGetValues(RequestClassHeader, out var values)
            ? IdentityRequestClassExtensions.Parse(values.FirstOrDefault())
            : IdentityRequestClass.Steady;

    /// <summary>
    /// Only steady-state GETs of /api/entitlements or /api/account/entitlements (case-insensitive)
    /// qualify for coalescing; any other class, method or path does not.
    /// </summary>
    private static bool IsSteadyStateEntitlementRead(HttpRequestMessage request, IdentityRequestClass requestClass)
    {
        if (request.Method != HttpMethod.Get || request.RequestUri is null)
        {
            return false;
        }

        if (!requestClass.IsSteadyState())
        {
            return false;
        }

        var path = request.RequestUri.AbsolutePath;
        return path.Equals("/api/entitlements", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/account/entitlements", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The global window is checked first, then the class window. The global timestamp is enqueued
    /// only after the class check passes, so a class rejection spends nothing. Example: with 30
    /// steady requests in the last 60 s, a 31st steady request returns false while its global count
    /// stays unchanged.
    /// </summary>
    private bool TryConsumeBudget(IdentityRequestClass requestClass)
    {
        var now = clock.GetTimestamp();
        // The cutoff lies one minute back in clock ticks, which turns each queue into a 60-second
        // sliding window.
        var cutoff = now - (long)(clock.TimestampFrequency * 60);
        lock (budgetLock)
        {
            Prune(recentAllRequestTicks, cutoff);
            if (recentAllRequestTicks.Count >= globalMaxRequestsPerMinute)
            {
                return false;
            }

            if (requestClass.SpendsActivationBudget())
            {
                Prune(recentActivationRequestTicks, cutoff);
                if (recentActivationRequestTicks.Count >= activationMaxRequestsPerMinute)
                {
                    return false;
                }

                recentActivationRequestTicks.Enqueue(now);
            }
            else if (requestClass.SpendsTelemetryBudget())
            {
                Prune(recentTelemetryRequestTicks, cutoff);
                if (recentTelemetryRequestTicks.Count >= telemetryMaxRequestsPerMinute)
                {
                    return false;
                }

                recentTelemetryRequestTicks.Enqueue(now);
            }
            else
            {
                Prune(recentRequestTicks, cutoff);
                if (recentRequestTicks.Count >= maxRequestsPerMinute)
                {
                    return false;
                }

                recentRequestTicks.Enqueue(now);
            }

            recentAllRequestTicks.Enqueue(now);
            return true;
        }
    }

    /// <summary>
    /// Drops entries from the front while the oldest is before the cutoff, and stops at the first
    /// entry that is not.
    /// </summary>
    private static void Prune(Queue<long> bucket, long cutoff)
    {
        while (bucket.Count > 0 && bucket.Peek() < cutoff)
        {
            bucket.Dequeue();
        }
    }

    /// <summary>
    /// Confirmation, AuthRecovery and Steady all use the steady limit, matching the else branch of
    /// TryConsumeBudget.
    /// </summary>
    private int BudgetLimit(IdentityRequestClass requestClass) => requestClass switch
    {
        IdentityRequestClass.ActivationPoll => activationMaxRequestsPerMinute,
        IdentityRequestClass.Telemetry => telemetryMaxRequestsPerMinute,
        _ => maxRequestsPerMinute,
    };

    /// <summary>
    /// Returns how long until the fullest relevant window frees a slot, by taking the longer of the
    /// global and class waits. Example: with the steady window full and its oldest entry 45 s old,
    /// the wait is 15 s. When neither window is full it returns 1 s. The result is floored at 0.1 s
    /// and capped at maxBackoff.
    /// </summary>
    private TimeSpan NextTokenDelay(IdentityRequestClass requestClass)
    {
        var now = clock.GetTimestamp();
        var freq = clock.TimestampFrequency;
        double? Wait(Queue<long> bucket, int limit)
        {
            if (bucket.Count < limit || bucket.Count == 0)
            {
                return null;
            }

            // Seconds until the oldest timestamp leaves the 60-second window; it can fall below
            // zero if that entry is already stale, and the floor below then applies.
            return 60.0 - ((now - bucket.Peek()) / (double)freq);
        }

        double? longest;
        lock (budgetLock)
        {
            longest = Wait(recentAllRequestTicks, globalMaxRequestsPerMinute);
            var classWait = requestClass switch
            {
                IdentityRequestClass.ActivationPoll => Wait(recentActivationRequestTicks, activationMaxRequestsPerMinute),
                IdentityRequestClass.Telemetry => Wait(recentTelemetryRequestTicks, telemetryMaxRequestsPerMinute),
                _ => Wait(recentRequestTicks, maxRequestsPerMinute),
            };
            if (classWait is { } waiting && (longest is null || waiting > longest))
            {
                longest = waiting;
            }
        }

        var seconds = longest ?? 1.0;
        if (seconds < 0.1)
        {
            seconds = 0.1;
        }

        var delay = TimeSpan.FromSeconds(seconds);
        return delay > maxBackoff ? maxBackoff : delay;
    }

    /// <summary>
    /// Telemetry failures are ignored. The open deadline is set only while the circuit is closed,
    /// so further failures during an open period do not push it later.
    /// </summary>
    private void RecordFailure(IdentityRequestClass requestClass)
    {
        if (!requestClass.AffectsCircuitBreaker())
        {
            return;
        }

        lock (circuitLock)
        {
            consecutiveFailures++;
            if (consecutiveFailures >= circuitBreakerThreshold && circuitOpenUntilTicks == 0)
            {
                circuitOpenUntilTicks = clock.GetTimestamp()
                    + (long)(clock.TimestampFrequency * circuitBreakerOpenDuration.TotalSeconds);
                BravelyLog.Event(logger, BravelyLogLevel.Warning, "identity.throttle.circuit_tripped",
                    Tag("failures", consecutiveFailures.ToString(CultureInfo.InvariantCulture)));
            }
        }
    }

    /// <summary>
    /// Any non-telemetry success fully closes the circuit and clears the failure count.
    /// </summary>
    private void RecordSuccess(IdentityRequestClass requestClass)
    {
        if (!requestClass.AffectsCircuitBreaker())
        {
            return;
        }

        lock (circuitLock)
        {
            consecutiveFailures = 0;
            circuitOpenUntilTicks = 0;
        }
    }

    /// <summary>
    /// Returns the time left before the circuit closes, or zero when it is closed. When the
    /// deadline has passed, the circuit closes but the count is set to one below the threshold.
    /// With the default threshold of 5 the count becomes 4, so a single further failure reopens it.
    /// </summary>
    private TimeSpan CircuitOpenRemaining()
    {
        lock (circuitLock)
        {
            if (circuitOpenUntilTicks == 0)
            {
                return TimeSpan.Zero;
            }

            var remainingTicks = circuitOpenUntilTicks - clock.GetTimestamp();
            if (remainingTicks <= 0)
            {
                circuitOpenUntilTicks = 0;
                consecutiveFailures = circuitBreakerThreshold - 1;
                return TimeSpan.Zero;
            }

            return TimeSpan.FromSeconds(remainingTicks / (double)clock.TimestampFrequency);
        }
    }

    /// <summary>
    /// The delay doubles per attempt, with up to 50% random jitter added, capped at maxBackoff.
    /// Example with a 1 s base: attempt 0 gives 1000–1500 ms, and attempt 2 gives 4000–6000 ms.
    /// </summary>
    private TimeSpan BackoffFor(int attempt)
    {
        var exponential = backoffBase.TotalMilliseconds * Math.Pow(2, attempt);
        var jitter = Random.Shared.NextDouble() * exponential * 0.5;
        return TimeSpan.FromMilliseconds(Math.Min(exponential + jitter, maxBackoff.TotalMilliseconds));
    }

    /// <summary>
    /// Takes the delta form first, otherwise date minus now. The result is clamped to between zero
    /// and maxBackoff, so a date already past gives zero. No header, or a header with neither form,
    /// gives null.
    /// </summary>
    private TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null)
        {
            return null;
        }

        var delay = retryAfter.Delta
            ?? (retryAfter.Date is { } date ? date - DateTimeOffset.UtcNow : (TimeSpan?)null);
        if (delay is null)
        {
            return null;
        }

        if (delay < TimeSpan.Zero)
        {
            delay = TimeSpan.Zero;
        }

        return delay > maxBackoff ? maxBackoff : delay;
    }

    /// <summary>
    /// Zero or negative delays return at once. Otherwise the wait runs on the injected clock and
    /// ends early on cancellation.
    /// </summary>
    private async Task DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        if (delay <= TimeSpan.Zero)
        {
            return;
        }

        await Task.Delay(delay, clock, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A timestamp of 0 means nothing was recorded, so the elapsed time is MaxValue and any
    /// minimum-interval comparison is satisfied.
    /// </summary>
    private TimeSpan Elapsed(long sinceTimestamp)
    {
        if (sinceTimestamp == 0)
        {
            return TimeSpan.MaxValue;
        }

        return clock.GetElapsedTime(sinceTimestamp);
    }

    /// <summary>
    /// Builds a response locally, without contacting the server, carrying a JSON error body and a
    /// Retry-After header.
    /// </summary>
    private static HttpResponseMessage LocalShortCircuit(
        HttpStatusCode status, string reason, TimeSpan retryAfter)
    {
        var response = new HttpResponseMessage(status)
        {
            ReasonPhrase = "Bravely client throttle: " + reason,
            Content = new StringContent(
                "{\"error\":\"client_throttled\",\"reason\":\"" + reason + "\"}",
                Encoding.UTF8,
                "application/json"),
        };

        // Retry-After is rounded up to whole seconds with a minimum of 1. Example: 0.2 s becomes 1
        // and 2.1 s becomes 3.
        var seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
        response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(seconds));
        return response;
    }

    /// <summary>
    /// Makes a new response that the caller owns, with the status, reason, body bytes, Content-Type
    /// and response headers of the source. Among the content headers only Content-Type is carried
    /// over, and a source with no content yields an empty body.
    /// </summary>
    private static async Task<HttpResponseMessage> CloneResponseAsync(
        HttpResponseMessage source, CancellationToken ct)
    {
        var clone = new HttpResponseMessage(source.StatusCode)
        {
            ReasonPhrase = source.ReasonPhrase,
        };

        var bytes = source.Content is null
            ? []
            : await source.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        var content = new ByteArrayContent(bytes);
        var contentType = source.Content?.Headers.ContentType;
        if (contentType is not null)
        {
            content.Headers.ContentType = contentType;
        }

        clone.Content = content;

        foreach (var header in source.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return clone;
    }

    private static Dictionary<string, string> Tag(string k, string v) =>
        new(StringComparer.Ordinal) { [k] = v };
}
