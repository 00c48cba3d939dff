using System.Text.Json;
using System.Text.Json.Serialization;
using Privabex.Sync.Models;

namespace Privabex.Sync.Sync;

/// <summary>
/// The sync format: camelCase names, enums as camelCase strings, null properties left out (null
/// dictionary values are still written, which a Merge that clears a field relies on). Reads are
/// case-insensitive.
/// </summary>
public static class SyncJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            // The two enums with their own spellings come before the general enum converter, which
            // would otherwise take them.
            Converters = { new SyncOpTypeConverter(), new ActivityEventTypeConverter(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}

/// <summary>A server answer that is not a transport failure. Status 0 = no HTTP status.</summary>
public sealed class SyncException : Exception
{
    public SyncException(int status, string? serverError, string? message = null)
        : base(message ?? serverError ?? $"The sync server answered {status}.")
    {
        Status = status;
        ServerError = serverError;
    }

    public int Status { get; }

    /// <summary>The server's error text, if it sent one.</summary>
    public string? ServerError { get; }
}
