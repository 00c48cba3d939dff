namespace BravelyAccount;

/// <summary>
/// Thrown when the diagnostics session is unavailable. The customer message
/// is small and stable.
/// </summary>
public sealed class DiagnosticsSessionUnavailableException : Exception
{
    /// <summary>
    /// A const, so the customer-facing text stays identical wherever it is shown.
    /// </summary>
    public const string CustomerMessage =
        "We couldn't confirm your account right now. Try again in a moment.";

    public DiagnosticsSessionUnavailableException() : base(CustomerMessage)
    { }
}
