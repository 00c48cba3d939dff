// Stand-in for the Bravely sign-in and billing service: the endpoints the account library
// (AuthClient, OAuthClient) and the app (account delete, entitlement shares, app events,
// diagnostics) call, answering as that service would for an account nobody has paid for.
// /oauth/authorize signs in the person the browser stand-in names (header X-Stub-User). Trials,
// passes, offers and claims are refused; checkout returns a page that grants nothing. The /test
// routes are for tests only: POST /test/grant is the one switch that makes an account paid.
namespace Privabex.Stubs.Account;

public static class AccountEndpoints
{
    public const string UserHeader = "X-Stub-User";

    private sealed record ExchangeBody(string? AppSlug, string? Code, string? CodeVerifier, string? ClientVersion, string? RedirectUri, string? InstallId);
    private sealed record RefreshBody(string? AppSlug, string? RefreshToken, string? ClientVersion);
    private sealed record CheckoutBody(string? AppSlug, string? Plan, string? PriceId, string? Platform, string? ReturnUrl);
    private sealed record RedeemBody(string? Token, string? AppSlug, string? Platform, string? CodeChallenge, string? CodeChallengeMethod);
    private sealed record CreateInstallTokenBody(int? ExpiresInMinutes, int? MaxUses, string? Label);
    private sealed record RevokeBody(string? Id, bool? All);
    private sealed record GrantBody(string? Email, string? BravelyAccountId, string? AppSlug);

    public static void MapAccount(this WebApplication app)
    {
        app.MapGet("/oauth/authorize", (HttpRequest req, AccountState state) =>
        {
            var q = req.Query;
            var redirect = (string?)q["redirect_uri"];
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var back) || back.Scheme != "http" || !back.IsLoopback)
                return Results.BadRequest("redirect_uri must be the app's loopback listener on this machine.");
            var user = ((string?)req.Headers[UserHeader])?.Trim();
            var error = q["response_type"] != "code" ? "unsupported_response_type"
                : string.IsNullOrEmpty(q["client_id"]) ? "invalid_client"
                : q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]) ? "invalid_request"
                : string.IsNullOrEmpty(user) ? "login_required" : null;
            var answer = error is null
                ? "code=" + Uri.EscapeDataString(state.IssueCode(state.SignIn(user!), q["code_challenge"]!, redirect))
                : $"error={error}&error_description={Uri.EscapeDataString("The stand-in could not sign anyone in.")}";
            return Results.Redirect($"{redirect}?{answer}&state={Uri.EscapeDataString(q["state"].ToString())}");
        });

        app.MapPost("/api/app-sessions/exchange", (ExchangeBody b, HttpRequest req, AccountState state) =>
        {
            if (string.IsNullOrEmpty(b.Code) || string.IsNullOrEmpty(b.CodeVerifier) || string.IsNullOrEmpty(b.AppSlug))
                return Error(400, "invalid_request");
            var session = state.Exchange(b.Code, b.CodeVerifier, b.RedirectUri, b.AppSlug, PlatformOf(req), out var error);
            return session is null ? Error(400, error) : SessionAnswer(state, session);
        });

        app.MapPost("/api/app-sessions/refresh", (RefreshBody b, AccountState state) =>
            string.IsNullOrEmpty(b.RefreshToken) || state.Refresh(b.RefreshToken) is not { } session
                ? Error(401, "invalid_refresh_token")
                : SessionAnswer(state, session));

        app.MapPost("/api/install-tokens/redeem", (RedeemBody b, AccountState state) =>
        {
            if (string.IsNullOrEmpty(b.CodeChallenge) || b.CodeChallengeMethod != "S256")
                return Error(400, "invalid_request");
            if (string.IsNullOrEmpty(b.Token) || state.RedeemInstallToken(b.Token) is not { } person)
                return Error(400, "invalid_install_token");
            return Results.Json(new { ok = true, code = state.IssueCode(person, b.CodeChallenge, null), expires_at = DateTimeOffset.UtcNow + AccountState.CodeLifetime });
        });

        app.MapGet("/api/claims/policy", () => Results.Json(new
        {
            ok = true, country = "US", prechecked = false,
            consent_text = "Send me product updates and offers.", consent_version = "v1",
        }));

        app.MapPost("/api/analytics/events", (HttpRequest req, AccountState state) => KeepAsync(req, state, "analytics"));
        app.MapPost("/api/app-events", (HttpRequest req, AccountState state) => KeepAsync(req, state, "app-events"));
        app.MapPost("/diagnostics", (HttpRequest req, AccountState state) => KeepAsync(req, state, "diagnostics"));
        app.MapPost("/api/errors", (HttpRequest req, AccountState state) => KeepAsync(req, state, "errors"));

        app.MapGet("/checkout/{id}", (string id) => Page("Checkout",
            "This stand-in takes no payment, and nothing is granted here. Return to the app."));
        app.MapGet("/portal", () => Page("Subscription", "This stand-in holds no subscriptions."));

        var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            var auth = (string?)http.Request.Headers.Authorization;
            var bas = auth is not null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth["Bearer ".Length..] : null;
            var proof = (string?)http.Request.Headers["DPoP"];
            var session = bas is null ? null : http.RequestServices.GetRequiredService<AccountState>().SessionOf(bas);
            if (session is null || (proof is not null && !DPoPProof.Verify(proof, http.Request, bas!)))
                return Error(401, proof is null || session is null ? "invalid_session" : "invalid_dpop_proof");
            http.Items[nameof(Session)] = session;
            return await next(ctx);
        });

        api.MapGet("/whoami", (HttpContext ctx) =>
        {
            var person = Caller(ctx).Person;
            return Results.Json(new { bravely_account_id = person.Id, email = person.Email, fetched_at = DateTimeOffset.UtcNow });
        });

        api.MapGet("/entitlements", (HttpContext ctx, AccountState state, string? app) =>
        {
            var s = Caller(ctx);
            var slug = app ?? s.AppSlug;
            var keys = Keys(state, s.Person, slug);
            return Results.Json(new
            {
                bravely_account_id = s.Person.Id,
                app_slug = slug,
                active_entitlements = keys,
                active_entitlement_details = keys.Select(k => new { lookup_key = k, expires_at = (DateTimeOffset?)null, expires_at_known = true, product_id = k, store = "stand_in" }),
                active = keys.Length > 0,
                @override = (object?)null,
                trial = (object?)null,
                onboarding_pass = (object?)null,
                subscription = (object?)null,
                fetched_at = DateTimeOffset.UtcNow,
                cache_ttl_seconds = 60,
            });
        });

        api.MapGet("/account/entitlements", (HttpContext ctx, AccountState state) =>
        {
            var person = Caller(ctx).Person;
            return Results.Json(new
            {
                apps = state.AppsOf(person).Select(slug => new
                {
                    app_slug = slug, display_name = slug, entitlement = $"{slug}_pro", active = state.HasPlan(person, slug),
                    active_entitlements = Keys(state, person, slug), @override = (object?)null, trial = (object?)null,
                }),
            });
        });

        api.MapPost("/checkout/sessions", (HttpContext ctx, CheckoutBody b) =>
        {
            if (string.IsNullOrEmpty(b.Plan) || string.IsNullOrEmpty(b.AppSlug))
                return Error(400, "invalid_plan");
            return Results.Json(new
            {
                ok = true, checkout_url = $"{BaseOf(ctx.Request)}/checkout/{AccountState.NewToken("cs_")}",
                expires_at = DateTimeOffset.UtcNow.AddMinutes(30), bravely_account_id = Caller(ctx).Person.Id,
                app_slug = b.AppSlug, plan = b.Plan, price_id = b.PriceId,
            });
        });

        api.MapPost("/paddle-portal", (HttpContext ctx) =>
            Results.Json(new { ok = true, url = $"{BaseOf(ctx.Request)}/portal", expires_at = DateTimeOffset.UtcNow.AddMinutes(30) }));

        api.MapPost("/app-data-token", (HttpContext ctx, AccountState state) =>
        {
            var (token, expiresAt) = state.IssueAppDataToken(Caller(ctx).Person);
            return Results.Json(new { app_data_token = token, expires_at = expiresAt });
        });

        api.MapGet("/offer-setup", () => Error(404, "no_offer_setup"));
        api.MapPost("/trials", (HttpContext ctx, AccountState state) => Results.Json(new
        {
            error = "trial_unavailable", trial = (object?)null, active_entitlements = Keys(state, Caller(ctx).Person, AppOf(ctx)),
        }, statusCode: 409));
        api.MapPost("/trials/extend", () => Error(404, "no_trial"));
        api.MapPost("/onboarding/pass", () => Error(409, "onboarding_pass_unavailable"));
        api.MapPost("/offers/self-claim", () => Error(403, "offer_not_self_claimable"));
        api.MapPost("/payfirst/claims/consume", () => Error(404, "claim_not_found"));
        api.MapPost("/{slug}/claim", () => Error(403, "not_claimable"));
        api.MapPost("/downloads/email-link", (HttpRequest req, AccountState state) => KeepAsync(req, state, "email-links"));

        api.MapGet("/account/entitlement-shares", (HttpContext ctx, AccountState state) => Results.Json(new
        {
            ok = true, app_slug = AppOf(ctx), entitlement = (string?)null, can_share = false,
            blocked_reason = ShareRefusal(ctx, state), owner_share = (object?)null, partner_share = (object?)null,
        }));
        api.MapPost("/account/entitlement-shares", (HttpContext ctx, AccountState state) => Error(403, ShareRefusal(ctx, state)));
        api.MapDelete("/account/entitlement-shares", () => Error(404, "no_share"));

        api.MapPost("/account/delete", (HttpContext ctx, AccountState state) =>
        {
            state.Delete(Caller(ctx).Person);
            return Results.Json(new { ok = true });
        });

        api.MapPost("/install-tokens", (HttpContext ctx, AccountState state, CreateInstallTokenBody b) =>
        {
            var t = state.CreateInstallToken(Caller(ctx).Person, b.ExpiresInMinutes, b.MaxUses, b.Label);
            return Results.Json(new
            {
                ok = true, token = t.Token, id = t.Id, token_prefix = t.Token[..8], label = t.Label,
                created_at = t.CreatedAt, expires_at = t.ExpiresAt, max_uses = t.MaxUses,
            });
        });
        api.MapGet("/install-tokens", (HttpContext ctx, AccountState state) => Results.Json(new
        {
            ok = true,
            tokens = state.InstallTokensOf(Caller(ctx).Person).Select(t => new
            {
                id = t.Id, token_prefix = t.Token[..8], label = t.Label, created_at = t.CreatedAt, expires_at = t.ExpiresAt,
                max_uses = t.MaxUses, uses_remaining = t.UsesRemaining, last_used_at = t.LastUsedAt, revoked_at = t.RevokedAt,
            }),
        }));
        api.MapPost("/install-tokens/revoke", (HttpContext ctx, AccountState state, RevokeBody b) =>
            b.Id is null && b.All != true
                ? Error(400, "invalid_request")
                : Results.Json(new { ok = true, revoked = state.RevokeInstallTokens(Caller(ctx).Person, b.All == true ? null : b.Id) }));

        // Test-only: the one switch that makes an account paid, and the sinks' contents.
        app.MapPost("/test/grant", (GrantBody b, AccountState state) =>
        {
            var person = b.BravelyAccountId is { } id ? state.PersonById(id) : b.Email is { } email ? state.SignIn(email) : null;
            if (person is null || string.IsNullOrEmpty(b.AppSlug))
                return Error(400, "invalid_request");
            state.Grant(person, b.AppSlug);
            return Results.Json(new { ok = true, bravely_account_id = person.Id, app_slug = b.AppSlug });
        });
        app.MapGet("/test/posted/{sink}", (string sink, AccountState state) => Results.Json(state.Posted(sink)));
    }

    private static Session Caller(HttpContext ctx) => (Session)ctx.Items[nameof(Session)]!;

    private static string[] Keys(AccountState state, Person person, string appSlug) =>
        state.HasPlan(person, appSlug) ? [$"{appSlug}_pro"] : [];

    private static string AppOf(HttpContext ctx) => (string?)ctx.Request.Headers["X-Bravely-App-Slug"] ?? Caller(ctx).AppSlug;

    private static string ShareRefusal(HttpContext ctx, AccountState state) =>
        state.HasPlan(Caller(ctx).Person, AppOf(ctx)) ? "sharing_unavailable" : "not_entitled";

    private static string PlatformOf(HttpRequest req) => (string?)req.Headers["X-Bravely-Platform"] ?? "desktop";

    private static string BaseOf(HttpRequest req) => $"{req.Scheme}://{req.Host}";

    private static IResult SessionAnswer(AccountState state, Session s) => Results.Json(new
    {
        ok = true, bas = s.Bas, refresh_token = s.RefreshToken, expires_at = s.ExpiresAt,
        expires_in = (int)(s.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds, absolute_expires_at = s.AbsoluteExpiresAt,
        session_id = s.Id, bravely_account_id = s.Person.Id, email = s.Person.Email, app_slug = s.AppSlug, platform = s.Platform,
        active_entitlements = Keys(state, s.Person, s.AppSlug).Select(k => new { lookup_key = k, active = true, expires_at = (DateTimeOffset?)null, store = "stand_in" }),
    });

    private static IResult Error(int status, string code) => Results.Json(new { error = code, message = code }, statusCode: status);

    private static async Task<IResult> KeepAsync(HttpRequest req, AccountState state, string sink)
    {
        using var reader = new StreamReader(req.Body);
        state.Keep(sink, await reader.ReadToEndAsync());
        return Results.Json(new { ok = true }, statusCode: 202);
    }

    private static IResult Page(string title, string text) => Results.Content(
        $"<!doctype html><meta charset=utf-8><title>{title}</title><main><h1>{title}</h1><p>{text}</p></main>", "text/html; charset=utf-8");
}
