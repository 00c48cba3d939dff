namespace BravelyAccount;

/// <summary>
/// Thrown on a non-2xx response from the API. The status and machine-readable
/// <c>error</c> string make retry logic straightforward.
/// </summary>
public sealed class BravelyApiException : Exception
{
    /// <summary>
    /// Holds the HTTP status of the non-2xx response.
    /// </summary>
    public int StatusCode { get; }
    public string? ServerError { get; }

    /// <summary>
    /// Parsed Retry-After on 429 (<see cref="System.Net.Http.Headers.RetryConditionHeaderValue.Delta" />).
    /// </summary>
    public TimeSpan? RetryAfter { get; init; }

    /// <summary>
    /// The message goes to the base Exception; status and server error are kept separately for
    /// retry decisions.
    /// </summary>
    public BravelyApiException(int statusCode, string? serverError, string message)
        : base(message)
    {
        StatusCode = statusCode;
        ServerError = serverError;
    }
}
