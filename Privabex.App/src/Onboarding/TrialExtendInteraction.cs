using BravelyAccount;

namespace Privabex.App.Onboarding;

/// <summary>
/// How the expiry wall shows the answer to "extend my trial": nothing on success, the
/// refusal's reason in words, and whether the extension card stays on offer. A thrown failure
/// reads like a refusal that can be tried again.
/// </summary>
public static class TrialExtendInteraction
{
    public sealed record Presentation(string? ErrorMessage, bool ExtensionAvailable);

    public static Presentation Resolve(TrialExtensionResult? result, Exception? error = null)
    {
        if (result is null)
        {
            return new Presentation(
                error is HttpRequestException or TaskCanceledException
                    ? "Couldn't reach the server to extend your trial. Check your connection and try again."
                    : "Couldn't extend your trial. Please try again.",
                ExtensionAvailable: true);
        }
        if (result.Extended) return new Presentation(null, result.Trial?.ExtensionAvailable ?? false);

        // The server refuses with 404 "no_trial" or 409 "extension_already_used".
        var message = result.Reason switch
        {
            "extension_already_used" => "This trial has already been extended.",
            "no_trial" => "There is no trial on this account to extend.",
            _ => "Your trial couldn't be extended.",
        };
        return new Presentation(message, result.Trial?.ExtensionAvailable ?? false);
    }
}
