namespace Privabex.App.Services.Updates;

/// <summary>
/// The outcome of an update check, shaped for the in-app settings UI.
/// <para>
/// <see cref="Message"/> is presentable copy; <see cref="Version"/> is the new version
/// on an actual staging and otherwise <c>null</c>. Deliberately no <c>RestartRequired</c>
/// flag: <see cref="UpdateCheckStatus.UpdateStaged"/> already means "applies on restart",
/// and a second field could only ever be redundant noise to drift against the first.
/// </para>
/// </summary>
public readonly record struct UpdateCheckResult(UpdateCheckStatus Status, string Message, string? Version = null);
