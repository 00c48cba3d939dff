using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace BravelyAccount;

/// <summary>
/// Opt-in structured diagnostics sink. The library NEVER logs anything on its own:
/// with the default <see cref="NullBravelyAccountLogger"/> every instrumented path behaves as if
/// no logger existed. Construct an <see cref="ActionBravelyAccountLogger"/> (or your own
/// <see cref="IBravelyAccountLogger"/>) and pass it to the library entry points to receive
/// canonical events such as <c>oauth.disable_broker_failed</c> — each carrying stable,
/// secret-safe fields (error classification, status/error codes, endpoint names — never tokens,
/// codes, or exception messages, so server text can never leak via a field value).
/// </summary>
public interface IBravelyAccountLogger
{
    /// <summary>
    /// Records one structured event. Implementations must be cheap and MUST tolerate being called
    /// from any thread; the library guards every call so a faulting sink can never crash a
    /// host app.
    /// </summary>
    /// <param name="level">Event severity.</param>
    /// <param name="eventName">Stable, lower.dot.case event identifier (e.g. <c>oauth.disable_broker_failed</c>).</param>
    /// <param name="fields">
    /// Stable key/value context. Callers guarantee no secret material is present; sinks should
    /// treat this as already-sanitized.
    /// </param>
    void Log(BravelyLogLevel level, string eventName, IReadOnlyDictionary<string, string> fields);
}

/// <summary>
/// Event severity for <see cref="IBravelyAccountLogger"/>. Warnings cover swallowed-but-noteworthy
/// failures; info covers notable lifecycle transitions.
/// </summary>
public enum BravelyLogLevel
{
    /// <summary>
    /// Declaration order fixes the numeric values (Debug 0, Info 1, Warning 2, Error 3). Sinks that
    /// compare levels depend on it, so append new levels rather than reorder.
    /// </summary>
    Debug,
    Info,
    Warning,
    Error,
    Information = Info,
}

/// <summary>
/// Zero-overhead default sink: discards every event. All library call sites treat a
/// <c>NullBravelyAccountLogger</c> as "do not even build the field dictionary", so the
/// environment-off path performs no logging work at all.
/// </summary>
public sealed class NullBravelyAccountLogger : IBravelyAccountLogger
{
    /// <summary>
    /// The private constructor makes Instance the only value of this type. BravelyLog skips all
    /// work by a type test against it.
    /// </summary>
    private NullBravelyAccountLogger()
    {
    }

    /// <summary>
    /// The body is intentionally empty; every argument, including a null field map, is ignored.
    /// </summary>
    [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Interface contract shape; callers never see the concrete type.")]
    public void Log(BravelyLogLevel level, string eventName, IReadOnlyDictionary<string, string> fields)
    {
    }

    /// <summary>The shared no-op default used when a logger is not supplied.</summary>
    public static readonly NullBravelyAccountLogger Instance = new();
}

/// <summary>
/// Ready-made <see cref="IBravelyAccountLogger"/> that forwards every event to a delegate
/// (e.g. a host app's <c>ILogger</c>, an <see cref="System.Diagnostics.Debug"/> writer, or
/// an in-memory collector in tests).
/// </summary>
public sealed class ActionBravelyAccountLogger : IBravelyAccountLogger
{
    private readonly Action<BravelyLogLevel, string, IReadOnlyDictionary<string, string>> sink;

    /// <summary>Forwards each event to the supplied delegate.</summary>
    /// <param name="sink">Callback receiving <c>(level, eventName, fields)</c> for every event.</param>
    public ActionBravelyAccountLogger(Action<BravelyLogLevel, string, IReadOnlyDictionary<string, string>> sink)
    {
        // Rejecting null here means Log can invoke the delegate without a check.
        ArgumentNullException.ThrowIfNull(sink);
        this.sink = sink;
    }

    /// <inheritdoc />
    public void Log(BravelyLogLevel level, string eventName, IReadOnlyDictionary<string, string> fields)
        => this.sink(level, eventName, fields);
}

/// <summary>
/// Internal helpers that build secret-safe field dictionaries and guard the sink call so a
/// faulting <see cref="IBravelyAccountLogger"/> can never affect library behaviour.
/// </summary>
internal static class BravelyLog
{
    /// <summary>
    /// Emits a failure event with a fixed set of safe keys derived from the exception. Exception
    /// MESSAGES are deliberately not forwarded (server/parser text could carry secret material;
    /// the diagnostics contract is field/status only). For a <see cref="BravelyApiException"/> only
    /// the numeric status and the structured <c>error</c> code are attached — both server-side
    /// constants, never the message body.
    /// </summary>
    public static void Handled(this IBravelyAccountLogger logger, BravelyLogLevel level, string eventName, string route, Exception ex, string reason)
    {
        // The type test comes before any allocation, so the default logger costs neither the
        // dictionary nor the formatting.
        if (logger is NullBravelyAccountLogger)
        {
            return;
        }

        // Ordinal keys: lookups on these fixed ASCII names must not vary with culture.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["endpoint"] = route,
            ["classification"] = reason,
            ["exception"] = ex.GetType().Name,
        };
        // Only this exception type adds status and server error. Any other exception contributes
        // just its type name.
        if (ex is BravelyApiException api)
        {
            // Invariant culture keeps the status text, for example 400 becomes "400", independent
            // of the host's culture settings.
            fields["status"] = api.StatusCode.ToString(CultureInfo.InvariantCulture);
            // An empty server error is omitted, so the key is either absent or non-empty.
            if (!string.IsNullOrEmpty(api.ServerError))
            {
                fields["server_error"] = api.ServerError;
            }
        }

        // Emit, not logger.Log directly, so a throwing sink is contained.
        Emit(logger, level, eventName, fields);
    }

    /// <summary>Emits a lifecycle event with caller-supplied, already-safe fields.</summary>
    public static void Event(this IBravelyAccountLogger logger, BravelyLogLevel level, string eventName, IReadOnlyDictionary<string, string> fields)
    {
        if (logger is NullBravelyAccountLogger)
        {
            return;
        }

        // The caller's dictionary is handed to the sink as is; it is not copied.
        Emit(logger, level, eventName, fields);
    }

    private static void Emit(IBravelyAccountLogger logger, BravelyLogLevel level, string eventName, IReadOnlyDictionary<string, string> fields)
    {
        // A bare catch swallows every exception from the sink, and nothing is rethrown or retried.
        try
        {
            logger.Log(level, eventName, fields);
        }
        catch
        {
            // A faulting host sink must never crash the library.
        }
    }
}
