using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Privabex.Stubs;
using Privabex.Stubs.Account;

namespace Privabex.Tests.Stubs;

[TestClass]
public sealed class SyncStandInTests
{
    private WebApplication _server = null!;
    private HttpClient _http = null!;
    private AccountState _account = null!;
    private string _owner = "", _member = "", _memberUid = "";

    [TestInitialize]
    public async Task StartAsync()
    {
        _server = StubServer.Create(["0", "--Logging:LogLevel:Default=Warning"]);
        await _server.StartAsync();
        _http = new HttpClient { BaseAddress = new Uri(_server.Urls.First()) };
        _account = _server.Services.GetRequiredService<AccountState>();
        _owner = Token("ann@example.test", paid: true);
        _member = Token("bo@example.test", paid: true);
    }

    [TestCleanup]
    public async Task StopAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
    }

    private string Token(string email, bool paid)
    {
        var person = _account.SignIn(email);
        if (paid) _account.Grant(person, "privabex");
        return _account.IssueAppDataToken(person).Token;
    }

    private async Task<(HttpStatusCode Status, JsonElement Body)> Call(string token, HttpMethod method, string path, string? json = null)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new("Bearer", token);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default);
    }

    private async Task<JsonElement> Ok(string token, HttpMethod method, string path, string? json = null)
    {
        var (status, body) = await Call(token, method, path, json);
        Assert.AreEqual(HttpStatusCode.OK, status, body.ToString());
        return body;
    }

    /// <summary>Ann's project p1 with task t1, shared with her friend Bo with these rights.</summary>
    private async Task ShareWithMemberAsync(string permissions)
    {
        _memberUid = (await Ok(_member, HttpMethod.Get, "/v1/session")).GetProperty("uid").GetString()!;
        await Ok(_owner, HttpMethod.Post, "/v1/ops", """{"ops":[{"opId":"1","collection":"projects","docId":"p1","op":"set","data":{"id":"p1","name":"Home"}},{"opId":"2","collection":"tasks","docId":"t1","op":"set","data":{"id":"t1","title":"Milk","projectId":"p1"}}]}""");
        var request = await Ok(_owner, HttpMethod.Post, "/v1/friend-requests", """{"email":"bo@example.test"}""");
        await Ok(_member, HttpMethod.Post, $"/v1/friend-requests/{request.GetProperty("id").GetString()}/accept");
        await Ok(_owner, HttpMethod.Post, "/v1/shared-projects", """{"projectId":"p1","name":"Home"}""");
        await Ok(_owner, HttpMethod.Post, "/v1/shared-projects/p1/members", $$"""{"userId":"{{_memberUid}}","permissions":{{permissions}}}""");
    }

    private static JsonElement SharedTask(JsonElement snapshot, string id) =>
        snapshot.GetProperty("sharedProjects")[0].GetProperty("tasks").EnumerateArray().Single(t => t.GetProperty("id").GetString() == id);

    [TestMethod]
    public async Task AWriteTheMembersRightsForbid_IsRefused403PermissionDenied_AndChangesNothing()
    {
        await ShareWithMemberAsync("""{"canView":true}""");

        var result = (await Ok(_member, HttpMethod.Post, "/v1/ops", """{"ops":[{"opId":"e","collection":"sharedTasks","docId":"t1","op":"merge","sharedProjectId":"p1","data":{"title":"Oat milk"}}]}"""))
            .GetProperty("results")[0];

        Assert.IsFalse(result.GetProperty("ok").GetBoolean());
        Assert.AreEqual(403, result.GetProperty("status").GetInt32());
        Assert.AreEqual("permission_denied", result.GetProperty("reason").GetString());
        Assert.AreEqual("Milk", SharedTask(await Ok(_owner, HttpMethod.Get, "/v1/snapshot"), "t1").GetProperty("title").GetString());
    }

    [TestMethod]
    public async Task APermittedOp_ChangesTheSnapshotAnotherMemberFetches()
    {
        await ShareWithMemberAsync("""{"canView":true,"canComplete":true}""");

        var result = (await Ok(_member, HttpMethod.Post, "/v1/ops", """{"ops":[{"opId":"c","collection":"sharedTasks","docId":"t1","op":"merge","sharedProjectId":"p1","data":{"isCompleted":true,"updatedAt":"2026-12-14T03:00:00Z"}}]}"""))
            .GetProperty("results")[0];

        Assert.IsTrue(result.GetProperty("ok").GetBoolean(), result.ToString());
        Assert.IsTrue(SharedTask(await Ok(_owner, HttpMethod.Get, "/v1/snapshot"), "t1").GetProperty("isCompleted").GetBoolean());
    }

    [TestMethod]
    public async Task AnUnchangedSnapshot_AnswersNotModified_UntilSomethingTheCallerSeesChanges()
    {
        await ShareWithMemberAsync("""{"canView":true}""");
        var cursor = (await Ok(_member, HttpMethod.Get, "/v1/snapshot")).GetProperty("cursor").GetString();

        Assert.AreEqual(HttpStatusCode.NotModified, (await Call(_member, HttpMethod.Get, $"/v1/snapshot?since={cursor}")).Status);
        await Ok(_owner, HttpMethod.Post, "/v1/ops", """{"ops":[{"opId":"3","collection":"sharedTasks","docId":"t2","op":"set","sharedProjectId":"p1","data":{"id":"t2","title":"Bread"}}]}""");
        Assert.AreEqual(HttpStatusCode.OK, (await Call(_member, HttpMethod.Get, $"/v1/snapshot?since={cursor}")).Status);
    }

    [TestMethod]
    public async Task AWriteBySomeoneWithoutAPlan_IsRefused402()
    {
        var unpaid = Token("cy@example.test", paid: false);

        var (status, body) = await Call(unpaid, HttpMethod.Post, "/v1/ops", """{"ops":[{"opId":"u","collection":"tasks","docId":"t9","op":"set","data":{"id":"t9"}}]}""");

        Assert.AreEqual(HttpStatusCode.PaymentRequired, status);
        Assert.AreEqual("This needs an active plan.", body.GetProperty("error").GetString());
    }
}
