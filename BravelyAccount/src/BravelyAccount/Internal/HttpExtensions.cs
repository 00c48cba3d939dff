using System.Net.Http.Headers;

namespace BravelyAccount.Internal;

internal static class HttpExtensions
{
    internal const string AppSlugHeader = "X-Bravely-App-Slug";
    internal const string AppVersionHeader = "X-Bravely-App-Version";
    internal const string PlatformHeader = "X-Bravely-Platform";
    internal const string LibVersionHeader = "X-Bravely-Lib-Version";

    /// <summary>Names the calling app, its version, platform and lib version on every request.</summary>
    public static void ApplyBravelyClientHeaders(HttpRequestHeaders headers, BravelyConfig config)
    {
        headers.TryAddWithoutValidation(AppSlugHeader, config.AppSlug);
        headers.TryAddWithoutValidation(AppVersionHeader, config.ClientVersion);
        headers.TryAddWithoutValidation(PlatformHeader, config.Platform);
        headers.TryAddWithoutValidation(LibVersionHeader, config.LibVersion);
    }

    /// <summary>
    /// A Deprecation header (any value but "false") makes a policy; Sunset, when it parses as an
    /// HTTP date, is its end. Null when the response carries no Deprecation header.
    /// </summary>
    public static LibVersionPolicy? TryParseDeprecation(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Deprecation", out var values))
            return null;
        var value = values.FirstOrDefault()?.Trim();
        if (string.IsNullOrEmpty(value) || value.Equals("false", StringComparison.OrdinalIgnoreCase))
            return null;
        DateTimeOffset? sunset = response.Headers.TryGetValues("Sunset", out var sunsetValues)
            && DateTimeOffset.TryParse(sunsetValues.FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
            ? at
            : null;
        return new LibVersionPolicy(true, sunset, value);
    }

    /// <summary>
    /// The Retry-After wait: a delta as given, a date measured from now (a past date is zero).
    /// Null when absent.
    /// </summary>
    public static TimeSpan? RetryDelay(HttpResponseMessage response, DateTimeOffset now)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null)
            return null;
        if (retryAfter.Delta is { } delta)
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        if (retryAfter.Date is { } date)
            return date > now ? date - now : TimeSpan.Zero;
        return null;
    }
}
