namespace Privabex.App.Services.Updates;

/// <summary>What an update check found or did (<see cref="UpdateCheckResult.Status"/>).</summary>
public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    UpdateReady,
    /// <summary>Downloaded; applies on restart.</summary>
    UpdateStaged,
    AlreadyPending,
    PendingUnknown,
    /// <summary>Not an installed copy, so it cannot update itself.</summary>
    NotInstalled,
    Failed,
    InstallFailed,
}
