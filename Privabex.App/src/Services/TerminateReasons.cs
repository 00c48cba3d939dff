namespace Privabex.App.Services;

/// <summary>
/// The terminate reasons the crash reporter sends, kept in one place.
/// </summary>
public static class TerminateReasons
{
    public const string SyncStalled = "sync_stalled";
    public const string Manual = "manual";
    public const string Unknown = "unknown";

    /// <summary>Classify a synthetic <c>Exception.Message</c> back into a reason.</summary>
    public static string FromFailureMessage(string? message)
    {
        // Null, empty or whitespace messages classify as unknown.
        if (string.IsNullOrWhiteSpace(message)) return Unknown;
        // Matching is on lowercase substrings, so any message containing e.g. "token" counts as a
        // sync stall.
        var s = message.ToLowerInvariant();
        if (s.Contains("sync") || s.Contains("snapshot") || s.Contains("stall")
            || s.Contains("token") || s.Contains("bas "))
            return SyncStalled;
        return Unknown;
    }
}
