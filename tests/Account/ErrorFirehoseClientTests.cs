/*
 * Checks ErrorFirehoseClient through a handler that records each request body and answers 204, so
 * nothing leaves the process. Observe returns a breadcrumb verdict at once, and any send runs in
 * the background, so tests await Idle before counting bodies.
 */
using System.Net;
using BravelyAccount;
using BravelyAccount.Diagnostics;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class ErrorFirehoseClientTests
{
    private sealed class Recorder : HttpMessageHandler
    {
        /// <summary>
        /// Bodies are kept in the order requests arrive.
        /// </summary>
        public readonly List<string> Bodies = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Bodies.Add(await request.Content!.ReadAsStringAsync(ct));
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
    }

    private static (ErrorFirehoseClient, Recorder, ErrorTelemetryConsent) Client(IBravelyStorage storage)
    {
        var recorder = new Recorder();
        var consent = new ErrorTelemetryConsent(storage);
        // The port-1 address is never contacted, because the Recorder answers every request
        // itself.
        var sender = new ErrorFirehoseSender(new HttpClient(recorder), new Uri("http://127.0.0.1:1/api/errors"));
        return (new ErrorFirehoseClient(consent, sender, "install-1", "privabex", "linux", "1.0", "6.1"), recorder, consent);
    }

    [TestMethod]
    public async Task ReportsGoOutOnlyWhileConsentAllowsThem()
    {
        var (client, recorder, consent) = Client(new StorageTransactionTests.PlainStorage());
        // After opting out, an error is still Kept as a breadcrumb but nothing is sent.
        await consent.ConfirmOptOutAsync();
        Assert.AreEqual(BreadcrumbVerdict.Kept, client.Observe("error", "sync", "secret task title", new IOException()));
        await client.Idle;
        Assert.AreEqual(0, recorder.Bodies.Count);

        await consent.EnableAsync();
        client.Observe("error", "sync", "secret task title", new IOException());
        await client.Idle;
        Assert.AreEqual(1, recorder.Bodies.Count);
        // The body names the exception type but leaves out the message text.
        StringAssert.Contains(recorder.Bodies[0], "System.IO.IOException");
        Assert.IsFalse(recorder.Bodies[0].Contains("secret task title"), "the message stays on the device");
        // An info-level report is Rejected.
        Assert.AreEqual(BreadcrumbVerdict.Rejected, client.Observe("info", "sync", "m", null));
    }

    [TestMethod]
    public async Task AnUnreadableConsentRecordSendsNothing()
    {
        var storage = new StorageTransactionTests.PlainStorage();
        // Undecodable bytes stored under the consent key must count as no consent.
        storage.Values["error_telemetry_consent.v1"] = "{not json"u8.ToArray();
        var (client, recorder, _) = Client(storage);
        client.Observe("warn", "sync", "m", null);
        await client.Idle;
        Assert.AreEqual(0, recorder.Bodies.Count);
    }
}
