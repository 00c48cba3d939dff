namespace Privabex.App.Services;

/// <summary>
/// A share request that was refused. It carries the service's machine error code.
/// </summary>
public sealed class EntitlementShareException(string code, int statusCode) : Exception(code)
{
    /// <summary>
    /// Machine-readable error code from the service.
    /// </summary>
    /// <remarks>
    /// The client itself uses not_signed_in (401, no token) and request_failed
    /// (no usable code in the response).
    /// </remarks>
    public string Code { get; } = code;

    /// <summary>
    /// HTTP status returned by the service for the refusal.
    /// </summary>
    public int StatusCode { get; } = statusCode;
}
