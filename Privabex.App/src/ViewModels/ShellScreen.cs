namespace Privabex.App.ViewModels;

/// <summary>
/// The screen the shell shows. Loading is the zero value, so a new shell starts on it.
/// </summary>
public enum ShellScreen
{
    Loading,
    Welcome,
    SignIn,
    Paywall,
    Main,
    Settings,
}
