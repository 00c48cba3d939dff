namespace BravelyAccount;

/// <summary>
/// The secret store could not be reached (locked keyring, I/O failure). Nothing is known about
/// the stored values.
/// </summary>
public sealed class BravelyStorageUnavailableException : Exception
{
    public BravelyStorageUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// A stored value exists but cannot be decrypted. It must not be read as absent.
/// </summary>
public sealed class BravelyStorageUnreadableException : Exception
{
    public BravelyStorageUnreadableException(string key, Exception inner)
        : base($"Stored secret '{key}' could not be read.", inner)
    {
        Key = key;
    }

    public string Key { get; }
}

/// <summary>
/// HTTP 426: the server no longer supports this client version.
/// </summary>
public sealed class BravelyClientKilledException : Exception
{
    public BravelyClientKilledException(string message, LibVersionPolicy? policy)
        : base(message)
    {
        Policy = policy;
    }

    public LibVersionPolicy? Policy { get; }
}

/// <summary>
/// The server refused an install token (HTTP 400 invalid_install_token), or the token was blank.
/// </summary>
public sealed class BravelyInstallTokenRejectedException : Exception
{
    public BravelyInstallTokenRejectedException()
        : base("The install token was rejected.")
    {
    }

    public BravelyInstallTokenRejectedException(BravelyApiException inner)
        : base("The install token was rejected.", inner)
    {
    }
}
