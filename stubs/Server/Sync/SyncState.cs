// Stand-in for the app-data backend (the sync server): what it remembers, all in memory, and the
// rules it keeps. Every person's own documents and every shared project's documents live in one
// Privabex.Sync DocumentStore and change only through SyncOps, by the same engine the app uses;
// beside it: the people it has met, shared projects (members and their rights, meta), shared
// templates, friendships, friend requests and the op ids already applied. Callers hold Gate.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Privabex.Stubs.Account;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.Stubs.Sync;

/// <summary>A refused call or op: the HTTP status, the text the app shows, and for a write the
/// member's rights forbid the reason <c>permission_denied</c>.</summary>
public sealed class SyncRefusal(int status, string message, string? reason = null) : Exception(message)
{
    public int Status { get; } = status;
    public string? Reason { get; } = reason;
}

/// <summary>A shared project: its tree id (the project's id), owner, members and owner-set meta.</summary>
public sealed class SharedTree
{
    public required string Id { get; init; }
    public required string OwnerId { get; set; }
    public Dictionary<string, SharedProjectMember> Members { get; } = new(StringComparer.Ordinal);
    public JsonObject Meta { get; init; } = new();
}

public sealed record Friendship(string Id, string A, string B, DateTimeOffset Since)
{
    public string? Other(string uid) => uid == A ? B : uid == B ? A : null;
}

public sealed record FriendRequest(string Id, string From, string To);

public sealed class SyncState
{
    /// <summary>The app whose plan the writes need (the account part's HasPlan).</summary>
    public const string AppSlug = "privabex";
    public const string PermissionDenied = "permission_denied";
    /// <summary>The person's roaming settings row (friendCode, allowNewFriends and displayName live there).</summary>
    public const string SettingsCollection = "userSettings";
    public const string SettingsDoc = "settings";

    private static readonly HashSet<string> CompletionKeys = new(StringComparer.Ordinal)
        { "isCompleted", "completedAt", "completedBy", "completedByName", "updatedAt", "id" };
    private static readonly string[] SharedOnlyFields =
        ["createdBy", "createdByName", "completedBy", "completedByName", "assigneeIds", "assigneeNames", "sharedProjectId"];
    private static readonly (string Own, string Shared)[] TreeCollections = [("tasks", "sharedTasks"), ("notes", "sharedNotes")];

    public object Gate { get; } = new();

    private DocumentStore docs = new();
    private readonly Dictionary<string, string> users = new(StringComparer.Ordinal); // uid → email
    private readonly Dictionary<string, SharedTree> trees = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SharedTemplateEntry> templates = new(StringComparer.Ordinal);
    private readonly List<Friendship> friendships = new();
    private readonly List<FriendRequest> requests = new();
    private readonly HashSet<string> appliedOps = new(StringComparer.Ordinal);

    /// <summary>A person's own documents are kept as a tree of their own.</summary>
    private static string Own(string uid) => "~" + uid;

    /// <summary>A person is known from their first call on.</summary>
    public void Meet(string uid, string email) => users[uid] = email;

    public object Session(string uid) => new { uid, email = users[uid], displayName = DisplayName(uid) };

    // ---- snapshot ----

    /// <summary>Everything the person sees; its cursor is a hash of the rest, so an unchanged
    /// snapshot has the same cursor.</summary>
    public JsonObject Snapshot(string uid)
    {
        var all = docs.ToJson()["trees"]!.AsObject();
        JsonArray Rows(string treeId, string collection) =>
            new((all[treeId]?[collection] as JsonObject)?.Select(d => d.Value!.DeepClone()).ToArray() ?? []);
        var snapshot = new JsonObject
        {
            ["docs"] = all[Own(uid)]?.DeepClone() ?? new JsonObject(),
            ["sharedProjects"] = Node(trees.Values.Where(t => t.Members.ContainsKey(uid)).Select(t => new
            {
                id = t.Id, name = (string?)t.Meta["name"] ?? "", ownerId = t.OwnerId,
                permissions = t.Members[uid].Permissions, members = t.Members.Values, meta = t.Meta,
                tasks = Rows(t.Id, "sharedTasks"), notes = Rows(t.Id, "sharedNotes"),
                activity = new JsonArray(Rows(t.Id, "sharedActivity").OrderByDescending(a => Time(a?["createdAt"])).Take(50).Select(a => a!.DeepClone()).ToArray()),
            })),
            ["sharedTemplates"] = Node(templates.Values.Where(e => Member(e, uid) is not null).Select(e => new SharedTemplateEntry
            {
                Id = e.Id, IsOwner = e.Meta.OwnerId == uid, Permissions = Member(e, uid), Meta = e.Meta,
            })),
            ["friends"] = Node(friendships.Where(f => f.Other(uid) is not null).Select(f => FriendOf(f, f.Other(uid)!))),
            ["friendRequests"] = Node(FriendRequests(uid)),
            ["capabilities"] = Node(Capabilities),
        };
        snapshot["cursor"] = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(snapshot)))[..16];
        return snapshot;
    }

    public static object Capabilities => new { collaboration = true, sharedSettings = true, templateSharing = true };

    // ---- ops ----

    /// <summary>Applies each op of <c>{ops:[…]}</c> in order; an op id seen before is answered ok
    /// without applying it again. One result per op: ok, or refused with status, error, reason
    /// and phase ("write" = the op itself, "then" = its chained step, after the op was applied).</summary>
    public object Ops(string uid, JsonElement body)
    {
        if (!body.TryProp("ops", out var ops) || ops.ValueKind != JsonValueKind.Array)
            throw new SyncRefusal(400, "The changes couldn't be read.");
        return new { results = ops.EnumerateArray().Select(item => Apply(uid, item)).ToList() };
    }

    private object Apply(string uid, JsonElement item)
    {
        var opId = item.Str("opId");
        object Refused(int status, string error, string? reason, string phase) => new { opId, ok = false, status, error, reason, phase };
        if (opId is not null && appliedOps.Contains(uid + "/" + opId))
            return new { opId, ok = true };
        try
        {
            var op = item.Deserialize<SyncOp>(SyncJson.Options) ?? throw new JsonException();
            if (TemplateUpdateOp.Is(op))
            {
                var (name, icon, items) = TemplateUpdateOp.Read(op);
                SaveTemplate(uid, op.DocId, name, icon, items, ownerOnly: false);
            }
            else if (!IsStaleSettings(uid, op))
            {
                var placed = Place(op, uid);
                if (docs.Apply(placed, step => Allowed(uid, step)) is { } refused)
                    return Refused(403, "You don't have permission to make this change in this project.", PermissionDenied,
                        refused == placed ? "write" : "then");
            }
        }
        catch (SyncRefusal r) { return Refused(r.Status, r.Message, r.Reason, "write"); }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException)
        {
            return Refused(400, "This change couldn't be read.", null, "write");
        }
        if (opId is not null) appliedOps.Add(uid + "/" + opId);
        return new { opId, ok = true };
    }

    /// <summary>The op and its chained steps, own documents placed in the person's own tree.</summary>
    private static SyncOp Place(SyncOp op, string uid) =>
        new(op.Collection, op.DocId, op.Op, op.Data, op.SharedProjectId ?? Own(uid))
        { AfterMove = op.AfterMove, Then = op.Then is null ? null : Place(op.Then, uid) };

    /// <summary>The rights check: own documents always; in a shared project the owner always, any
    /// member for activity; a task or note that isn't there yet needs CanAdd, a change of only the
    /// completion keys CanComplete, of only the checklist CanComplete or CanEdit, anything else CanEdit.</summary>
    private bool Allowed(string uid, SyncOp step)
    {
        if (step.SharedProjectId == Own(uid)) return true;
        if (step.SharedProjectId is null || !trees.TryGetValue(step.SharedProjectId, out var tree)
            || !tree.Members.TryGetValue(uid, out var member))
            return false;
        if (member.IsOwner || step.Collection == "sharedActivity") return true;
        if (step.Collection is not ("sharedTasks" or "sharedNotes")) return false;
        var can = member.Permissions ?? new SharingPermissions();
        if (docs.Get(step.Collection, step.DocId, tree.Id) is null)
            return step.Op == SyncOpType.Delete ? can.CanEdit : can.CanAdd;
        if (step.Op == SyncOpType.Merge && step.Data is { ValueKind: JsonValueKind.Object } data)
        {
            var keys = data.EnumerateObject().Select(p => p.Name).ToList();
            if (keys.All(CompletionKeys.Contains)) return can.CanComplete;
            if (keys.All(k => k is "subtasks" or "updatedAt")) return can.CanComplete || can.CanEdit;
        }
        return can.CanEdit;
    }

    /// <summary>The settings row is last-write-wins: a write older than the stored updatedAt is dropped.</summary>
    private bool IsStaleSettings(string uid, SyncOp op) =>
        op.Collection == SettingsCollection && op.SharedProjectId is null && op.Op == SyncOpType.Merge
        && op.Data is { ValueKind: JsonValueKind.Object } data
        && Time(Settings(uid)?["updatedAt"]) > Time(JsonNode.Parse(data.GetRawText())?["updatedAt"]);

    // ---- shared projects ----

    /// <summary>Shares the caller's project (or Inbox): the tree takes the project's id, its tasks
    /// and notes move in, and the caller's row is marked shared.</summary>
    public object ShareProject(string uid, JsonElement body)
    {
        var id = body.Str("projectId") ?? throw new SyncRefusal(400, "Which project should be shared?");
        if (trees.ContainsKey(id)) throw new SyncRefusal(409, "This project is already shared.");
        var meta = body.TryProp("fields", out var f) && f.ValueKind == JsonValueKind.Object ? JsonNode.Parse(f.GetRawText())!.AsObject() : new JsonObject();
        meta["name"] ??= body.Str("name") ?? (string?)Doc(uid, "projects", id)?["name"] ?? "";
        if (body.TryProp("inbox", out var inbox) && inbox.ValueKind == JsonValueKind.True) meta["isPersonalInbox"] = true;
        var tree = trees[id] = new SharedTree { Id = id, OwnerId = uid, Meta = meta };
        tree.Members[uid] = new SharedProjectMember
        {
            UserId = uid, DisplayName = DisplayName(uid), Email = users[uid], IsOwner = true, Permissions = SharingPermissions.All(),
        };
        Touch(tree);
        foreach (var (own, shared) in TreeCollections)
            foreach (var doc in docs.Documents(own, Own(uid)).Where(d => (string?)d["projectId"] == id))
            {
                doc["sharedProjectId"] = id;
                doc["createdBy"] ??= uid;
                Write(shared, (string)doc["id"]!, SyncOpType.Set, doc, id);
                Write(own, (string)doc["id"]!, SyncOpType.Delete, null, Own(uid));
            }
        Write("projects", id, SyncOpType.Merge, new JsonObject { ["isShared"] = true, ["sharedProjectId"] = id, ["ownerId"] = uid }, Own(uid));
        return new { id };
    }

    /// <summary>Adds one of the owner's friends; the project shows in their list.</summary>
    public void AddMember(string uid, string id, JsonElement body)
    {
        var tree = Tree(uid, id, ownerOnly: true);
        var who = body.Str("userId") ?? "";
        if (!AreFriends(uid, who)) throw new SyncRefusal(404, "That person isn't one of your friends.");
        if (tree.Members.ContainsKey(who)) throw new SyncRefusal(409, "They're already a member.");
        tree.Members[who] = new SharedProjectMember
        {
            UserId = who, DisplayName = body.Str("displayName") ?? DisplayName(who), Email = body.Str("email") ?? users[who],
            Permissions = Permissions(body),
        };
        Touch(tree);
        Write("projects", id, SyncOpType.Merge, new JsonObject
        {
            ["id"] = id, ["name"] = (string?)tree.Meta["name"], ["isShared"] = true, ["sharedProjectId"] = id,
            ["ownerId"] = tree.OwnerId, ["sortOrder"] = docs.Documents("projects", Own(who)).Count,
        }, Own(who));
        Activity(tree, uid, ActivityEventType.MemberJoined, who);
    }

    public void RemoveMember(string uid, string id, string who)
    {
        var tree = Tree(uid, id, ownerOnly: true);
        if (!tree.Members.TryGetValue(who, out var member) || member.IsOwner) throw new SyncRefusal(404, "We couldn't find that member.");
        Drop(tree, who);
        Activity(tree, uid, ActivityEventType.MemberRemoved, who, member.DisplayName);
    }

    public void SetPermissions(string uid, string id, string who, JsonElement body)
    {
        var tree = Tree(uid, id, ownerOnly: true);
        if (!tree.Members.TryGetValue(who, out var member) || member.IsOwner) throw new SyncRefusal(404, "We couldn't find that member.");
        member.Permissions = Permissions(body);
        Activity(tree, uid, ActivityEventType.RoleChanged, who);
    }

    /// <summary>The member becomes the owner; the old owner stays as a member with every right.</summary>
    public void TransferOwnership(string uid, string id, JsonElement body)
    {
        var tree = Tree(uid, id, ownerOnly: true);
        var who = body.Str("userId") ?? "";
        if (!tree.Members.TryGetValue(who, out var heir) || heir.IsOwner) throw new SyncRefusal(404, "We couldn't find that member.");
        tree.Members[uid].IsOwner = false;
        heir.IsOwner = true;
        heir.Permissions = SharingPermissions.All();
        tree.OwnerId = who;
        Touch(tree);
        foreach (var m in tree.Members.Keys)
            Write("projects", id, SyncOpType.Merge, new JsonObject { ["ownerId"] = who }, Own(m));
        Activity(tree, uid, ActivityEventType.RoleChanged, who);
    }

    /// <summary>The project becomes the owner's own again (or, deleted, lands in the owner's
    /// trash): its tasks and notes go back without the shared-only fields, members lose it.</summary>
    public void StopSharing(string uid, string id, bool delete = false)
    {
        var tree = Tree(uid, id, ownerOnly: true);
        var now = JsonValue.Create(DateTimeOffset.UtcNow);
        foreach (var (own, shared) in TreeCollections)
            foreach (var doc in docs.Documents(shared, id))
            {
                foreach (var field in SharedOnlyFields) doc.Remove(field);
                if (delete) { doc["isDeleted"] = true; doc["deletedAt"] = now.DeepClone(); }
                Write(own, (string)doc["id"]!, SyncOpType.Set, doc, Own(uid));
            }
        foreach (var m in tree.Members.Keys.Where(m => m != uid).ToList()) Drop(tree, m);
        var row = new JsonObject { ["isShared"] = false, ["sharedProjectId"] = null, ["ownerId"] = null };
        foreach (var field in new[] { "name", "icon", "color", "defaultView", "kanbanColumns" })
            if (tree.Meta.ContainsKey(field)) row[field] = tree.Meta[field]?.DeepClone();
        if (delete) { row["isDeleted"] = true; row["deletedAt"] = now.DeepClone(); }
        Write("projects", id, SyncOpType.Merge, row, Own(uid));
        trees.Remove(id);
        DropTree(id);
    }

    public void Leave(string uid, string id)
    {
        var tree = Tree(uid, id, ownerOnly: false);
        if (tree.OwnerId == uid) throw new SyncRefusal(409, "The owner can't leave. Transfer ownership or stop sharing first.");
        var name = tree.Members[uid].DisplayName;
        Drop(tree, uid);
        Activity(tree, uid, ActivityEventType.MemberLeft, uid, name);
    }

    /// <summary>The owner's shared name, icon, colour, default view and Kanban columns.</summary>
    public void UpdateMeta(string uid, string id, JsonElement body)
    {
        var tree = Tree(uid, id, ownerOnly: true);
        if (!body.TryProp("fields", out var fields) || fields.ValueKind != JsonValueKind.Object)
            throw new SyncRefusal(400, "Which settings should change?");
        foreach (var (key, value) in JsonNode.Parse(fields.GetRawText())!.AsObject())
            if (key is "name" or "icon" or "color" or "defaultView" or "kanbanColumns")
                tree.Meta[key] = value?.DeepClone();
    }

    private SharedTree Tree(string uid, string id, bool ownerOnly)
    {
        if (!trees.TryGetValue(id, out var tree) || !tree.Members.ContainsKey(uid))
            throw new SyncRefusal(404, "We couldn't find that shared project.");
        if (ownerOnly && tree.OwnerId != uid) throw new SyncRefusal(403, "Only the project's owner can do that.");
        return tree;
    }

    /// <summary>The member goes, and with them their row of the project.</summary>
    private void Drop(SharedTree tree, string who)
    {
        tree.Members.Remove(who);
        Touch(tree);
        Write("projects", tree.Id, SyncOpType.Delete, null, Own(who));
    }

    private static void Touch(SharedTree tree)
    {
        tree.Meta["ownerId"] = tree.OwnerId;
        tree.Meta["memberIds"] = new JsonArray(tree.Members.Keys.Select(k => (JsonNode?)k).ToArray());
    }

    private void Activity(SharedTree tree, string actor, ActivityEventType type, string target, string? targetName = null)
    {
        var e = new ActivityEvent
        {
            Id = AccountState.NewToken("act_"), Type = type, ActorId = actor, ActorName = DisplayName(actor), TargetId = target,
            TargetName = targetName ?? (tree.Members.TryGetValue(target, out var m) ? m.DisplayName : null), CreatedAt = DateTimeOffset.UtcNow,
        };
        docs.Apply(SyncOp.ForSharedModel("sharedActivity", e.Id, SyncOpType.Set, e, tree.Id));
    }

    // ---- shared templates ----

    public object ShareTemplate(string uid, JsonElement body)
    {
        var id = body.Str("templateId") ?? throw new SyncRefusal(400, "Which template should be shared?");
        if (templates.ContainsKey(id)) throw new SyncRefusal(409, "This template is already shared.");
        var row = Doc(uid, "templates", id)?.Deserialize<Template>(SyncJson.Options);
        templates[id] = new SharedTemplateEntry
        {
            Id = id,
            Meta = new SharedTemplateMeta
            {
                Name = body.Str("name") ?? row?.Name, Icon = body.Str("icon") ?? row?.Icon,
                Items = body.TryProp("items", out var items) ? items.Deserialize<List<TemplateItem>>(SyncJson.Options) ?? [] : row?.Items ?? [],
                OwnerId = uid, OwnerName = DisplayName(uid),
            },
        };
        Write("templates", id, SyncOpType.Merge, new JsonObject { ["sharedTemplateId"] = id, ["ownerId"] = uid, ["ownerName"] = DisplayName(uid) }, Own(uid));
        return new { id };
    }

    public void UnshareTemplate(string uid, string id)
    {
        Template(uid, id, ownerOnly: true);
        templates.Remove(id);
        Write("templates", id, SyncOpType.Merge, new JsonObject { ["sharedTemplateId"] = null }, Own(uid));
    }

    public void AddTemplateMember(string uid, string id, JsonElement body)
    {
        var entry = Template(uid, id, ownerOnly: true);
        var who = body.Str("userId") ?? "";
        if (!AreFriends(uid, who)) throw new SyncRefusal(404, "That person isn't one of your friends.");
        if (entry.Meta.MemberIds.Contains(who)) throw new SyncRefusal(409, "They're already a member.");
        entry.Meta.MemberIds.Add(who);
        entry.Meta.Members.Add(new SharedProjectMember
        {
            UserId = who, DisplayName = body.Str("displayName") ?? DisplayName(who), Email = body.Str("email") ?? users[who], Permissions = Permissions(body),
        });
    }

    public void RemoveTemplateMember(string uid, string id, string who)
    {
        var entry = Template(uid, id, ownerOnly: true);
        if (!entry.Meta.MemberIds.Remove(who)) throw new SyncRefusal(404, "We couldn't find that member.");
        entry.Meta.Members.RemoveAll(m => m.UserId == who);
    }

    /// <summary>The template's name, icon and items: the owner's save, or a member's with CanEdit
    /// (the route:templates/update op).</summary>
    public void SaveTemplate(string uid, string id, string? name, string? icon, List<TemplateItem>? items, bool ownerOnly)
    {
        var entry = Template(uid, id, ownerOnly);
        if (entry.Meta.OwnerId != uid && Member(entry, uid)?.CanEdit != true)
            throw new SyncRefusal(403, "You don't have permission to edit this template.", PermissionDenied);
        entry.Meta.Name = name ?? entry.Meta.Name;
        entry.Meta.Icon = icon ?? entry.Meta.Icon;
        entry.Meta.Items = items ?? entry.Meta.Items;
    }

    private SharedTemplateEntry Template(string uid, string id, bool ownerOnly)
    {
        if (!templates.TryGetValue(id, out var entry) || Member(entry, uid) is null)
            throw new SyncRefusal(404, "We couldn't find that shared template.");
        if (ownerOnly && entry.Meta.OwnerId != uid) throw new SyncRefusal(403, "Only the template's owner can do that.");
        return entry;
    }

    /// <summary>The person's rights on the template (the owner's: all); null when it isn't shared with them.</summary>
    private static SharingPermissions? Member(SharedTemplateEntry entry, string uid) =>
        entry.Meta.OwnerId == uid ? SharingPermissions.All() : entry.Meta.Members.FirstOrDefault(m => m.UserId == uid)?.Permissions;

    // ---- friends ----

    /// <summary>A new friend code, unique among everyone's, kept in the settings row.</summary>
    public object FriendCode(string uid)
    {
        string code;
        do code = new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8));
        while (UserByCode(code) is not null);
        Write(SettingsCollection, SettingsDoc, SyncOpType.Merge, new JsonObject { ["friendCode"] = code }, Own(uid));
        return new { code };
    }

    public void SetAllowNewFriends(string uid, JsonElement body) =>
        Write(SettingsCollection, SettingsDoc, SyncOpType.Merge,
            new JsonObject { ["allowNewFriends"] = body.TryProp("allowNewFriends", out var a) && a.ValueKind == JsonValueKind.True }, Own(uid));

    public FriendRequestsView FriendRequests(string uid) => new()
    {
        Incoming = requests.Where(r => r.To == uid).Select(RequestView).ToList(),
        Outgoing = requests.Where(r => r.From == uid).Select(RequestView).ToList(),
    };

    /// <summary>A request to the person with that email or friend code.</summary>
    public object SendFriendRequest(string uid, JsonElement body)
    {
        var email = body.Str("email");
        var to = !string.IsNullOrWhiteSpace(email)
            ? users.FirstOrDefault(u => string.Equals(u.Value, email.Trim(), StringComparison.OrdinalIgnoreCase)).Key
            : UserByCode(body.Str("friendCode")?.Trim());
        if (to is null) throw new SyncRefusal(404, "We couldn't find that account or code.");
        if (to == uid) throw new SyncRefusal(409, "That's your own account.");
        if (AreFriends(uid, to)) throw new SyncRefusal(409, "You're already friends.");
        if (requests.Any(r => (r.From == uid && r.To == to) || (r.From == to && r.To == uid)))
            throw new SyncRefusal(409, "A friend request between you is already waiting.");
        if (Settings(to)?["allowNewFriends"] is JsonValue allow && allow.GetValueKind() == JsonValueKind.False)
            throw new SyncRefusal(403, "This person isn't accepting new friends.");
        var request = new FriendRequest(AccountState.NewToken("fr_"), uid, to);
        requests.Add(request);
        return new { id = request.Id };
    }

    /// <summary>Accept (or decline) a request sent to the caller; accepting makes them friends.</summary>
    public object? Answer(string uid, string id, bool accept)
    {
        var request = requests.FirstOrDefault(r => r.Id == id && r.To == uid) ?? throw new SyncRefusal(404, "We couldn't find that request.");
        requests.Remove(request);
        if (!accept) return null;
        var friendship = new Friendship(AccountState.NewToken("fs_"), request.From, uid, DateTimeOffset.UtcNow);
        friendships.Add(friendship);
        return new { id = friendship.Id };
    }

    public void CancelFriendRequest(string uid, string id)
    {
        if (requests.RemoveAll(r => r.Id == id && r.From == uid) == 0) throw new SyncRefusal(404, "We couldn't find that request.");
    }

    public void RemoveFriend(string uid, string id)
    {
        if (friendships.RemoveAll(f => f.Id == id && f.Other(uid) is not null) == 0) throw new SyncRefusal(404, "We couldn't find that friend.");
    }

    private bool AreFriends(string uid, string other) => friendships.Any(f => f.Other(uid) == other);

    private string? UserByCode(string? code) => string.IsNullOrEmpty(code) ? null
        : users.Keys.FirstOrDefault(u => string.Equals((string?)Settings(u)?["friendCode"], code, StringComparison.OrdinalIgnoreCase));

    private Friend FriendOf(Friendship f, string other) => new()
    {
        Id = f.Id, UserId = other, DisplayName = DisplayName(other), Email = users.GetValueOrDefault(other),
        FriendCode = (string?)Settings(other)?["friendCode"], Since = f.Since,
    };

    private FriendRequestView RequestView(FriendRequest r) => new()
    {
        Id = r.Id, FromUserId = r.From, ToUserId = r.To, FromDisplayName = DisplayName(r.From), FromEmail = users.GetValueOrDefault(r.From),
        ToDisplayName = DisplayName(r.To), ToEmail = users.GetValueOrDefault(r.To),
    };

    // ---- purge ----

    /// <summary>Deletes everything of the person's: own documents, the projects they own (members
    /// lose them), memberships, shared templates, friendships and requests.</summary>
    public void Purge(string uid)
    {
        foreach (var tree in trees.Values.Where(t => t.Members.ContainsKey(uid)).ToList())
            if (tree.OwnerId != uid) Drop(tree, uid);
            else
            {
                foreach (var m in tree.Members.Keys.ToList()) Drop(tree, m);
                trees.Remove(tree.Id);
                DropTree(tree.Id);
            }
        foreach (var entry in templates.Values.ToList())
            if (entry.Meta.OwnerId == uid) templates.Remove(entry.Id);
            else if (entry.Meta.MemberIds.Remove(uid)) entry.Meta.Members.RemoveAll(m => m.UserId == uid);
        friendships.RemoveAll(f => f.Other(uid) is not null);
        requests.RemoveAll(r => r.From == uid || r.To == uid);
        appliedOps.RemoveWhere(k => k.StartsWith(uid + "/", StringComparison.Ordinal));
        DropTree(Own(uid));
        users.Remove(uid);
    }

    // ---- helpers ----

    private JsonObject? Doc(string uid, string collection, string id) => docs.Get(collection, id, Own(uid));

    private JsonObject? Settings(string uid) => Doc(uid, SettingsCollection, SettingsDoc);

    private string? DisplayName(string uid) => (string?)Settings(uid)?["displayName"];

    private void Write(string collection, string id, SyncOpType type, JsonObject? data, string tree) =>
        docs.Apply(new SyncOp(collection, id, type, data is null ? null : JsonSerializer.SerializeToElement(data), tree));

    /// <summary>Removes a whole tree of documents (a shared project's, or a person's own).</summary>
    private void DropTree(string key)
    {
        var json = docs.ToJson();
        json["trees"]!.AsObject().Remove(key);
        docs = DocumentStore.FromJson(json);
    }

    private static SharingPermissions Permissions(JsonElement body) =>
        body.TryProp("permissions", out var p) && p.ValueKind == JsonValueKind.Object
            ? p.Deserialize<SharingPermissions>(SyncJson.Options)!
            : new SharingPermissions { CanView = true };

    private static JsonNode? Node(object value) => JsonSerializer.SerializeToNode(value, SyncJson.Options);

    private static DateTimeOffset Time(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.String && DateTimeOffset.TryParse((string?)v, out var t) ? t : DateTimeOffset.MinValue;
}

internal static class BodyReading
{
    public static bool TryProp(this JsonElement body, string name, out JsonElement value)
    {
        value = default;
        return body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out value);
    }

    public static string? Str(this JsonElement body, string name) =>
        body.TryProp(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
}
