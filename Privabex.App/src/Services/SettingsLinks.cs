using System;

namespace Privabex.App.Services;

/// <summary>
/// Static destinations for the Settings footer links. These never need to change without a release,
/// so they are compile-time constants rather than runtime settings.
/// </summary>
public static class SettingsLinks
{
    /// <summary>
    /// Fixed destinations; the contact link below adds only the escaped platform tag.
    /// </summary>
    public const string Website = "https://vendor.example";
    /// <summary>
    /// Privacy and terms paths carry this app's name, so each app links to its own documents.
    /// </summary>
    public const string Privacy = "https://vendor.example/privacy/privabex";
    public const string Terms = "https://vendor.example/terms/privabex";

    /// <summary>
    /// The contact form, tagged with this app and the reporting platform. The query is
    /// pre-agreed with the marketing site, so adding a second app means sending its
    /// own <c>app=</c> value and nothing else.
    /// </summary>
    public static string Contact(string platform) =>
        $"https://vendor.example/contact?app=privabex&platform={Uri.EscapeDataString(platform ?? string.Empty)}";
}
