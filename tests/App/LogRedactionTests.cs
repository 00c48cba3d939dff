/*
 * Checks that LogRedaction.Redact strips query values, an email address and a bearer token from a
 * log line, while keeping the parameter name and the surrounding words.
 */
using Privabex.App.Logging;

namespace Privabex.Tests.App;

[TestClass]
public sealed class LogRedactionTests
{
    [TestMethod]
    public void SecretsAndAddressesNeverReachTheLog()
    {
        var line = LogRedaction.Redact(
            "GET /cb?code=abc123&state=xyz for ann@example.org with Bearer eyJhbGciOi.eyJzdWIi.sig9 failed");

        StringAssert.DoesNotMatch(line, new System.Text.RegularExpressions.Regex("abc123|xyz|ann@|eyJ"));
        StringAssert.Contains(line, "GET /cb?code=[redacted]");
        StringAssert.Contains(line, "failed");
    }
}
