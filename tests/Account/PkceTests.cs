/*
 * Checks PKCE: the challenge is the base64url SHA-256 of the verifier, tested against a known
 * pair. Generated verifiers must have the requested length, use only unreserved characters and
 * differ on each call.
 */
using BravelyAccount.Internal;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class PkceTests
{
    [TestMethod]
    public void Challenge_IsS256OfVerifier_AsInRfc7636()
    {
        Assert.AreEqual("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
            PKCE.ComputeCodeChallenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
    }

    [TestMethod]
    public void Verifier_HasRequestedLengthOfUnreservedCharacters_AndDiffersEachTime()
    {
        var verifier = PKCE.GenerateCodeVerifier(64);

        Assert.AreEqual(64, verifier.Length);
        Assert.IsTrue(verifier.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~'));
        Assert.AreNotEqual(verifier, PKCE.GenerateCodeVerifier(64));
        // A length of 42 is rejected as out of range, while 64 is accepted.
        Assert.ThrowsExactly<ArgumentOutOfRangeException>(() => PKCE.GenerateCodeVerifier(42));
    }
}
