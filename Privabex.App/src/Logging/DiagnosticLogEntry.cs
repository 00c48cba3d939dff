namespace Privabex.App.Logging;

/// <summary>One Diagnostic Log entry, as kept in the ring buffer and written to the log file.</summary>
public sealed record DiagnosticLogEntry(
    string Ts,
    string Level,
    string Category,
    string Msg,
    string? ExceptionType = null,
    string? ExceptionMessage = null);
