using System.Text.RegularExpressions;

namespace Privabex.App.Logging;

/// <summary>
/// Keeps personal data and secrets out of the Diagnostic Log and what it mirrors to the Error
/// Firehose: e-mail addresses, bearer tokens, JWTs and the values of secret-bearing query or
/// form parameters are replaced by a marker before an entry is kept.
/// </summary>
public static class LogRedaction
{
    public const string Marker = "[redacted]";

    private static readonly Regex Email = new(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);

    private static readonly Regex Bearer = new(
        @"\b(Bearer|DPoP)\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Jwt = new(
        @"\beyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]*", RegexOptions.CultureInvariant);

    private static readonly Regex SecretParameter = new(
        @"\b(code|code_verifier|token|access_token|refresh_token|id_token|client_secret|password|state)=[^&\s""']+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var result = Bearer.Replace(text, m => m.Groups[1].Value + " " + Marker);
        result = Jwt.Replace(result, Marker);
        result = SecretParameter.Replace(result, m => m.Groups[1].Value + "=" + Marker);
        return Email.Replace(result, Marker);
    }
}
