namespace BravelyAccount;

/// <summary>
/// Secret values are raw bytes keyed by string, so callers do their own encoding and decoding.
/// GetSecretAsync returns null for a key that holds nothing.
/// </summary>
public interface IBravelyStorage
{
    Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default);
    Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default);
    Task RemoveSecretAsync(string key, CancellationToken ct = default);
}

public interface IBravelyStoreIdentity
{
    string StoreIdentity { get; }
}

internal interface IStallObserver
{
    void OnStallCleared();
}

public enum StorageReadStatus
{
    Missing,
    Found,
    Unavailable,
    Unreadable,
    Absent = Missing,
}

public enum LaunchRoute
{
    App,
    Offer,
    SignIn,
    /// <summary>
    /// Alias of Offer: both hold value 1, so comparisons and switches cannot tell them apart.
    /// </summary>
    TrialChooser = Offer,
    Welcome = Hold + 1,
    SignInAccountAware = SignIn + 1,
    ConsentConfirm,
    Experience,
    Hold,
}

public enum RestoreOutcome
{
    NoSession,
    SignedIn,
    SignedInOffline,
    SessionInvalidated,
    NetworkUnavailableNoAccount,
    StorageUnavailable,
    Network,
    ServerError,
}
