/*
 * Checks how DiagnosticUploader reads server answers, using a fake HttpMessageHandler that returns
 * a fixed status and JSON body and records the request it received.
 */
using System.Net;
using System.Text;
using Privabex.App.Services;
using Privabex.App.Utilities;

namespace Privabex.Tests.App;

[TestClass]
public sealed class DiagnosticUploaderTests
{
    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Holds the last request received, so the test can inspect its Authorization header.
        /// </summary>
        public HttpRequestMessage? Sent;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Sent = request;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// The session callback returns "session-1", which the test then expects as the bearer
    /// parameter of the request.
    /// </summary>
    private static DiagnosticUploader Uploader(Answer answer) =>
        new(DesignPlatform.Instance, () => Task.FromResult<string?>("session-1"), new HttpClient(answer));

    [TestMethod]
    public async Task ReportReturnsTheReferenceCodeAndRefusalsSayWhy()
    {
        var accepted = new Answer(HttpStatusCode.OK, """{"short_code":"K7Q2"}""");
        Assert.AreEqual("K7Q2", await Uploader(accepted).UploadManualAsync());
        Assert.AreEqual("session-1", accepted.Sent!.Headers.Authorization!.Parameter);

        // A 403 with a "message" becomes an InvalidOperationException carrying that text. A 500
        // with an "error" becomes an HttpRequestException with the value stored under
        // Data["server_error"].
        var named = await Assert.ThrowsExactlyAsync<InvalidOperationException>(() =>
            Uploader(new Answer(HttpStatusCode.Forbidden, """{"message":"Diagnostics are off for this account."}""")).UploadManualAsync());
        Assert.AreEqual("Diagnostics are off for this account.", named.Message);

        var failed = await Assert.ThrowsExactlyAsync<HttpRequestException>(() =>
            Uploader(new Answer(HttpStatusCode.InternalServerError, """{"error":"storage_full"}""")).UploadManualAsync());
        Assert.AreEqual("storage_full", failed.Data["server_error"]);
    }
}
