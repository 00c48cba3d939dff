namespace Privabex.App.Onboarding;

/// <summary>
/// Onboarding presents and guides, but it is not the save path: a create is enabled when
/// the experience is not running, or the write path is ready.
/// </summary>
public static class FirstValueGate
{
    /// <summary>
    /// Outside the experience a create is always allowed; inside it, only once the write path is
    /// ready.
    /// </summary>
    public static bool CanCreate(bool experienceRunning, bool writePathReady) => !experienceRunning || writePathReady;
}
