using System.Net;

namespace BravelyAccount.Internal;

internal sealed partial class IdentityThrottleHandler
{
    /// <summary>
    /// The guarded send: an open circuit answers 503 locally; a steady entitlement read inside
    /// the minimum interval (unless bypassed once or on the activation ladder) and a spent budget
    /// answer 429 locally, each with Retry-After. A request without a body is retried on network
    /// failures and 502/503/504, backing off by Retry-After or the exponential step, up to
    /// maxRetries times; telemetry is never retried.
    /// </summary>
    private async Task<HttpResponseMessage> SendGuardedAsync(
        HttpRequestMessage request, bool isEntitlementRead, IdentityRequestClass requestClass, CancellationToken ct)
    {
        if (requestClass.AffectsCircuitBreaker() && CircuitOpenRemaining() is var open && open > TimeSpan.Zero)
        {
            BravelyLog.Event(logger, BravelyLogLevel.Debug, "identity.throttle.circuit_open", Tag("path", request.RequestUri!.AbsolutePath));
            return LocalShortCircuit(HttpStatusCode.ServiceUnavailable, "circuit_open", open);
        }

        if (isEntitlementRead
            && !(request.Options.TryGetValue(BypassOnce, out var bypass) && bypass)
            && !(request.Options.TryGetValue(ActivationLadder, out var ladder) && ladder))
        {
            var key = request.RequestUri!.PathAndQuery + "#" + CredentialFingerprint(request);
            var since = Elapsed(lastEntitlementReadTicks.GetValueOrDefault(key));
            if (since < entitlementMinInterval)
                return LocalShortCircuit(HttpStatusCode.TooManyRequests, "entitlement_min_interval", entitlementMinInterval - since);
            lastEntitlementReadTicks[key] = clock.GetTimestamp();
        }

        if (!TryConsumeBudget(requestClass))
        {
            BravelyLog.Event(logger, BravelyLogLevel.Debug, "identity.throttle.budget_spent",
                Tag("limit", BudgetLimit(requestClass).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            return LocalShortCircuit(HttpStatusCode.TooManyRequests, "budget", NextTokenDelay(requestClass));
        }

        var retryable = requestClass.IsRetryable() && request.Content is null;
        for (var attempt = 0; ; attempt++)
        {
            var outgoing = attempt == 0 ? request : CloneRequest(request);
            HttpResponseMessage response;
            try
            {
                response = await base.SendAsync(outgoing, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (retryable && attempt < maxRetries)
            {
                RecordFailure(requestClass);
                await DelayAsync(BackoffFor(attempt), ct).ConfigureAwait(false);
                continue;
            }
            catch (HttpRequestException)
            {
                RecordFailure(requestClass);
                throw;
            }

            var status = (int)response.StatusCode;
            if (status < 500 && response.StatusCode != HttpStatusCode.TooManyRequests)
            {
                RecordSuccess(requestClass);
                return response;
            }

            RecordFailure(requestClass);
            if (!retryable || attempt >= maxRetries
                || response.StatusCode is not (HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout))
                return response;

            var wait = RetryAfter(response) ?? BackoffFor(attempt);
            response.Dispose();
            await DelayAsync(wait, ct).ConfigureAwait(false);
        }
    }

    /// <summary>A body-less copy of the request for a retry: method, URI, version, headers and options.</summary>
    private static HttpRequestMessage CloneRequest(HttpRequestMessage source)
    {
        var clone = new HttpRequestMessage(source.Method, source.RequestUri) { Version = source.Version };
        foreach (var header in source.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        foreach (var option in source.Options)
            ((IDictionary<string, object?>)clone.Options)[option.Key] = option.Value;
        return clone;
    }
}
