using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using BravelyAccount.Internal;
using Microsoft.Identity.Client;

namespace BravelyAccount;

/// <summary>
/// Minimal HTTP/1.1 loopback listener that captures the OAuth 2.0 authorization <c>code</c>
/// from the browser's redirect, used for consumers that declare
/// <see cref="AuthScheme.Loopback"/> and for cases where the platform's system browser does
/// not dispatch a custom-protocol URL to the app reliably.
/// </summary>
internal sealed class LoopbackListener : IDisposable
{
    private readonly HttpListener listener;
    private readonly TimeSpan expiredGracePeriod;
    /// <summary>
    /// An int so it can be set through Interlocked. Once 1, Dispose leaves closing to the grace
    /// loop.
    /// </summary>
    private int graceArmed;
    /// <summary>
    /// An int for Interlocked; guards Close so the listener is closed only once.
    /// </summary>
    private int closed;

    private LoopbackListener(HttpListener listener, Uri redirectUri, TimeSpan expiredGracePeriod)
    {
        this.listener = listener;
        this.RedirectUri = redirectUri;
        this.expiredGracePeriod = expiredGracePeriod;
    }

    /// <summary>Redirect URI to thread through PKCE and into MSAL.</summary>
    public Uri RedirectUri { get; }

    /// <summary>
    /// Binds a fresh loopback listener on 127.0.0.1 under a randomized path. An explicit port
    /// other than 80 on the supplied redirect is kept; otherwise an ephemeral port is used.
    /// </summary>
    /// <param name="configuredRedirect">Validated <c>app_redirect_uri</c> root; only its port may be kept.</param>
    public static LoopbackListener Start(Uri configuredRedirect, TimeSpan expiredGracePeriod)
    {
        ArgumentNullException.ThrowIfNull(configuredRedirect);

        // Use the configured port if it is explicit and non-default; otherwise grab any free
        // ephemeral port. Always run on 127.0.0.1 — never let HttpListener bind to + which
        // requires urlacl and shows a UAC prompt on Windows.
        var configuredPort = (configuredRedirect.Port > 0 && configuredRedirect.Port != 80) ? configuredRedirect.Port : 0;
        var port = configuredPort == 0 ? GetEphemeralPort() : configuredPort;

        // 24 random bytes → 32-char base64url sub-path: collision-safe and short.
        Span<byte> nonce = stackalloc byte[24];
        RandomNumberGenerator.Fill(nonce);
        var subPath = "/" + PKCE.Base64UrlEncode(nonce.ToArray()) + "/";

        // HttpListener prefixes must end in a slash, which subPath guarantees.
        var resolved = $"http://127.0.0.1:{port}{subPath}";

        var httpListener = new HttpListener
        {
            Prefixes = { resolved },
        };

        // Started before returning, so the redirect URL is already live when the browser opens.
        httpListener.Start();

        return new LoopbackListener(httpListener, new Uri(resolved), expiredGracePeriod);
    }

    /// <summary>
    /// Serves exactly one redirect request, answers it with a small completion or failure page,
    /// and returns the parsed query. If no request arrives within <paramref name="lifetime"/>
    /// the wait fails with a <c>loopback_expired</c> error.
    /// </summary>
    public async Task<CallbackCapture> WaitForCallbackAsync(TimeSpan lifetime, CancellationToken ct)
    {
        // The lifetime timer starts here, not when the listener is bound.
        using var lifetimeCts = new CancellationTokenSource(lifetime);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetimeCts.Token);

        HttpListenerContext context;
        try
        {
            // WaitAsync stops only the wait; the GetContextAsync call itself stays pending on the
            // listener.
            context = await listener.GetContextAsync().WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // If the caller's token has fired, it wins over the lifetime and closes without the
            // grace page.
            if (ct.IsCancellationRequested)
            {
                Close();
                throw new OperationCanceledException("Sign-in was cancelled.", ct);
            }

            // The lifetime elapsed with no callback. Reclassify as a typed
            // SDK error so hosts can swap the launch surface to a sign-in-again prompt —
            // OperationCanceledException is otherwise reserved for caller cancellation.
            // Keep a bounded local receiver alive across the expiry boundary so a browser that
            // still returns gets an "expired" page instead of a connection error.
            ArmExpiredGraceServing();
            // The 408 status with loopback_expired separates a timeout from caller cancellation.
            throw new BravelyApiException(
                408,
                "loopback_expired",
                $"Sign-in link expired after {lifetime}. The app should prompt the user to sign in again.");
        }

        try
        {
            var url = context.Request.Url;
            // The first request under the prefix is taken as the callback. A null URL parses as an
            // empty query, giving all-null values.
            var query = HttpUtility.ParseQueryString(url?.Query ?? string.Empty);
            var capture = new CallbackCapture(
                query["code"],
                query["state"],
                query["error"],
                query["error_description"]);

            // The page depends only on the error value; state and code are checked by the caller
            // after this reply is sent.
            var html = capture.Error == null ? CompletePageHtml : FailedPageHtml(capture);
            // CancellationToken.None lets the reply finish even if the caller cancels meanwhile.
            await WriteHtmlAsync(context, html, CancellationToken.None).ConfigureAwait(false);

            return capture;
        }
        finally
        {
            // Closing here means the listener serves exactly one request on this path.
            Close();
        }
    }

    private void ArmExpiredGraceServing()
    {
        // The exchange ensures only the first expiry arms grace serving.
        if (Interlocked.Exchange(ref graceArmed, 1) == 1)
        {
            return;
        }

        try
        {
            // Restarting drops the GetContextAsync left pending by the timed-out wait, so the
            // grace loop receives new requests.
            listener.Stop();
            listener.Start();
        }
        catch
        {
            // If the restart fails, no grace page is served and the listener is closed now.
            Close();
            return;
        }

        // Deliberately not awaited. From here the grace loop's finally owns closing, and Dispose
        // skips it.
        _ = this.ServeExpiredUntilGraceElapsesAsync();
    }

    private async Task ServeExpiredUntilGraceElapsesAsync()
    {
        try
        {
            // The grace period is measured from arming, not from the original lifetime.
            using var graceCts = new CancellationTokenSource(expiredGracePeriod);
            // Serves any number of late requests until the period ends.
            while (!graceCts.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().WaitAsync(graceCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    return;
                }

                try
                {
                    await WriteHtmlAsync(context, ExpiredPageHtml, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // Browser disconnects are expected while the expired link is being served.
                }
            }
        }
        catch
        {
            // Best-effort local UX only. Any failure below must preserve the expired-link behavior.
        }
        finally
        {
            // Closing here is required, because Dispose returns without closing once grace is
            // armed.
            Close();
        }
    }

    private static async Task WriteHtmlAsync(HttpListenerContext ctx, string html, CancellationToken ct)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(html);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        // The length is the UTF-8 byte count, not the character count, so non-ASCII text is not
        // truncated.
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.StatusCode = 200;
        await ctx.Response.OutputStream.WriteAsync(body, ct).ConfigureAwait(false);
        // Closing the output stream completes the response for the browser.
        ctx.Response.OutputStream.Close();
    }

    /// <summary>
    /// Both values come from the redirect query, so both are HTML-encoded before being written into
    /// the page.
    /// </summary>
    private static string FailedPageHtml(CallbackCapture capture) =>
        "<!doctype html><meta charset=utf-8><title>Sign-in failed</title>"
        + "<style>body{font-family:system-ui;background:#08080a;color:#fafafa;display:grid;place-items:center;height:100vh;margin:0}main{text-align:center;max-width:480px}</style>"
        + $"<main><h1>Sign-in failed</h1><p>{HttpUtility.HtmlEncode(capture.Error)}: {HttpUtility.HtmlEncode(capture.ErrorDescription ?? string.Empty)}</p></main>";

    private const string CompletePageHtml =
        "<!doctype html><meta charset=utf-8><title>Sign-in complete</title>"
        + "<style>body{font-family:system-ui;background:#08080a;color:#fafafa;display:grid;place-items:center;height:100vh;margin:0}main{text-align:center}</style>"
        + "<main><h1>Sign-in complete</h1><p>You can close this tab and return to the app.</p></main>";

    private const string ExpiredPageHtml =
        "<!doctype html><meta charset=utf-8><title>Sign-in link expired</title>"
        + "<style>body{font-family:system-ui;background:#08080a;color:#fafafa;display:grid;place-items:center;height:100vh;margin:0}main{text-align:center;max-width:480px}</style>"
        + "<main><h1>This sign-in link expired</h1><p>Return to the app and press Sign in again.</p></main>";

    private static int GetEphemeralPort()
    {
        // Port 0 asks the OS to choose a free loopback port.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        // Stopped right away, so the port is free for HttpListener to bind.
        tcp.Stop();
        return port;
    }

    private void Close()
    {
        // Close can be reached from the callback wait, the grace loop and Dispose; this check
        // makes later calls no-ops.
        if (Interlocked.CompareExchange(ref closed, 1, 0) == 0)
        {
            try
            {
                listener.Close();
            }
            catch
            {
                // Listener may already be closed by HttpListener internals on shutdown.
            }
        }
    }

    public void Dispose()
    {
        // While grace serving is armed, the grace loop closes the listener when its period ends.
        if (Volatile.Read(ref graceArmed) == 1)
        {
            return;
        }

        this.Close();
    }
}

/// <summary>Captured query values from the redirect URI.</summary>
internal sealed record CallbackCapture(string? Code, string? State, string? Error, string? ErrorDescription);
