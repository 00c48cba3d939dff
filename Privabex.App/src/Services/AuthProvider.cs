namespace Privabex.App.Services;

/// <summary>The sign-in choices the sign-in screen offers.</summary>
public enum AuthProvider
{
    Apple,
    Google,
    Email,
    Microsoft,
}
