/*
 * Checks DPoPSigner proofs. Each proof is a three-part JWT: the header carries ES256 and an EC
 * P-256 public JWK, the claims bind method, URL and optionally an access-token hash, and the
 * signature verifies with that JWK. Parts are decoded with local base64url helpers rather than the
 * signer's own code. A further test checks that a key loaded through FileStorage is the same on a
 * second load.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BravelyAccount;
using BravelyAccount.Internal;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class DPoPSignerTests
{
    private static JsonElement Part(string jwt, int index)
    {
        // JWT parts are base64url, so - and _ go back to + and /, then the part is padded to a
        // multiple of four. A length of 10 gets (4 - 2) % 4 = 2 '=' characters; a length of 12
        // gets none.
        var part = jwt.Split('.')[index].Replace('-', '+').Replace('_', '/');
        part = part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=');
        return JsonDocument.Parse(Convert.FromBase64String(part)).RootElement;
    }

    private static byte[] FromB64Url(string s) =>
        Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    [TestMethod]
    public async Task Proof_CarriesHeaderClaimsAndVerifiesWithItsPublicKey()
    {
        using var signer = new DPoPSigner();
        // The URL names the default port 443 and has a query, and the method is lowercase, so
        // normalisation can be checked.
        var proof = await signer.GenerateProofAsync(new Uri("https://identity.example:443/api/entitlements?app=privabex"), "get", "bas-token");

        var header = Part(proof, 0);
        Assert.AreEqual("dpop+jwt", header.GetProperty("typ").GetString());
        Assert.AreEqual("ES256", header.GetProperty("alg").GetString());
        var jwk = header.GetProperty("jwk");
        Assert.AreEqual("EC", jwk.GetProperty("kty").GetString());
        Assert.AreEqual("P-256", jwk.GetProperty("crv").GetString());

        var claims = Part(proof, 1);
        Assert.AreEqual("GET", claims.GetProperty("htm").GetString());
        // htm is upper-cased, and htu drops the default port and the query.
        Assert.AreEqual("https://identity.example/api/entitlements", claims.GetProperty("htu").GetString());
        // ath is the base64url SHA-256 of the token's ASCII bytes.
        Assert.AreEqual(PKCE.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes("bas-token"))), claims.GetProperty("ath").GetString());
        Assert.IsFalse(string.IsNullOrEmpty(claims.GetProperty("jti").GetString()));
        // iat must lie within a minute of the current time, which allows for clock drift and a
        // slow run.
        Assert.IsTrue(Math.Abs(claims.GetProperty("iat").GetInt64() - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) < 60);

        // The public key is rebuilt only from the JWK's x and y, so verification uses what the
        // proof itself carries.
        using var publicKey = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = FromB64Url(jwk.GetProperty("x").GetString()!), Y = FromB64Url(jwk.GetProperty("y").GetString()!) },
        });
        var parts = proof.Split('.');
        var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        var signature = FromB64Url(parts[2]);
        // IEEE P1363 means the raw fixed-width r and s joined together, the form JWS uses, not
        // DER.
        Assert.IsTrue(publicKey.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // Flipping one bit of the signature must make verification fail.
        signature[0] ^= 1;
        Assert.IsFalse(publicKey.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    [TestMethod]
    public async Task Proof_WithoutAccessToken_HasNoAth()
    {
        using var signer = new DPoPSigner();
        // Without a token there is no ath, and a non-default port such as 5080 stays in htu.
        var proof = await signer.GenerateProofAsync(new Uri("http://127.0.0.1:5080/api/app-sessions/refresh"), "POST");

        var claims = Part(proof, 1);
        Assert.IsFalse(claims.TryGetProperty("ath", out _));
        Assert.AreEqual("http://127.0.0.1:5080/api/app-sessions/refresh", claims.GetProperty("htu").GetString());
    }

    [TestMethod]
    public async Task LoadOrCreate_PersistsOneKeyAcrossLoads()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var storage = new FileStorage("privabex", dir.FullName);
            using var first = await DPoPSigner.LoadOrCreateAsync(storage);
            using var second = await DPoPSigner.LoadOrCreateAsync(storage);

            Assert.IsTrue(first.IsPersistent);
            // A matching thumbprint shows the second load read the stored key instead of making a
            // new one.
            Assert.AreEqual(first.JktThumbprint, second.JktThumbprint);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
