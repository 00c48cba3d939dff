using System.Security.Cryptography;
using System.Text;

namespace BravelyAccount.Internal;

/// <summary>
/// RFC 7636 proof key: a random verifier, its S256 challenge, and base64url without padding.
/// </summary>
internal static class PKCE
{
    private const string UnreservedChars =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

    /// <summary>A verifier of length characters (43 to 128) from the unreserved set.</summary>
    public static string GenerateCodeVerifier(int length)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(length, 43);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, 128);
        return RandomNumberGenerator.GetString(UnreservedChars, length);
    }

    public static string ComputeCodeChallenge(string codeVerifier)
    {
        ArgumentException.ThrowIfNullOrEmpty(codeVerifier);
        return Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
    }

    /// <summary>An opaque state of byteCount random bytes, base64url.</summary>
    public static string GenerateState(int byteCount) =>
        Base64UrlEncode(RandomNumberGenerator.GetBytes(byteCount));

    public static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
