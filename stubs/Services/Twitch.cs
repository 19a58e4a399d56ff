// Stand-in for Twitch: its sign-in service (device-code flow, validate, refresh, revoke), the Helix
// API for the paths EdgeOS calls, and EventSub over a WebSocket. One channel, live since this
// program started, whose state (title, category, chat settings, shield, raid, bans, chat) is kept
// in memory: what a POST, PUT, PATCH or DELETE changes is what the next GET reads, and each change
// EventSub reports goes to the sockets subscribed to it. A device code is approved by opening its
// verification address once, as a person would.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace EdgeOS.Services;

/// <summary>
/// Stands in for Twitch's sign-in, Helix and EventSub endpoints for one channel, with the channel
/// state and token tables read and written under the one Gate lock. Approved device codes and
/// refresh tokens pass through Grant to become access tokens. Helix checks the bearer token, then
/// switches on method and path over the shared fields, and each change calls Notify. Notify sends
/// an event to every EventSub session holding a subscription of that type. Sessions are created
/// when an EventSub socket connects and are looked up by id when a subscription is posted.
/// </summary>
internal static class Twitch
{
    // Tier is the user's subscription to the channel (1, 2 or 3; 0 for none).
    private sealed record User(string Id, string Login, string Name, bool Follows = false, int Tier = 0);

    private static readonly User Me = new("141981764", "edgestreamer", "EdgeStreamer");
    private static readonly User[] Users = { Me, new("2001", "friendlyraider", "FriendlyRaider", true, 1), new("2002", "coolcaster", "CoolCaster", true, 3), new("2003", "quietviewer", "QuietViewer", true) };
    private static readonly (string Id, string Name)[] Games = { ("509658", "Just Chatting"), ("27471", "Minecraft"), ("21779", "League of Legends"), ("516575", "VALORANT") };

    private static readonly object Gate = new();
    private static readonly Dictionary<string, (string User, bool Approved, string Scopes)> Devices = new();
    private static readonly Dictionary<string, string> Access = new(), Refresh = new();   // token → scopes
    private static readonly ConcurrentDictionary<string, Session> Sessions = new();
    private static readonly DateTimeOffset Started = DateTimeOffset.UtcNow;
    private static string _title = "Building a side panel, live", _gameId = "509658";
    private static readonly JsonObject Chat = new()
    {
        ["emote_mode"] = false, ["follower_mode"] = false, ["follower_mode_duration"] = null, ["slow_mode"] = false,
        ["slow_mode_wait_time"] = null, ["subscriber_mode"] = false, ["unique_chat_mode"] = false,
    };
    private static bool _shield;
    private static int _snoozes = 3;
    private static DateTimeOffset _nextAd = DateTimeOffset.UtcNow.AddMinutes(40);
    private static string? _raidTo;
    private static readonly List<JsonObject> Messages = new();

    private sealed class Session
    {
        public readonly WebSocket Socket;
        public readonly Dictionary<string, JsonObject> Subscriptions = new();    // type → subscription
        public readonly SemaphoreSlim Send = new(1, 1);
        public Session(WebSocket socket) { Socket = socket; }
    }

    public static void Map(WebApplication app)
    {
        app.UseWebSockets();
        app.MapPost("/twitch/oauth2/device", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var code = new string(Enumerable.Range(0, 8).Select(_ => (char)('A' + Random.Shared.Next(26))).ToArray());
            var device = Guid.NewGuid().ToString("N");
            lock (Gate) Devices[device] = (code, false, form["scopes"].ToString());
            return Results.Json(new JsonObject
            {
                ["device_code"] = device, ["user_code"] = code, ["expires_in"] = 1800, ["interval"] = 2,
                ["verification_uri"] = $"{req.Scheme}://{req.Host}/twitch/activate?device-code={code}",
            });
        });
        app.MapGet("/twitch/activate", (HttpRequest req) =>
        {
            var code = req.Query["device-code"].ToString();
            lock (Gate)
                foreach (var (k, d) in Devices.ToList())
                    if (d.User == code) { Devices[k] = d with { Approved = true }; return Results.Content($"<p>{Me.Name} allowed EdgeOS. You can close this page.</p>", "text/html"); }
            return Results.Content("<p>That code is not known.</p>", "text/html", statusCode: 404);
        });
        app.MapPost("/twitch/oauth2/token", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            lock (Gate)
            {
                if (f["grant_type"] == "refresh_token")
                {
                    if (!Refresh.Remove(f["refresh_token"].ToString(), out var scopes)) return Error(400, "Invalid refresh token");
                    return Grant(scopes);
                }
                if (!Devices.TryGetValue(f["device_code"].ToString(), out var d)) return Error(400, "invalid device code");
                if (!d.Approved) return Error(400, "authorization_pending");
                Devices.Remove(f["device_code"].ToString());
                return Grant(d.Scopes);
            }
        });
        // Tokens never expire here: expires_in is always 14400 and a token stays valid until
        // revoked, whereas Twitch counts expires_in down and rejects the token once it reaches
        // zero.
        app.MapGet("/twitch/oauth2/validate", (HttpRequest req) =>
        {
            var token = req.Headers.Authorization.ToString().Replace("OAuth ", "");
            lock (Gate)
                return Access.TryGetValue(token, out var scopes)
                    ? Results.Json(new JsonObject { ["client_id"] = "edgeos", ["login"] = Me.Login, ["user_id"] = Me.Id, ["expires_in"] = 14400, ["scopes"] = Strings(scopes.Split(' ')) })
                    : Error(401, "invalid access token");
        });
        // Any token, known or not, gets 200 here, and only the access table is touched, so its
        // refresh token still works; Twitch answers an unknown token with 400 and requires
        // client_id, which is ignored here.
        app.MapPost("/twitch/oauth2/revoke", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            lock (Gate) Access.Remove(form["token"].ToString());
            return Results.Ok();
        });
        app.Map("/twitch/helix/{**path}", Helix);
        app.Map("/twitch/eventsub", EventSub);
    }

    private static IResult Grant(string scopes)
    {
        string access = Guid.NewGuid().ToString("N")[..30], refresh = Guid.NewGuid().ToString("N");
        Access[access] = scopes;
        Refresh[refresh] = scopes;
        return Results.Json(new JsonObject
        {
            ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 14400,
            ["scope"] = Strings(scopes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), ["token_type"] = "bearer",
        });
    }

    private static IResult Error(int status, string message) =>
        Results.Json(new JsonObject { ["status"] = status, ["message"] = message }, statusCode: status);

    private static JsonArray Strings(IEnumerable<string> s) => new(s.Select(x => (JsonNode)x).ToArray());

    private static JsonObject Data(params JsonNode[] items) => new() { ["data"] = new JsonArray(items) };

    private static string Game(string id) => Games.FirstOrDefault(g => g.Id == id).Name ?? "";

    private static async Task<IResult> Helix(HttpContext ctx, string path)
    {
        var req = ctx.Request;
        string Q(string k) => req.Query[k].ToString();
        // Only the token is checked: the Client-Id header that Helix requires and the scopes each
        // endpoint needs are not, so any valid token reaches every case below.
        lock (Gate)
            if (!Access.ContainsKey(req.Headers.Authorization.ToString().Replace("Bearer ", "")))
                return Error(401, "Invalid OAuth token");
        var body = req.ContentLength > 0 ? await JsonNode.ParseAsync(req.Body) : null;
        var method = req.Method;
        lock (Gate)
            switch (method, path)
            {
                case ("GET", "users"):
                    var who = Q("login") is { Length: > 0 } l ? Users.Where(u => u.Login == l.ToLowerInvariant()) : new[] { Me };
                    return Results.Json(Data(who.Select(u => (JsonNode)new JsonObject
                    {
                        ["id"] = u.Id, ["login"] = u.Login, ["display_name"] = u.Name, ["broadcaster_type"] = u == Me ? "affiliate" : "",
                        ["profile_image_url"] = "",
                    }).ToArray()));
                case ("GET", "streams"):
                    return Results.Json(Data(new JsonObject
                    {
                        ["user_id"] = Me.Id, ["started_at"] = Started.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["title"] = _title,
                        ["game_id"] = _gameId, ["game_name"] = Game(_gameId), ["tags"] = Strings(new[] { "English", "Maker" }),
                        ["viewer_count"] = 40 + (int)(DateTimeOffset.UtcNow - Started).TotalMinutes % 25, ["thumbnail_url"] = "",
                    }));
                case ("GET", "channels"):
                    return Results.Json(Data(new JsonObject { ["title"] = _title, ["game_id"] = _gameId, ["game_name"] = Game(_gameId), ["tags"] = new JsonArray() }));
                case ("PATCH", "channels"):
                    if (body?["title"]?.GetValue<string>() is { } title) _title = title;
                    if (body?["game_id"]?.GetValue<string>() is { } gid)
                    {
                        if (Game(gid).Length == 0) return Error(400, "The category was not found.");
                        _gameId = gid;
                    }
                    Notify("channel.update", new JsonObject { ["title"] = _title, ["category_id"] = _gameId, ["category_name"] = Game(_gameId) });
                    return Results.NoContent();
                case ("GET", "channels/followers"):
                    return Results.Json(Counted(Users.Where(u => u.Follows), Q("first")));
                case ("GET", "subscriptions"):
                    var subs = Counted(Users.Where(u => u.Tier > 0), Q("first"));
                    subs["points"] = Users.Sum(u => u.Tier == 3 ? 6 : u.Tier);
                    return Results.Json(subs);
                case ("GET", "chat/chatters"):
                    // In chat: the broadcaster and everyone whose messages are still there.
                    return Results.Json(Counted(Users.Where(u => u == Me || Messages.Any(m => (string?)m["user"] == u.Id)), Q("first")));
                case ("GET", "channels/ads"):
                    return Results.Json(Data(new JsonObject
                    {
                        ["next_ad_at"] = _nextAd.ToUnixTimeSeconds(), ["last_ad_at"] = Started.ToUnixTimeSeconds(), ["duration"] = 60,
                        ["preroll_free_time"] = 600, ["snooze_count"] = _snoozes, ["snooze_refresh_at"] = _nextAd.AddHours(1).ToUnixTimeSeconds(),
                    }));
                case ("POST", "channels/ads/schedule/snooze"):
                    if (_snoozes == 0) return Error(429, "No snoozes are left.");
                    _snoozes--;
                    _nextAd = _nextAd.AddMinutes(5);
                    return Results.Json(Data(new JsonObject { ["snooze_count"] = _snoozes, ["next_ad_at"] = _nextAd.ToUnixTimeSeconds() }));
                case ("POST", "channels/commercial"):
                    var length = body?["length"]?.GetValue<int>() ?? 30;
                    Notify("channel.ad_break.begin", new JsonObject { ["duration_seconds"] = length, ["started_at"] = DateTimeOffset.UtcNow.ToString("o"), ["is_automatic"] = false });
                    return Results.Json(Data(new JsonObject { ["length"] = length, ["message"] = "", ["retry_after"] = 480 }));
                case ("GET", "chat/settings"):
                    return Results.Json(Data(Chat.DeepClone()));
                case ("PATCH", "chat/settings"):
                    foreach (var kv in body!.AsObject()) Chat[kv.Key] = kv.Value?.DeepClone();
                    var ev = new JsonObject
                    {
                        ["emote_mode"] = Chat["emote_mode"]?.DeepClone(), ["follower_mode"] = Chat["follower_mode"]?.DeepClone(),
                        ["follower_mode_duration_minutes"] = Chat["follower_mode_duration"]?.DeepClone(), ["slow_mode"] = Chat["slow_mode"]?.DeepClone(),
                        ["slow_mode_wait_time_seconds"] = Chat["slow_mode_wait_time"]?.DeepClone(), ["subscriber_mode"] = Chat["subscriber_mode"]?.DeepClone(),
                        ["unique_chat_mode"] = Chat["unique_chat_mode"]?.DeepClone(),
                    };
                    Notify("channel.chat_settings.update", ev);
                    return Results.Json(Data(Chat.DeepClone()));
                case ("GET", "moderation/shield_mode"):
                    return Results.Json(Data(new JsonObject { ["is_active"] = _shield }));
                case ("PUT", "moderation/shield_mode"):
                    _shield = body?["is_active"]?.GetValue<bool>() ?? false;
                    Notify(_shield ? "channel.shield_mode.begin" : "channel.shield_mode.end", new JsonObject());
                    return Results.Json(Data(new JsonObject { ["is_active"] = _shield }));
                case ("GET", "chat/badges/global"):
                case ("GET", "chat/badges"):
                    var set = path.EndsWith("global") ? "moderator" : "subscriber";
                    return Results.Json(Data(new JsonObject
                    {
                        ["set_id"] = set,
                        ["versions"] = new JsonArray(new JsonObject { ["id"] = "1" }),
                    }));
                case ("POST", "chat/messages"):
                    var text = body?["message"]?.GetValue<string>() ?? "";
                    var id = Guid.NewGuid().ToString();
                    Messages.Add(new JsonObject { ["id"] = id, ["user"] = Me.Id });
                    Notify("channel.chat.message", new JsonObject
                    {
                        ["message_id"] = id, ["chatter_user_id"] = Me.Id, ["chatter_user_login"] = Me.Login, ["chatter_user_name"] = Me.Name,
                        ["color"] = "#8B5CF6", ["badges"] = new JsonArray(), ["message_type"] = "text",
                        ["message"] = new JsonObject { ["text"] = text, ["fragments"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }) },
                    });
                    return Results.Json(Data(new JsonObject { ["message_id"] = id, ["is_sent"] = true }));
                case ("DELETE", "moderation/chat"):
                    if (Q("message_id") is { Length: > 0 } mid)
                    {
                        if (Messages.RemoveAll(m => (string?)m["id"] == mid) == 0) return Error(404, "The message was not found.");
                        Notify("channel.chat.message_delete", new JsonObject { ["message_id"] = mid });
                    }
                    else { Messages.Clear(); Notify("channel.chat.clear", new JsonObject()); }
                    return Results.NoContent();
                // A ban is not recorded here: the user's messages are dropped and the event is
                // sent, but no banned list is kept, and the broadcaster and moderator ids in the
                // query are ignored.
                case ("POST", "moderation/bans"):
                    var target = body?["data"]?["user_id"]?.GetValue<string>() ?? "";
                    if (!Users.Any(u => u.Id == target && u != Me)) return Error(400, "The user was not found.");
                    Messages.RemoveAll(m => (string?)m["user"] == target);
                    Notify("channel.chat.clear_user_messages", new JsonObject { ["target_user_id"] = target });
                    return Results.Json(Data(new JsonObject { ["user_id"] = target, ["end_time"] = body!["data"]!["duration"] is { } d ? DateTimeOffset.UtcNow.AddSeconds(d.GetValue<int>()).ToString("o") : null }));
                case ("POST", "chat/announcements"):
                case ("POST", "chat/shoutouts"):
                    return Results.NoContent();
                case ("POST", "clips"):
                    var clip = "EdgeClip" + Guid.NewGuid().ToString("N")[..8];
                    return Results.Json(Data(new JsonObject { ["id"] = clip, ["edit_url"] = $"{req.Scheme}://{req.Host}/twitch/clips/{clip}/edit" }), statusCode: 202);
                case ("POST", "streams/markers"):
                    return Results.Json(Data(new JsonObject
                    {
                        ["id"] = Guid.NewGuid().ToString("N")[..10], ["created_at"] = DateTimeOffset.UtcNow.ToString("o"),
                        ["position_seconds"] = (int)(DateTimeOffset.UtcNow - Started).TotalSeconds, ["description"] = body?["description"]?.DeepClone(),
                    }));
                case ("POST", "raids"):
                    _raidTo = Q("to_broadcaster_id");
                    return Results.Json(Data(new JsonObject { ["created_at"] = DateTimeOffset.UtcNow.ToString("o"), ["is_mature"] = false }));
                case ("DELETE", "raids"):
                    if (_raidTo == null) return Error(404, "There is no raid to cancel.");
                    _raidTo = null;
                    return Results.NoContent();
                case ("GET", "games"):
                    return Results.Json(Data(Games.Where(g => g.Name.Equals(Q("name"), StringComparison.OrdinalIgnoreCase)).Select(Category).ToArray()));
                case ("GET", "search/categories"):
                    return Results.Json(Data(Games.Where(g => g.Name.StartsWith(Q("query"), StringComparison.OrdinalIgnoreCase)).Select(Category).ToArray()));
                // A subscription is keyed by its type within the session, so a second one of the
                // same type gets 409 even with another condition or version. Neither the condition
                // nor the token's scopes are checked, as Twitch checks them.
                case ("POST", "eventsub/subscriptions"):
                    var type = body?["type"]?.GetValue<string>() ?? "";
                    if (!Sessions.TryGetValue(body?["transport"]?["session_id"]?.GetValue<string>() ?? "", out var s))
                        return Error(400, "The session does not exist.");
                    if (s.Subscriptions.ContainsKey(type)) return Error(409, "subscription already exists");
                    var sub = new JsonObject
                    {
                        ["id"] = Guid.NewGuid().ToString(), ["status"] = "enabled", ["type"] = type, ["version"] = body!["version"]?.DeepClone(),
                        ["condition"] = body["condition"]?.DeepClone(), ["created_at"] = DateTimeOffset.UtcNow.ToString("o"),
                    };
                    s.Subscriptions[type] = sub;
                    return Results.Json(Data(sub.DeepClone()), statusCode: 202);
            }
        return Error(404, $"{method} {path} is not part of this stand-in.");
    }

    /// <summary>A list Twitch counts: its total, and its first entries.</summary>
    private static JsonObject Counted(IEnumerable<User> users, string first)
    {
        var all = users.ToList();
        return new JsonObject
        {
            ["total"] = all.Count,
            ["data"] = new JsonArray(all.Take(int.TryParse(first, out var n) ? n : 20)
                .Select(u => (JsonNode)new JsonObject { ["user_id"] = u.Id, ["user_login"] = u.Login, ["user_name"] = u.Name }).ToArray()),
        };
    }

    private static JsonNode Category((string Id, string Name) g) =>
        new JsonObject { ["id"] = g.Id, ["name"] = g.Name, ["box_art_url"] = "" };

    /// <summary>An EventSub notification to every session subscribed to the type.</summary>
    private static void Notify(string type, JsonObject ev)
    {
        ev["broadcaster_user_id"] = Me.Id;
        ev["broadcaster_user_login"] = Me.Login;
        ev["broadcaster_user_name"] = Me.Name;
        foreach (var s in Sessions.Values)
            if (s.Subscriptions.TryGetValue(type, out var sub))
                _ = Send(s, "notification", new JsonObject { ["subscription"] = sub.DeepClone(), ["event"] = ev.DeepClone() }, type);
    }

    private static async Task Send(Session s, string kind, JsonObject payload, string? type = null)
    {
        var metadata = new JsonObject { ["message_id"] = Guid.NewGuid().ToString(), ["message_type"] = kind, ["message_timestamp"] = DateTimeOffset.UtcNow.ToString("o") };
        // subscription_version is always "1" here, whatever version the subscription was created
        // with; Twitch reports the subscription's own version.
        if (type != null) { metadata["subscription_type"] = type; metadata["subscription_version"] = "1"; }
        var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["metadata"] = metadata, ["payload"] = payload }.ToJsonString());
        await s.Send.WaitAsync();
        try { await s.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { /* the socket went away; its session ends with it */ }
        finally { s.Send.Release(); }
    }

    private static async Task EventSub(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var id = Guid.NewGuid().ToString("N");
        var session = Sessions[id] = new Session(ws);
        await Send(session, "session_welcome", new JsonObject
        {
            ["session"] = new JsonObject
            {
                ["id"] = id, ["status"] = "connected", ["keepalive_timeout_seconds"] = 10,
                ["reconnect_url"] = null, ["connected_at"] = DateTimeOffset.UtcNow.ToString("o"),
            },
        });
        var buf = new byte[4096];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                // Anything a client sends is ignored; a quiet socket gets a keepalive.
                var receive = ws.ReceiveAsync(buf, CancellationToken.None);
                // Twitch closes a socket that sends it anything and one that has no subscription
                // 10 seconds after the welcome; neither happens here. A keepalive goes out after 8
                // seconds without client traffic, even if notifications were sent in the meantime.
                while (await Task.WhenAny(receive, Task.Delay(8000)) != receive)
                    await Send(session, "session_keepalive", new JsonObject());
                if ((await receive).MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch (WebSocketException) { }
        finally { Sessions.TryRemove(id, out _); }
    }
}
