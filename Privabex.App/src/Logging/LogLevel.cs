namespace Privabex.App.Logging;

/// <summary>The Diagnostic Log's levels, least to most severe (AppLog compares them).</summary>
public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
}
