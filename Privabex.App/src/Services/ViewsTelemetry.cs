namespace Privabex.App.Services;

using System;
using System.Collections.Generic;

/// <summary>
/// The reconcile feature's event-only telemetry channel: a NAMED event carrying discrete
/// properties, nothing more. Privacy floor enforced by the callers, not here — no content, titles,
/// ids, error strings, or object names; counts stay bucketed. Until a sink is wired to
/// route through the app's one transport, events go nowhere.
/// </summary>
public static class ViewsTelemetry
{
    /// <summary>Production sink; null until a gateway is supplied.</summary>
    public static Action<string, IDictionary<string, object>> Sink { get; set; }

    public static void Track(string eventName, IDictionary<string, object> properties = null)
    {
        // Sink is copied into a local so that a concurrent reassignment between the null check and
        // the call cannot null it out.
        var sink = Sink;
        if (sink == null)
        {
            return;
        }
        // A null property map is replaced with an empty dictionary, so the sink never receives
        // null.
        try { sink(eventName, properties ?? new Dictionary<string, object>()); }
        catch { /* a broken gateway must never reach the user's action */ }
    }

    /// <summary>Viewer page counts: "1" | "2-5" | "6-20" | "21+".</summary>
    public static string CountBucket(int count) =>
        count <= 1 ? "1" : count <= 5 ? "2-5" : count <= 20 ? "6-20" : "21+";

    /// <summary>Row-takeover item counts: "1-5" | "6-10" | "11+".</summary>
    public static string ItemCountBucket(int count) =>
        count <= 5 ? "1-5" : count <= 10 ? "6-10" : "11+";
}
