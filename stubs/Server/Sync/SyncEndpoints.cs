// Stand-in for the app-data backend (the sync server): the /v1 endpoints PrivabexDataService calls
// and the account-purge callable (POST /deleteCurrentUserAccount). It trusts only a Bearer app-data
// token the account part issued; a write by a person without a plan (the account part's HasPlan)
// is refused 402, as the backend refuses unpaid writes. JSON is the sync format (SyncJson,
// camelCase). Errors: the status and {"error": the text the app shows, "reason"?}.
using System.Text.Json;
using Privabex.Stubs.Account;
using Privabex.Sync.Sync;

namespace Privabex.Stubs.Sync;

public static class SyncEndpoints
{
    private delegate object? Job(SyncState state, string uid, JsonElement body);

    public static void MapSync(this WebApplication app)
    {
        var v1 = app.MapGroup("/v1");
        v1.MapGet("/capabilities", (HttpRequest c) => Handle(c, false, (_, _, _) => SyncState.Capabilities));
        v1.MapGet("/session", (HttpRequest c) => Handle(c, false, (s, uid, _) => s.Session(uid)));
        v1.MapGet("/snapshot", (HttpRequest c, string? since) => Handle(c, false, (s, uid, _) =>
            s.Snapshot(uid) is var snapshot && since is not null && since == (string?)snapshot["cursor"] ? Results.StatusCode(304) : snapshot));
        v1.MapPost("/ops", (HttpRequest c) => Handle(c, true, (s, uid, b) => s.Ops(uid, b)));

        v1.MapPost("/shared-projects", (HttpRequest c) => Handle(c, true, (s, uid, b) => s.ShareProject(uid, b)));
        v1.MapPost("/shared-projects/{id}/members", (HttpRequest c, string id) => Handle(c, true, (s, uid, b) => Done(() => s.AddMember(uid, id, b))));
        v1.MapDelete("/shared-projects/{id}/members/{userId}", (HttpRequest c, string id, string userId) =>
            Handle(c, false, (s, uid, _) => Done(() => s.RemoveMember(uid, id, userId))));
        v1.MapPut("/shared-projects/{id}/members/{userId}/permissions", (HttpRequest c, string id, string userId) =>
            Handle(c, true, (s, uid, b) => Done(() => s.SetPermissions(uid, id, userId, b))));
        v1.MapPost("/shared-projects/{id}/owner", (HttpRequest c, string id) => Handle(c, true, (s, uid, b) => Done(() => s.TransferOwnership(uid, id, b))));
        v1.MapPost("/shared-projects/{id}/stop", (HttpRequest c, string id) => Handle(c, false, (s, uid, _) => Done(() => s.StopSharing(uid, id))));
        v1.MapPost("/shared-projects/{id}/leave", (HttpRequest c, string id) => Handle(c, false, (s, uid, _) => Done(() => s.Leave(uid, id))));
        v1.MapDelete("/shared-projects/{id}", (HttpRequest c, string id) => Handle(c, false, (s, uid, _) => Done(() => s.StopSharing(uid, id, delete: true))));
        v1.MapPatch("/shared-projects/{id}/meta", (HttpRequest c, string id) => Handle(c, true, (s, uid, b) => Done(() => s.UpdateMeta(uid, id, b))));

        v1.MapPost("/shared-templates", (HttpRequest c) => Handle(c, true, (s, uid, b) => s.ShareTemplate(uid, b)));
        v1.MapDelete("/shared-templates/{id}", (HttpRequest c, string id) => Handle(c, false, (s, uid, _) => Done(() => s.UnshareTemplate(uid, id))));
        v1.MapPost("/shared-templates/{id}/members", (HttpRequest c, string id) => Handle(c, true, (s, uid, b) => Done(() => s.AddTemplateMember(uid, id, b))));
        v1.MapDelete("/shared-templates/{id}/members/{userId}", (HttpRequest c, string id, string userId) =>
            Handle(c, false, (s, uid, _) => Done(() => s.RemoveTemplateMember(uid, id, userId))));
        v1.MapPut("/shared-templates/{id}", (HttpRequest c, string id) => Handle(c, true, (s, uid, b) => Done(() => s.SaveTemplate(uid, id,
            b.Str("name"), b.Str("icon"), b.TryProp("items", out var items) ? items.Deserialize<List<Privabex.Sync.Models.TemplateItem>>(SyncJson.Options) : null, ownerOnly: true))));

        v1.MapPost("/friend-code", (HttpRequest c) => Handle(c, true, (s, uid, _) => s.FriendCode(uid)));
        v1.MapPut("/friend-settings", (HttpRequest c) => Handle(c, true, (s, uid, b) => Done(() => s.SetAllowNewFriends(uid, b))));
        v1.MapGet("/friend-requests", (HttpRequest c) => Handle(c, false, (s, uid, _) => s.FriendRequests(uid)));
        v1.MapPost("/friend-requests", (HttpRequest c) => Handle(c, true, (s, uid, b) => s.SendFriendRequest(uid, b)));
        v1.MapPost("/friend-requests/{id}/accept", (HttpRequest c, string id) => Handle(c, true, (s, uid, _) => s.Answer(uid, id, accept: true)));
        v1.MapPost("/friend-requests/{id}/decline", (HttpRequest c, string id) => Handle(c, false, (s, uid, _) => s.Answer(uid, id, accept: false)));
        v1.MapDelete("/friend-requests/{id}", (HttpRequest c, string id) => Handle(c, false, (s, uid, _) => Done(() => s.CancelFriendRequest(uid, id))));
        v1.MapDelete("/friends/{id}", (HttpRequest c, string id) => Handle(c, false, (s, uid, _) => Done(() => s.RemoveFriend(uid, id))));

        // The purge callable: success is a "result" and no "error" (AccountDeletionClient.IsCallableSuccess).
        app.MapPost("/deleteCurrentUserAccount", (HttpRequest c) => Handle(c, false, (s, uid, _) => new { result = Done(() => s.Purge(uid)) }));
    }

    private static object Done(Action action)
    {
        action();
        return new { ok = true };
    }

    /// <summary>Checks the token (and, for a write, the plan), reads the body, runs the job under
    /// the state's lock and answers its result, or the refusal's status and text.</summary>
    private static async Task<IResult> Handle(HttpRequest req, bool write, Job job)
    {
        var ctx = req.HttpContext;
        var auth = (string?)ctx.Request.Headers.Authorization;
        var account = ctx.RequestServices.GetRequiredService<AccountState>();
        var person = auth is not null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? account.AppDataTokenOwner(auth["Bearer ".Length..]) : null;
        if (person is null)
            return Error(401, "Your session has ended. Please sign in again.");
        if (write && !account.HasPlan(person, SyncState.AppSlug))
            return Error(402, "This needs an active plan.");
        JsonElement body = default;
        using (var reader = new StreamReader(ctx.Request.Body))
            if (await reader.ReadToEndAsync() is { Length: > 0 } text)
                try { body = JsonDocument.Parse(text).RootElement.Clone(); }
                catch (JsonException) { return Error(400, "The request couldn't be read."); }
        var state = ctx.RequestServices.GetRequiredService<SyncState>();
        try
        {
            object? result;
            lock (state.Gate)
            {
                state.Meet(person.Id, person.Email);
                result = job(state, person.Id, body);
            }
            return result as IResult ?? Results.Json(result ?? new { ok = true }, SyncJson.Options);
        }
        catch (SyncRefusal r)
        {
            return Error(r.Status, r.Message, r.Reason);
        }
    }

    private static IResult Error(int status, string error, string? reason = null) =>
        Results.Json(new { error, reason }, SyncJson.Options, statusCode: status);
}
