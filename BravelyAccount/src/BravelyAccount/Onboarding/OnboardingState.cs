using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount.Onboarding;

/// <summary>
/// The device's onboarding progress: the welcome seen (first run), the walkthrough's steps done
/// or skipped, the step it stands at, and when it started. AccountId is the
/// account the progress belongs to (null before sign-in).
/// </summary>
public sealed record OnboardingState
{
    public static OnboardingState Empty { get; } = new();

    public bool FirstRunCompleted { get; init; }
    public bool OnboardingCompleted { get; init; }
    public IReadOnlyList<string> CompletedStepIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SkippedStepIds { get; init; } = Array.Empty<string>();
    public string? CurrentStep { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public string? AccountId { get; init; }
}

public interface IOnboardingStateStore
{
    Task<OnboardingState> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(OnboardingState state, CancellationToken ct = default);

    /// <summary>Scopes the store to an account (null: none); another account's walkthrough starts over.</summary>
    Task SetAccountAsync(string? accountId, CancellationToken ct = default);
}

/// <summary>
/// Keeps the onboarding state as one record in the account library's store. Switching to another
/// account keeps only the device's first-run stamp; progress made before any sign-in goes to the
/// account that signs in.
/// </summary>
public sealed class BravelyOnboardingStateStore : IOnboardingStateStore
{
    private const string StorageKey = "onboarding_state.v1";

    private readonly IBravelyStorage storage;

    public BravelyOnboardingStateStore(IBravelyStorage storage)
    {
        this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    /// <summary>A missing or unreadable record reads as Empty.</summary>
    public async Task<OnboardingState> LoadAsync(CancellationToken ct = default)
    {
        var bytes = await storage.GetSecretAsync(StorageKey, ct).ConfigureAwait(false);
        if (bytes is null) return OnboardingState.Empty;
        try
        {
            return JsonSerializer.Deserialize(bytes, OnboardingJsonContext.Default.OnboardingState) ?? OnboardingState.Empty;
        }
        catch (JsonException)
        {
            return OnboardingState.Empty;
        }
    }

    public Task SaveAsync(OnboardingState state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        return storage.SetSecretAsync(StorageKey, JsonSerializer.SerializeToUtf8Bytes(state, OnboardingJsonContext.Default.OnboardingState), ct);
    }

    public async Task SetAccountAsync(string? accountId, CancellationToken ct = default)
    {
        var state = await LoadAsync(ct).ConfigureAwait(false);
        if (accountId is null || string.Equals(state.AccountId, accountId, StringComparison.Ordinal)) return;
        await SaveAsync(state.AccountId is null
            ? state with { AccountId = accountId }
            : OnboardingState.Empty with { FirstRunCompleted = state.FirstRunCompleted, AccountId = accountId }, ct).ConfigureAwait(false);
    }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(OnboardingState))]
internal sealed partial class OnboardingJsonContext : JsonSerializerContext;
