using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Privabex.App.Logging;

namespace Privabex.App.Services;

/// <summary>
/// Outcome of closing the Lanvabex account:
///  - <b>Accepted</b>: Identity authenticated the session and confirmed the
///    deletion. The account is closing; no credential should be reused.
///  - <b>Refused</b>: Identity answered but did NOT confirm the close, or
///    there was no usable session. Nothing must be wiped locally.
///  - <b>Offline</b>: the request did not reach Identity (no transport /
///    timeout). The account state is UNKNOWN.
/// </summary>
public enum AccountCloseResult
{
    Accepted,
    Refused,
    Offline,
}

/// <summary>
/// The final outcome of the whole account-deletion user story, as the UI sees
/// it — never "offline means deleted":
///  - <b>Deleted</b>: the account really closed. Local data has been wiped.
///  - <b>Refused</b>: the account did not close. Nothing wiped.
///  - <b>Offline</b>: the request did not reach Identity, so the account state
///    is unknown. Nothing wiped; the user should retry when online — do NOT
///    treat this as success.
/// </summary>
public enum AccountDeletionOutcome
{
    Deleted,
    Refused,
    Offline,
}

/// <summary>
/// Account-deletion calls:
///  - The <b>whole-account</b> close at Identity is the Bearer POST in
///    <see cref="CloseAccountAsync"/>.
///  - The app-data wipe — the app's own callable, authorised by a short-lived
///    data token — is <see cref="PurgeAppDataAsync"/>, called AFTER the
///    account closes. When it fails, the scheduled account deletion still
///    removes the data.
/// Closing the account does NOT touch subscription data.
/// </summary>
public sealed class AccountDeletionClient
{
    /// <summary>
    /// Identity's Bearer account-deletion endpoint. Bearer — no signing secret
    /// ever reaches the device.
    /// </summary>
    public static readonly string CloseAccountUrl = Utilities.Constants.Identity.At("https://identity.accounts.example/api/account/delete");

    /// <summary>
    /// The app's own HTTPS callable that deletes the signed-in user's app
    /// data. Called only after <see cref="CloseAccountUrl"/> accepted the close.
    /// <see cref="PrivabexDataService.SyncUrlEnvVar"/> points it at the sync server's stand-in.
    /// </summary>
    public static string PurgeAppDataUrl
        => Environment.GetEnvironmentVariable(PrivabexDataService.SyncUrlEnvVar) is { Length: > 0 } url
            ? url.TrimEnd('/') + "/deleteCurrentUserAccount"
            : "https://functions.app-data.example/deleteCurrentUserAccount";

    /// <summary>
    /// Shared transport-focused client: a finite 30s ceiling so an offline /
    /// stalled connection cannot hang the delete action, but long enough for
    /// a normal request.
    /// </summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Invoked on every close. The token is never cached, so a refreshed session is always used.
    /// </summary>
    private readonly Func<Task<string>> sessionToken;
    private readonly HttpClient http;

    /// <param name="sessionToken">
    /// Async provider of the Identity Bearer session token. Returns null or
    /// empty when there is no usable session.
    /// </param>
    /// <param name="httpClient">
    /// Optional shared HttpClient — when null the static shared client is
    /// used (never created per call).
    /// </param>
    public AccountDeletionClient(Func<Task<string>> sessionToken, HttpClient? httpClient = null)
    {
        this.sessionToken = sessionToken ?? throw new ArgumentNullException(nameof(sessionToken));
        // The static client and its 30-second Timeout apply only when no client is injected. An
        // injected client keeps its own timeout.
        http = httpClient ?? SharedHttp;
    }

    /// <summary>
    /// Closes the Lanvabex account for the signed-in user. Reads the
    /// session token fresh on every call; POSTs to Identity.
    ///
    /// Status mapping (nothing throws except the caller's own cancellation):
    ///  - HTTP 2xx with <c>{"ok":true}</c> → <see cref="AccountCloseResult.Accepted"/>.
    ///  - any non-2xx, or a 2xx without that confirmation → <see cref="AccountCloseResult.Refused"/>.
    ///  - transport failure / timeout → <see cref="AccountCloseResult.Offline"/>.
    ///  - no usable session token → Refused.
    /// </summary>
    public async Task<AccountCloseResult> CloseAccountAsync(CancellationToken ct = default)
    {
        string? token;
        try
        {
            // A provider that throws maps to Refused, not Offline: nothing was sent, so the
            // account is known to be still open.
            token = await sessionToken().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Couldn't read the cached session — definitive "no usable session".
            AppLog.Warn("account", "Account deletion could not read the session; nothing was sent.", ex);
            return AccountCloseResult.Refused;
        }

        // A null, empty or whitespace token returns Refused without any network call.
        if (string.IsNullOrWhiteSpace(token))
        {
            return AccountCloseResult.Refused;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, CloseAccountUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // TryAddWithoutValidation returns false rather than throwing. The result is ignored,
            // so a rejected header is simply not sent.
            request.Headers.TryAddWithoutValidation("X-Lanvabex-App-Slug", "privabex");
            request.Headers.TryAddWithoutValidation(
                "X-Lanvabex-App-Version", Utilities.Constants.Version);

            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // A non-2xx is Identity answering "no" — the account did NOT close.
            if (!response.IsSuccessStatusCode)
            {
                AppLog.Warn("account", $"Account deletion was not accepted (HTTP {(int)response.StatusCode}).");
                return AccountCloseResult.Refused;
            }

            // A 2xx alone is not a confirmation. A 204 with an empty body fails to parse, so
            // SaysOk returns false and the result is Refused.
            if (!SaysOk(body))
            {
                AppLog.Warn("account", "Account deletion answered without confirming; treating it as not accepted.");
                return AccountCloseResult.Refused;
            }

            return AccountCloseResult.Accepted;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException)
        {
            // Didn't reach Identity — the account state is unknown.
            AppLog.Warn("account", "Account deletion could not reach the account service.", ex);
            return AccountCloseResult.Offline;
        }
        catch (Exception ex)
        {
            AppLog.Warn("account", "Account deletion failed before it was accepted.", ex);
            return AccountCloseResult.Refused;
        }
    }

    /// <summary>
    /// Asks the app's own callable — HTTPS-only — to delete the signed-in
    /// user's app data with a short-lived data token. Returns true only when
    /// the callable confirmed success.
    /// </summary>
    public async Task<bool> PurgeAppDataAsync(string dataToken, CancellationToken ct = default)
    {
        // Without a token nothing is sent and the result is false.
        if (string.IsNullOrWhiteSpace(dataToken))
        {
            return false;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, PurgeAppDataUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", dataToken);
            // The callable receives no arguments. The request carries the token, and data is null.
            request.Content = new StringContent("{\"data\":null}", Encoding.UTF8, "application/json");

            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                AppLog.Warn("account", $"The app-data purge was not accepted (HTTP {(int)response.StatusCode}); the scheduled account deletion still removes it.");
                return false;
            }

            if (!IsCallableSuccess(body))
            {
                AppLog.Warn("account", "The app-data purge answered with an error; the scheduled account deletion still removes it.");
                return false;
            }

            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn("account", "The app-data purge could not be reached; the scheduled account deletion still removes it.", ex);
            return false;
        }
    }

    /// <summary>True only for a JSON object body whose "ok" is true.</summary>
    internal static bool SaysOk(string body)
    {
        try
        {
            // An empty or invalid body throws JsonException and gives false. {"ok":"true"} is also
            // false, because only a JSON true literal counts.
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("ok", out var ok)
                && ok.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>True for a callable response object that carries a result
    /// (or data) and no error.</summary>
    internal static bool IsCallableSuccess(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Any "error" property fails, even a null one: {"result":{},"error":null} gives false.
            if (root.TryGetProperty("error", out _))
            {
                return false;
            }

            // A "result" or "data" property with any value, null included, counts as success.
            return root.TryGetProperty("result", out _) || root.TryGetProperty("data", out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
