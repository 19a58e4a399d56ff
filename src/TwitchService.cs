/*
 * Connects the app to Twitch. A device-code sign-in gets an OAuth token, which is sealed to disk
 * with DPAPI. A one-second timer drives Loop, which, while a lease is held and the token is ready,
 * keeps an EventSub WebSocket open and polls Helix every 30 seconds. Socket notifications and poll
 * results write into one set of fields guarded by _gate, and Changed coalesces those writes into a
 * TWITCH snapshot pushed through Send, while chat lines and feed items are emitted at once.
 * Front-end commands go through Action, which maps an op to Helix calls made by Helix; that method
 * renews the token first and retries once after a 401.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Timer = System.Threading.Timer;

namespace EdgeOS.App;

/// <summary>
/// Twitch: sign-in runs on the device-code flow, so no local redirect server
/// is needed. Events arrive over EventSub WebSocket; everything else that
/// Helix offers a GET for is polled behind one shared Loop.
/// </summary>
internal sealed class TwitchService
{
    /// <summary>
    /// Sent as client_id in every OAuth form and as the Client-Id header on every Helix and /users
    /// request.
    /// </summary>
    public const string ClientId = "YOUR_TWITCH_CLIENT_ID";

    /// <summary>
    /// Joined with single spaces into the scopes form field, both for the device request and for
    /// each token poll; Snapshot compares against it by membership only, so the order here has no
    /// effect.
    /// </summary>
    static readonly string[] Scopes =
    [
        // Scopes missing from a saved token are reported in the snapshot.
        "user:read:chat",
        "user:write:chat",
        "moderator:read:followers",
        "channel:read:subscriptions",
        "bits:read",
        "channel:read:redemptions",
        "channel:read:ads",
        "channel:manage:ads",
        "channel:edit:commercial",
        "channel:manage:broadcast",
        "clips:edit",
        "channel:manage:raids",
        "channel:read:hype_train",
        "moderator:read:chatters",
        "moderator:manage:chat_settings",
        "moderator:manage:shield_mode",
        "moderator:manage:announcements",
        "moderator:manage:shoutouts",
        "moderator:manage:chat_messages",
        "moderator:manage:banned_users",
    ];

    /// <summary>
    /// The one file holding the sealed token: Save writes it through a .tmp sibling, while SignOut
    /// and a refused refresh delete it.
    /// </summary>
    static readonly string StorePath = Path.Combine(Log.DataDir, "twitch.dat");
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; a blob sealed with other bytes fails to
    /// unprotect, which Load logs and treats as signed out.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EdgeOS.Twitch.v1");
    // HttpClient is designed to be shared. A default timeout also means a
    // dead connection surfaces as an error instead of a forever-pending task.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // The environment variables point these at other servers; read again on every call.
    static string IdUrl =>
        Environment.GetEnvironmentVariable("EDGEOS_TWITCH_ID") is { Length: > 0 } s
            ? s
            : "https://id.twitch.tv/oauth2/";
    /// <summary>
    /// Helix paths are appended to this by plain concatenation, as with IdUrl, so an override must
    /// end with a slash.
    /// </summary>
    static string ApiUrl =>
        Environment.GetEnvironmentVariable("EDGEOS_TWITCH_API") is { Length: > 0 } s
            ? s
            : "https://api.twitch.tv/helix/";
    /// <summary>
    /// Turned into a Uri on each connection attempt in EventSubLoop, so a changed variable takes
    /// effect on the next reconnect.
    /// </summary>
    static string EventSubUrl =>
        Environment.GetEnvironmentVariable("EDGEOS_TWITCH_EVENTSUB") is { Length: > 0 } s
            ? s
            : "wss://eventsub.wss.twitch.tv/ws";

    // Everything mutable is read by the polling timer on another thread and
    // snapshotted for the tab, so one lock around it all is simpler than
    // reasoning about which fields may tear.
    readonly object _gate = new();
    /// <summary>
    /// A semaphore rather than a lock statement because Refresh awaits HTTP while holding it; it
    /// only serialises refreshes and is separate from _gate.
    /// </summary>
    readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// Loop opens the socket and polls only while this reads ready, so every other value here halts
    /// both.
    /// </summary>
    string _status = "signedOut";   // signedOut | pending | ready | error | expired
    /// <summary>
    /// Text shown with the status; Status replaces it on every call, and an omitted message clears
    /// it to empty.
    /// </summary>
    string _message = "";

    /// <summary>
    /// Set both by stream polls (a non-empty data array means live) and by stream.online and
    /// stream.offline events, whichever writes last.
    /// </summary>
    bool _live;
    /// <summary>
    /// Twitch's started_at string for the current broadcast; when a poll sees a different value,
    /// NewStream resets peak, history and session counters.
    /// </summary>
    string _startedAt = "";
    string _title = "", _game = "", _gameId = "", _thumb = "";
    /// <summary>
    /// Only ever replaced by a fresh deep clone and never edited in place, so Snapshot can clone it
    /// under the lock.
    /// </summary>
    JsonArray _tags = new();
    /// <summary>
    /// _peak is the highest viewer_count seen since NewStream last ran.
    /// </summary>
    int _viewers, _peak;
    /// <summary>
    /// -1 means not yet read or just reset, keeping "unknown" distinct from a real zero in the
    /// snapshot.
    /// </summary>
    int _chatters = -1;
    /// <summary>
    /// Same -1 convention: a value stays -1 until the first poll whose answer carries a total.
    /// </summary>
    long _followers = -1, _subs = -1, _subPoints = -1;

    /// <summary>
    /// One [Unix seconds, viewers] pair per live poll, capped at 240 entries by Poll.
    /// </summary>
    readonly List<long[]> _history = new();             // [ts, viewers]
    /// <summary>
    /// The six keys are fixed here; NewStream and ResetStats zero the values but keep the keys, so
    /// the ++ and += in OnEvent always find their entry.
    /// </summary>
    readonly Dictionary<string, int> _session = new()
    {
        ["follows"] = 0, ["subs"] = 0, ["gifts"] = 0, ["bits"] = 0, ["raids"] = 0, ["redeems"] = 0,
    };
    /// <summary>
    /// Feed items, oldest first, capped at 60 by both OnEvent and Feed; only full snapshots carry
    /// them.
    /// </summary>
    readonly List<JsonObject> _events = new();
    /// <summary>
    /// Recent chat, capped at 150; deletions remove entries by message id or by chatter id.
    /// </summary>
    readonly List<JsonObject> _chat = new();
    /// <summary>
    /// Map from "set/version" to image URL; it stays empty until LoadBadges loads something, and
    /// Poll tries again on every pass while it is empty.
    /// </summary>
    JsonObject _badges = new();
    /// <summary>
    /// Optional panels: null means nothing to show, and Snapshot then sends null.
    /// </summary>
    JsonObject? _ads, _adBreak, _chatCfg, _hype, _raid;
    bool _shield;
    /// <summary>
    /// Unix milliseconds of the last applied poll; zero until then and after ResetStats.
    /// </summary>
    long _polled;

    /// <summary>
    /// When the current lease ends; MinValue means never leased, so Leased is false at start.
    /// </summary>
    DateTimeOffset _lease = DateTimeOffset.MinValue;
    /// <summary>
    /// Earliest time Loop may poll again; code elsewhere moves it to MinValue or close to now to
    /// force an early poll after sign-in, going live, ads or channel edits.
    /// </summary>
    DateTimeOffset _nextPoll = DateTimeOffset.MinValue;
    /// <summary>
    /// When Validate last ran, compared in Loop so it runs at most once an hour.
    /// </summary>
    DateTimeOffset _validated = DateTimeOffset.MinValue;
    /// <summary>
    /// Cancellation source of the running EventSubLoop; Loop creates it when the socket is needed
    /// and cancels and clears it when not.
    /// </summary>
    CancellationTokenSource? _socket;
    /// <summary>
    /// Counts polls from zero, so polls 0, 5, 10… are deep; setting it back to 0 makes the next
    /// poll deep.
    /// </summary>
    int _pollN;

    /// <summary>
    /// Current token and profile, null when signed out. Readers copy it to a local first, because a
    /// refresh or sign-out can swap it between reads.
    /// </summary>
    Tok? _tok;
    /// <summary>
    /// The pending device code the snapshot shows during sign-in; it is cleared on success,
    /// failure, expiry or cancel.
    /// </summary>
    JsonObject? _code;
    /// <summary>
    /// Cancels the running PollDevice; each new SignIn cancels the previous attempt first.
    /// </summary>
    CancellationTokenSource? _signin;
    /// <summary>
    /// _loop ticks Loop every second; _flush is the one-shot 250 ms timer that sends a coalesced
    /// snapshot.
    /// </summary>
    Timer? _loop, _flush;
    /// <summary>
    /// Flags changed only through Interlocked: _dirty is 1 while a snapshot is scheduled, and
    /// _looping is 1 while a Loop pass runs.
    /// </summary>
    int _dirty, _looping;

    /// <summary>
    /// Messages for the front end. It is raised from timer, socket and HTTP continuations, and Emit
    /// logs handler exceptions instead of letting them escape.
    /// </summary>
    public event Action<JsonObject>? Send;

    /// <summary>
    /// Loads any saved token so the user starts signed in, then starts the Loop timer with a
    /// one-second first delay and period. A loaded token is marked ready without being checked;
    /// because _validated starts at MinValue, the first poll validates it and refreshes or signs
    /// out as needed.
    /// </summary>
    public void Start()
    {
        _tok = Load();
        if (_tok is not null) _status = "ready";
        _loop = new Timer(_ => Loop(), null, 1000, 1000);
    }

    // At shutdown: the loop, a sign-in under way and the event socket end with the engine.
    public void Stop() { _loop?.Dispose(); _signin?.Cancel(); _socket?.Cancel(); }

    // ---- state shipped to the front end -------------------------------------

    public JsonObject Snapshot(bool full)
    {
        // Builds a fresh tree under _gate and deep-clones every stored node, so the caller can
        // serialise or change the result after the lock is released without touching live state.
        // For "missing", a token granted everything but clips:edit yields ["clips:edit"].
        lock (_gate)
        {
            var t = _tok;
            var o = new JsonObject
            {
                ["status"] = _status,
                ["message"] = _message,
                ["user"] = t is null ? null : new JsonObject
                {
                    ["id"] = t.UserId, ["login"] = t.Login, ["name"] = t.Name,
                    ["avatar"] = t.Avatar, ["kind"] = t.Kind,
                },
                ["missing"] = t is null ? null : new JsonArray(Scopes.Where(s => !t.Scopes.Contains(s))
                    .Select(s => (JsonNode)s).ToArray()),
                ["code"] = _code?.DeepClone(),
                ["polled"] = _polled,
                // stream
                ["live"] = _live,
                ["startedAt"] = _startedAt,
                ["title"] = _title, ["game"] = _game, ["gameId"] = _gameId, ["thumb"] = _thumb,
                ["tags"] = _tags.DeepClone(),
                ["viewers"] = _viewers, ["peak"] = _peak,
                ["chatters"] = _chatters, ["followers"] = _followers,
                ["subs"] = _subs, ["subPoints"] = _subPoints,
                ["history"] = new JsonArray(_history.Select(h =>
                    (JsonNode)new JsonArray(h[0], h[1])).ToArray()),
                ["ads"] = _ads?.DeepClone(),
                ["adBreak"] = _adBreak?.DeepClone(),
                ["chatSettings"] = _chatCfg?.DeepClone(),
                ["hype"] = _hype?.DeepClone(),
                ["raid"] = _raid?.DeepClone(),
                ["shield"] = _shield,
                ["session"] = new JsonObject(_session.Select(kv =>
                    KeyValuePair.Create(kv.Key, (JsonNode)kv.Value))),
            };
            // Events, chat and badges travel only in full snapshots; the coalesced TWITCH pushes
            // use Snapshot(false), because chat and feed items already reach the front end one by
            // one as they happen.
            if (full)
            {
                o["events"] = new JsonArray(_events.Select(e => e.DeepClone()).ToArray());
                o["chat"] = new JsonArray(_chat.Select(e => e.DeepClone()).ToArray());
                o["badges"] = _badges.DeepClone();
            }
            return o;
        }
    }

    /// <summary>
    /// The first call after a flush wins the exchange and arms a 250 ms one-shot timer; later calls
    /// in that window find _dirty already 1 and return. For example, ten follows within 100 ms
    /// produce a single TWITCH message.
    /// </summary>
    void Changed()
    {
        // Coalesce: a burst of changes ships one snapshot.
        if (Interlocked.Exchange(ref _dirty, 1) == 1) return;
        _flush?.Dispose();
        _flush = new Timer(_ =>
        {
            // Cleared before the snapshot is built, so a change that lands while Snapshot runs
            // schedules another flush instead of being lost.
            Interlocked.Exchange(ref _dirty, 0);
            Emit(new JsonObject { ["type"] = "TWITCH", ["twitch"] = Snapshot(false) });
        }, null, 250, Timeout.Infinite);
    }

    /// <summary>
    /// Handler exceptions are logged, not rethrown, so a failing front-end connection cannot abort
    /// a socket, timer or Action continuation.
    /// </summary>
    void Emit(JsonObject m)
    {
        try { Send?.Invoke(m); } catch (Exception e) { Log.Write("Twitch send: " + e.Message); }
    }

    void Status(string s, string message = "")
    {
        // Status and message change together under one lock, so a snapshot never pairs a new
        // status with an old message.
        lock (_gate) { _status = s; _message = message; }
        Changed();
    }

    // ---- visibility ----------------------------------------------------------
    // Polling and the event socket run only while something holds a lease.
    public void Lease()
    {
        // Only a lease that had lapsed resets _nextPoll; renewing a lease that is still running
        // does not cause an extra poll.
        if (!Leased) _nextPoll = DateTimeOffset.MinValue;   // poll immediately when a lease starts
        // Each call pushes the end to 90 seconds from now. Without renewal, Loop stops polling and
        // closes the socket once that time passes.
        _lease = DateTimeOffset.UtcNow.AddSeconds(90);
    }
    bool Leased => DateTimeOffset.UtcNow < _lease;

    /// <summary>
    /// async void because a Timer callback returns nothing; the catch below keeps its exceptions
    /// from escaping onto the timer thread.
    /// </summary>
    async void Loop()
    {
        // A pass that awaits the network can outlast the one-second tick. The exchange lets the
        // running pass finish while overlapping ticks return at once.
        if (Interlocked.Exchange(ref _looping, 1) == 1) return;   // one pass at a time
        try
        {
            // The socket and polling need all three: a live lease, a token, and ready status.
            // Pending, expired and error therefore stop both.
            bool needed = Leased && _tok is not null && _status == "ready";
            if (needed && _socket is null)
            {
                _socket = new CancellationTokenSource();
                // Fire-and-forget: EventSubLoop runs until this token is cancelled and handles its
                // own reconnects.
                _ = EventSubLoop(_socket.Token);
            }
            else if (!needed && _socket is not null)
            {
                // Cancelling ends EventSubLoop; clearing the field lets a later pass start a fresh
                // one.
                _socket.Cancel(); _socket = null;
            }

            if (needed && DateTimeOffset.UtcNow >= _nextPoll)
            {
                // The EventSub socket carries the live events; polling catches
                // up on missed pushes and the slow-drift facts.
                _nextPoll = DateTimeOffset.UtcNow.AddSeconds(30);
                // _validated is stamped before the call, so a slow or failing validate is not
                // retried on every pass.
                if (DateTimeOffset.UtcNow > _validated.AddHours(1))
                {
                    _validated = DateTimeOffset.UtcNow;
                    await Validate();
                }
                // Checked again because Validate may have forced a refresh that Twitch refused,
                // which sets the status to expired.
                if (_status == "ready") await Poll();
            }

            // Raids and ad breaks arrive without an end event, so they
            // expire here.
            lock (_gate)
            {
                // A raid lined up by Action expires 100 seconds after its "at" stamp; a missing or
                // unparsable stamp leaves it in place.
                if (_raid is not null &&
                    DateTimeOffset.TryParse(_raid["at"]?.GetValue<string>(), out var at) &&
                    DateTimeOffset.UtcNow > at.AddSeconds(100)) { _raid = null; Changed(); }
                // An ad break clears two seconds after start plus duration. For example, a
                // 90-second break that started at 12:00:00 clears after 12:01:32.
                if (_adBreak is not null &&
                    DateTimeOffset.TryParse(_adBreak["startedAt"]?.GetValue<string>(), out var a) &&
                    DateTimeOffset.UtcNow > a.AddSeconds((_adBreak["duration"]?.GetValue<int>() ?? 0) + 2))
                { _adBreak = null; Changed(); }
            }
        }
        catch (Exception ex) { Log.Write("Twitch loop: " + ex.Message); }
        finally { Interlocked.Exchange(ref _looping, 0); }
    }

    // ---- sign-in (device-code flow) ------------------------------------------

    public async Task<(bool ok, string error, JsonObject? code)> SignIn()
    {
        // Starting again abandons any earlier device poll. cts is kept in a local, so PollDevice
        // stays tied to this attempt even if _signin is later replaced.
        _signin?.Cancel();
        var cts = _signin = new CancellationTokenSource();
        try
        {
            // First step of the device flow: request a device code and a user code for the scope
            // list.
            using var r = await Http.PostAsync(IdUrl + "device", Form(
                ("client_id", ClientId),
                ("scopes", string.Join(' ', Scopes))));
            var j = await ReadJson(r);
            // A non-success status, or a body without device_code, fails; Err prefers Twitch's own
            // message text.
            if (!r.IsSuccessStatusCode || j?["device_code"] is null)
                return (false, Err(j, "Twitch did not answer the sign-in."), null);

            var device = j["device_code"]!.GetValue<string>();
            var user = j["user_code"]!.GetValue<string>();
            var uri = j["verification_uri"]?.GetValue<string>() ?? "https://www.twitch.tv/activate";
            // The poll interval is at least two seconds, and five when Twitch omits it; the code's
            // lifetime defaults to 1800 seconds.
            int every = Math.Max(2, j["interval"]?.GetValue<int>() ?? 5);
            int life = j["expires_in"]?.GetValue<int>() ?? 1800;

            var code = new JsonObject
            {
                ["userCode"] = user,
                ["uri"] = uri,
                ["expiresAt"] = DateTimeOffset.UtcNow.AddSeconds(life).ToString("o"),
            };
            // The code is stored for the snapshot, and a clone of the same object goes back to the
            // caller.
            lock (_gate) _code = code;
            Status("pending", "Waiting for you to approve the code on Twitch.");
            // Runs in the background, so SignIn returns with the code at once while the user
            // approves it on Twitch.
            _ = PollDevice(device, every, life, cts.Token);
            return (true, "", new JsonObject { ["code"] = code.DeepClone() });
        }
        catch (Exception ex)
        {
            // A network failure leaves the status unchanged; only a successful device request
            // moves it to pending.
            return (false, "Could not reach Twitch: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Polls the token endpoint once per interval until the code's lifetime ends, the attempt is
    /// cancelled, or Twitch answers with a token or a terminal error.
    /// </summary>
    async Task PollDevice(string device, int every, int life, CancellationToken ct)
    {
        var until = DateTimeOffset.UtcNow.AddSeconds(life);
        while (!ct.IsCancellationRequested && DateTimeOffset.UtcNow < until)
        {
            // The wait comes first, so the first token request goes out one interval after the
            // code was issued; cancellation during the wait returns without touching the status.
            try { await Task.Delay(every * 1000, ct); } catch { return; }
            // A network error is logged and the loop tries again after the next wait; only
            // cancellation or an answer from Twitch ends it early.
            try
            {
                using var r = await Http.PostAsync(IdUrl + "token", Form(
                    ("client_id", ClientId),
                    ("scopes", string.Join(' ', Scopes)),
                    ("device_code", device),
                    ("grant_type", "urn:ietf:params:oauth:grant-type:device_code")), ct);
                var j = await ReadJson(r);
                if (r.IsSuccessStatusCode && j?["access_token"] is not null)
                {
                    // A new Tok built from the grant; its profile fields stay empty until LoadUser
                    // fills them from /users.
                    var t = FromGrant(j, new Tok());
                    // Every later request needs the user id, so a token whose owner cannot be read
                    // is not kept.
                    if (!await LoadUser(t))
                    {
                        lock (_gate) _code = null;
                        Status("signedOut", "Signed in, but Twitch would not say who you are. Try again.");
                        return;
                    }
                    // The token swap, clearing the code and wiping the previous session's stats
                    // happen under one lock, so no snapshot mixes two accounts.
                    lock (_gate) { _tok = t; _code = null; ResetStats(); }
                    Save(t);
                    Log.Write("Twitch: signed in as " + t.Login);
                    Status("ready");
                    // Forces an immediate poll and postpones validation for an hour, since the
                    // token was just issued.
                    _nextPoll = DateTimeOffset.MinValue;
                    _validated = DateTimeOffset.UtcNow;
                    return;
                }
                var err = j?["message"]?.GetValue<string>() ?? "";
                // authorization_pending means the user has not approved yet. slow_down adds five
                // seconds to the interval for the rest of this attempt.
                if (err == "authorization_pending") continue;
                if (err == "slow_down") { every += 5; continue; }
                // Any other answer ends the attempt. For example, "invalid device code" becomes
                // the ran-out text, and other messages are quoted.
                lock (_gate) _code = null;
                Status("signedOut", err == "invalid device code"
                    ? "The code ran out. Start again."
                    : err.Length > 0 ? "Twitch said: " + err : "The sign-in did not go through.");
                return;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { Log.Write("Twitch device poll: " + ex.Message); }
        }
        // The lifetime ran out without a result. A cancelled attempt leaves the status to whoever
        // cancelled it.
        if (!ct.IsCancellationRequested)
        {
            lock (_gate) _code = null;
            Status("signedOut", "The code ran out. Start again.");
        }
    }

    /// <summary>
    /// Returns to ready when a token is still held, for example when a second sign-in is cancelled
    /// while already signed in.
    /// </summary>
    public void CancelSignIn()
    {
        _signin?.Cancel(); _signin = null;
        lock (_gate) _code = null;
        Status(_tok is null ? "signedOut" : "ready");
    }

    /// <summary>
    /// Local state goes first and the status is pushed, then the token is revoked with Twitch;
    /// revoke errors are ignored because nothing local depends on them.
    /// </summary>
    public async Task SignOut()
    {
        _signin?.Cancel();
        // Clearing the socket here, together with the signedOut status, stops Loop from reopening
        // it.
        _socket?.Cancel(); _socket = null;
        Tok? t;
        lock (_gate)
        {
            // The token is taken out under the lock, so the revoke below uses exactly the one
            // being discarded.
            t = _tok; _tok = null; _code = null;
            ResetStats();
            _events.Clear(); _chat.Clear(); _badges = new JsonObject();
        }
        // With the file gone, the next Start loads nothing; a failed delete is ignored.
        try { File.Delete(StorePath); } catch { }
        Status("signedOut");
        if (t is not null)
        {
            try { using (await Http.PostAsync(IdUrl + "revoke", Form(
                ("client_id", ClientId), ("token", t.Access)))) { } } catch { }
        }
    }

    /// <summary>
    /// Caller must hold _gate. Puts every stream field back to its unknown value: counts to -1,
    /// texts to empty, panels to null, and session counters to zero with their keys kept. Events,
    /// chat and badges are left alone; SignOut clears those itself.
    /// </summary>
    void ResetStats()
    {
        _live = false; _startedAt = _title = _game = _gameId = _thumb = "";
        _tags = new JsonArray(); _viewers = _peak = 0;
        _chatters = -1; _followers = _subs = _subPoints = -1;
        _history.Clear();
        _ads = _adBreak = _chatCfg = _hype = _raid = null;
        _shield = false; _polled = 0;
        foreach (var k in _session.Keys.ToList()) _session[k] = 0;
    }

    // ---- tokens --------------------------------------------------------------

    sealed class Tok
    {
        /// <summary>
        /// Access and Refresh are the OAuth tokens, and the rest is the profile that LoadUser
        /// fills. Refresh builds a new Tok instead of editing this one, so a caller still holding
        /// the old reference keeps a consistent set of fields.
        /// </summary>
        public string Access = "", Refresh = "", UserId = "", Login = "", Name = "", Avatar = "", Kind = "";
        /// <summary>
        /// Absolute expiry, computed from expires_in when the grant arrived.
        /// </summary>
        public DateTimeOffset Expires;
        /// <summary>
        /// The scopes Twitch reports as granted; empty until a grant or the saved file lists them.
        /// </summary>
        public string[] Scopes = Array.Empty<string>();
    }

    /// <summary>
    /// Copies a token response onto t. A response without refresh_token keeps t's old one, and one
    /// without a scope array keeps t's scopes, which is why Refresh seeds the new Tok with the
    /// previous values. A missing expires_in counts as one hour.
    /// </summary>
    static Tok FromGrant(JsonNode j, Tok t)
    {
        // Both callers check that access_token is present before calling, because this read throws
        // when it is absent.
        t.Access = j["access_token"]!.GetValue<string>();
        t.Refresh = j["refresh_token"]?.GetValue<string>() ?? t.Refresh;
        t.Expires = DateTimeOffset.UtcNow.AddSeconds(j["expires_in"]?.GetValue<int>() ?? 3600);
        if (j["scope"] is JsonArray sa)
            t.Scopes = sa.Select(n => n?.GetValue<string>() ?? "").ToArray();
        return t;
    }

    /// <summary>
    /// A GET to /users with no query returns the token's own account, and the first entry supplies
    /// the id and display fields. Any failure returns false instead of throwing, including a
    /// missing id, whose read throws into the catch.
    /// </summary>
    async Task<bool> LoadUser(Tok t)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ApiUrl + "users");
            req.Headers.Add("Client-Id", ClientId);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t.Access);
            using var r = await Http.SendAsync(req);
            var u = First(await ReadJson(r));
            if (u is null) return false;
            t.UserId = u["id"]!.GetValue<string>();
            t.Login = u["login"]?.GetValue<string>() ?? "";
            // The display name falls back to the login when absent.
            t.Name = u["display_name"]?.GetValue<string>() ?? t.Login;
            t.Avatar = u["profile_image_url"]?.GetValue<string>() ?? "";
            t.Kind = u["broadcaster_type"]?.GetValue<string>() ?? "";
            return true;
        }
        catch { return false; }
    }

    // Tokens are refreshed once they are within five minutes of expiring.
    // The refresh token is one-use: if two callers refresh at once, one wins
    // and the other is rejected, so refreshing is serialised.
    async Task<bool> Refresh(bool force)
    {
        await _refreshLock.WaitAsync();
        try
        {
            // Read after the semaphore is acquired, so a caller that waited behind another refresh
            // sees the new token and, unless forced, returns true without spending the refresh
            // token again.
            var t = _tok;
            if (t is null) return false;
            if (!force && t.Expires > DateTimeOffset.UtcNow.AddMinutes(5)) return true;
            using var r = await Http.PostAsync(IdUrl + "token", Form(
                ("client_id", ClientId),
                ("grant_type", "refresh_token"),
                ("refresh_token", t.Refresh)));
            var j = await ReadJson(r);
            if (r.IsSuccessStatusCode && j?["access_token"] is not null)
            {
                // The new Tok starts with the old profile, refresh token and scopes, and FromGrant
                // then overwrites whatever the response carries.
                var next = FromGrant(j, new Tok
                {
                    UserId = t.UserId, Login = t.Login, Name = t.Name,
                    Avatar = t.Avatar, Kind = t.Kind, Refresh = t.Refresh, Scopes = t.Scopes,
                });
                // Written to disk first, then published under _gate; the old Tok object is left as
                // it was for anyone still holding it.
                Save(next);
                lock (_gate) _tok = next;
                return true;
            }
            if (r.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                // Twitch refuses the refresh token: revoked or expired.
                // Anything else (5xx and the like) is transient and the token
                // is kept.
                Log.Write("Twitch: refresh refused — " + Err(j, r.StatusCode.ToString()));
                // With _tok null, Loop's next pass closes the socket and stops polling.
                lock (_gate) _tok = null;
                try { File.Delete(StorePath); } catch { }
                Status("expired", "Twitch signed EdgeOS out. Sign in again.");
            }
            // False both when Twitch refuses and on a transient error. In the transient case _tok
            // stays set, and that is how Helix tells the two apart.
            return false;
        }
        catch (Exception ex) { Log.Write("Twitch refresh: " + ex.Message); return false; }
        finally { _refreshLock.Release(); }
    }

    // `validate` is the only request Twitch documents for telling you a token
    // is dead before you use it for something.
    async Task Validate()
    {
        // Only a 401 triggers anything: a forced refresh, which renews the token or, if refused,
        // signs out. Other statuses and network errors are ignored until the next hourly check.
        var t = _tok;
        if (t is null) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, IdUrl + "validate");
            // This endpoint gets the OAuth authorization scheme, unlike the Bearer scheme used on
            // every Helix request.
            req.Headers.Authorization = new AuthenticationHeaderValue("OAuth", t.Access);
            using var r = await Http.SendAsync(req);
            if (r.StatusCode == HttpStatusCode.Unauthorized) await Refresh(true);
        }
        catch { }
    }

    // ---- Helix ---------------------------------------------------------------

    // Returns status 0 with a message when the request never completed.
    async Task<(int status, JsonNode? body)> Helix(HttpMethod method, string path, JsonNode? body = null)
    {
        // At most two sends. The second happens only when the first got a 401 and a forced refresh
        // then succeeded; a refused refresh, or a 401 on the second send, returns Twitch's answer
        // as it stands.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Refresh(false) renews a token close to expiry. Only a missing token stops the
            // request here, so after a transient refresh failure the request still goes out with
            // the current token.
            if (!await Refresh(false) && _tok is null)
                return (401, new JsonObject { ["message"] = "Not signed in to Twitch." });
            // Read after the refresh, so this send uses the newest access token.
            var t = _tok!;
            using var req = new HttpRequestMessage(method, ApiUrl + path);
            req.Headers.Add("Client-Id", ClientId);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t.Access);
            if (body is not null)
                req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            try
            {
                using var r = await Http.SendAsync(req);
                if (r.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    if (await Refresh(true)) continue;
                }
                return ((int)r.StatusCode, await ReadJson(r));
            }
            catch (Exception ex)
            {
                // Status 0 marks a failure below HTTP, such as DNS, connection loss or the
                // 15-second timeout, kept apart from any status Twitch could return.
                return (0, new JsonObject { ["message"] = "Could not reach Twitch: " + ex.Message });
            }
        }
        return (401, new JsonObject { ["message"] = "Twitch refused the sign-in." });
    }

    // Collapse "the request failed in a layer outside Twitch" (status 0) and
    // Twitch's own refusal into Action's result pair: the one concept, not
    // four copies of it.
    internal static (bool ok, string error, JsonObject? extra) Outcome(
        (int status, JsonNode? body) r, string done, JsonObject? extra = null) =>
        r.status is < 200 or >= 300
            ? (false, Err(r.body, $"Twitch said no ({r.status})."), null)
            : (true, done, extra);

    // The first entry of a Helix answer's data, or null when Twitch found nothing.
    static JsonNode? First(JsonNode? body) => body?["data"] is JsonArray { Count: > 0 } a ? a[0] : null;

    // GET with the Ok check every Twitch read needs: a request that failed
    // in either layer yields null instead of a JsonNode that reads as "no data".
    async Task<JsonNode?> Get(string path)
    {
        // For example, a 404 or a status-0 failure yields null, so the "is JsonArray" and "is { }"
        // checks in Poll keep the old values instead of blanking them.
        var (status, body) = await Helix(HttpMethod.Get, path);
        return status is >= 200 and < 300 ? body : null;
    }

    /// <summary>
    /// Sends every read at once, waits for all of them, then applies the results under one lock, so
    /// a snapshot never shows half of a poll.
    /// </summary>
    async Task Poll()
    {
        var t = _tok;
        if (t is null) return;
        var id = t.UserId;
        // Polls count from zero, so the first poll after start or after a title edit is deep;
        // channel info, chat settings and shield mode are read only on deep polls.
        bool deep = _pollN++ % 5 == 0;   // slow-changing settings every ~150 s

        var streams = Get("streams?user_id=" + id);
        // first=1 keeps these answers small, since only their total is read.
        var followers = Get($"channels/followers?broadcaster_id={id}&first=1");
        var subs = Get($"subscriptions?broadcaster_id={id}&first=1");
        var chatters = Get($"chat/chatters?broadcaster_id={id}&moderator_id={id}&first=1");
        var ads = Get("channels/ads?broadcaster_id=" + id);
        // Shallow polls use completed null tasks, so the WhenAll and the .Result reads below need
        // no branching.
        var channel = deep ? Get("channels?broadcaster_id=" + id) : Task.FromResult<JsonNode?>(null);
        var chat = deep ? Get("chat/settings?broadcaster_id=" + id + "&moderator_id=" + id) : Task.FromResult<JsonNode?>(null);
        var shield = deep ? Get("moderation/shield_mode?broadcaster_id=" + id + "&moderator_id=" + id) : Task.FromResult<JsonNode?>(null);
        // Badges load once; an empty map, on the first run or after a failed load, triggers
        // another attempt on the next poll.
        var badges = _badges.Count == 0 ? LoadBadges(id) : Task.CompletedTask;

        // Outside the lock: network.
        await Task.WhenAll(streams, followers, subs, chatters, ads, channel, chat, shield, badges);
        // A sign-out during the awaits means these answers belong to a discarded account, so they
        // are dropped.
        if (_tok is null) return;

        lock (_gate)
        {
            // An empty data array means offline; a failed request (null) leaves the live state as
            // it was.
            if (streams.Result?["data"] is JsonArray sd)
            {
                var s = sd.Count > 0 ? sd[0] : null;
                bool wasLive = _live;
                _live = s is not null;
                if (s is not null)
                {
                    var started = s["started_at"]?.GetValue<string>() ?? "";
                    // A different started_at means another broadcast, for example after an end and
                    // restart between two polls, so the counters reset before this sample is
                    // recorded.
                    if (started != _startedAt) NewStream(started);
                    _viewers = s["viewer_count"]?.GetValue<int>() ?? 0;
                    _peak = Math.Max(_peak, _viewers);
                    // Missing fields keep their previous values instead of being blanked.
                    _title = s["title"]?.GetValue<string>() ?? _title;
                    _game = s["game_name"]?.GetValue<string>() ?? _game;
                    _gameId = s["game_id"]?.GetValue<string>() ?? _gameId;
                    // The thumbnail URL is a template with {width} and {height} placeholders,
                    // filled here with 440×248.
                    _thumb = (s["thumbnail_url"]?.GetValue<string>() ?? "")
                        .Replace("{width}", "440").Replace("{height}", "248");
                    if (s["tags"] is JsonArray tg) _tags = (JsonArray)tg.DeepClone();
                    _history.Add(new long[] { DateTimeOffset.UtcNow.ToUnixTimeSeconds(), _viewers });
                    if (_history.Count > 240) _history.RemoveAt(0);      // 2 h at the 30 s cadence
                }
                else
                {
                    _viewers = 0;
                    if (wasLive) _raid = null;   // no raid-out notification exists on the user socket
                }
            }
            // A total is applied only when present; the -1 markers stay until the first successful
            // read.
            if (followers.Result?["total"] is { } fo) _followers = fo.GetValue<long>();
            if (subs.Result is { } sb)
            {
                _subs = sb["total"]?.GetValue<long>() ?? _subs;
                _subPoints = sb["points"]?.GetValue<long>() ?? _subPoints;
            }
            if (chatters.Result?["total"] is { } th) _chatters = th.GetValue<int>();
            // Copies Twitch's ad schedule fields under camelCase keys for the front end.
            if (First(ads.Result) is JsonObject ad)
                _ads = new JsonObject
                {
                    ["next"] = ad["next_ad_at"]?.DeepClone(),
                    ["last"] = ad["last_ad_at"]?.DeepClone(),
                    ["duration"] = ad["duration"]?.DeepClone(),
                    ["prerollFree"] = ad["preroll_free_time"]?.DeepClone(),
                    ["snoozes"] = ad["snooze_count"]?.DeepClone(),
                    ["snoozeRefresh"] = ad["snooze_refresh_at"]?.DeepClone(),
                };
            // Channel info fills title, game and tags only while offline; when live, the streams
            // answer above already supplies them.
            if (First(channel.Result) is JsonObject c && !_live)
            {
                _title = c["title"]?.GetValue<string>() ?? "";
                _game = c["game_name"]?.GetValue<string>() ?? "";
                _gameId = c["game_id"]?.GetValue<string>() ?? "";
                if (c["tags"] is JsonArray ct) _tags = (JsonArray)ct.DeepClone();
            }
            // Helix spells the duration fields this way, hence ev is false.
            if (First(chat.Result) is JsonObject cs) _chatCfg = ChatCfg(cs, false);
            if (First(shield.Result) is JsonObject sh)
                _shield = sh["is_active"]?.GetValue<bool>() ?? false;
            _polled = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        // Called after the lock is released, like every other Changed call outside OnEvent.
        Changed();
    }

    /// <summary>
    /// Caller must hold _gate. Records the broadcast start and zeroes peak, viewer history and the
    /// per-stream session counters; totals such as followers are untouched.
    /// </summary>
    void NewStream(string started)
    {
        _startedAt = started;
        _peak = 0; _history.Clear();
        foreach (var k in _session.Keys.ToList()) _session[k] = 0;
    }

    /// <summary>
    /// Helix chat settings and the EventSub settings event name the duration fields differently; ev
    /// picks the event spelling. The output keys match what the toggle() helper reads.
    /// </summary>
    static JsonObject ChatCfg(JsonObject c, bool ev) => new()
    {
        ["emote"] = c["emote_mode"]?.GetValue<bool>() ?? false,
        ["followers"] = c["follower_mode"]?.GetValue<bool>() ?? false,
        ["followersMin"] = c[ev ? "follower_mode_duration_minutes" : "follower_mode_duration"]?.DeepClone(),
        ["slow"] = c["slow_mode"]?.GetValue<bool>() ?? false,
        ["slowSec"] = c[ev ? "slow_mode_wait_time_seconds" : "slow_mode_wait_time"]?.DeepClone(),
        ["subs"] = c["subscriber_mode"]?.GetValue<bool>() ?? false,
        ["unique"] = c["unique_chat_mode"]?.GetValue<bool>() ?? false,
    };

    // Badge index keyed "set/version" — both globals and channel-owned; the
    // channel's badges are read last and win.
    async Task LoadBadges(string id)
    {
        // Builds into a local map and swaps it in only when something loaded, so a failed fetch
        // leaves _badges empty for Poll to retry. Each key maps set_id/id to the 2x image, or the
        // 1x one when 2x is missing.
        var map = new JsonObject();
        foreach (var path in new[] { "chat/badges/global", $"chat/badges?broadcaster_id={id}" })
        {
            // A failed request yields null and that list is skipped; the other list may still
            // load.
            if ((await Get(path))?["data"] is JsonArray d)
                foreach (var set in d)
                    foreach (var v in set?["versions"] as JsonArray ?? new JsonArray())
                        map[$"{set!["set_id"]}/{v!["id"]}"] = v["image_url_2x"]?.GetValue<string>()
                                                            ?? v["image_url_1x"]?.GetValue<string>();
        }
        if (map.Count > 0) lock (_gate) _badges = map;
    }

    // ---- EventSub WebSocket ---------------------------------------------------
    // Subscriptions are registered over REST once the socket's welcome names
    // the session.

    async Task EventSubLoop(CancellationToken ct)
    {
        // Counts consecutive failed connections for the back-off below; a welcome resets it.
        int fails = 0;
        while (!ct.IsCancellationRequested)
        {
            // A new ClientWebSocket for each connection, disposed at the end of each pass of the
            // outer loop.
            using var ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(new Uri(EventSubUrl), ct);
                // A starting value used until the welcome replaces it with the session's
                // keepalive, or 10 when the welcome omits it.
                int keepalive = 30;
                // A 64 KiB buffer reused for every receive; ReceiveText reassembles messages
                // larger than it.
                var buf = new byte[65536];
                bool reconnect = false;
                while (!reconnect && ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each receive must finish within keepalive + 10 seconds. When this timer
                    // fires first, the cancellation is not the outer token's, so it lands in the
                    // general catch, is logged, and counts as a failure.
                    linked.CancelAfter(TimeSpan.FromSeconds(keepalive + 10));
                    var text = await ReceiveText(ws, buf, linked.Token);
                    // A close frame ends this connection; the outer loop waits, then reconnects.
                    if (text is null) break;
                    JsonNode? msg;
                    // Frames that are not valid JSON are skipped instead of ending the connection.
                    try { msg = JsonNode.Parse(text); } catch { continue; }
                    switch (msg?["metadata"]?["message_type"]?.GetValue<string>())
                    {
                        case "session_welcome":
                            fails = 0;                      // a welcome means the connection worked
                            keepalive = msg["payload"]?["session"]?["keepalive_timeout_seconds"]?.GetValue<int>() ?? 10;
                            // Fire-and-forget, so the receive loop keeps reading, and answering
                            // keepalives, while the subscriptions are registered.
                            _ = Subscribe(msg["payload"]?["session"]?["id"]?.GetValue<string>() ?? "");
                            break;
                        case "notification":
                            try
                            {
                                var type = msg["payload"]?["subscription"]?["type"]?.GetValue<string>() ?? "";
                                var ev = msg["payload"]?["event"] as JsonObject ?? new JsonObject();
                                // An error is logged per message, so one malformed event does not
                                // drop the connection.
                                OnEvent(type, ev);
                            }
                            catch (Exception ex) { Log.Write("Twitch event: " + ex.Message); }
                            break;
                        case "session_reconnect":
                            // Start over on a new socket; its welcome subscribes again.
                            reconnect = true;
                            break;
                        case "revocation":
                            Log.Write("Twitch: subscription revoked — " + msg["payload"]?["subscription"]?["type"]);
                            break;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex) { Log.Write("Twitch EventSub: " + ex.Message); fails++; }
            // Closes politely if the socket is still open; errors are ignored because the socket
            // is being discarded anyway.
            try { if (ws.State == WebSocketState.Open) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
            if (ct.IsCancellationRequested) break;
            // The back-off doubles with each consecutive failure: 0 failures wait 1 s, 1 waits 2
            // s, 3 wait 8 s, and 5 or more would be 32 s but are capped at 30 s. A reconnect after
            // a welcome, with fails at 0, waits 1 s.
            try { await Task.Delay(Math.Min(30000, 1000 << Math.Min(fails, 5)), ct); } catch { break; }
        }   // outer reconnect loop
    }

    // A message can span several frames; read until EndOfMessage.
    static async Task<string?> ReceiveText(ClientWebSocket ws, byte[] buf, CancellationToken ct)
    {
        // Appends each frame's bytes until EndOfMessage, then decodes the whole message once as
        // UTF-8, so a multi-byte character split across frames still decodes. A close frame yields
        // null.
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        // GetBuffer avoids a copy, and the length bound matters because the underlying buffer can
        // be longer than the data written.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    /// <summary>
    /// The condition for event types keyed only on the broadcaster.
    /// </summary>
    static JsonObject Cond(string id) => new() { ["broadcaster_user_id"] = id };

    /// <summary>
    /// Registers every event type against this session, with one Helix POST each, all sent at once.
    /// It runs after each welcome, because a new session starts with no subscriptions.
    /// </summary>
    async Task Subscribe(string session)
    {
        var t = _tok;
        // No token, or an empty session id from a malformed welcome, skips registration.
        if (t is null || session.Length == 0) return;
        var id = t.UserId;

        // (type, version, condition)
        var subs = new (string ty, string v, JsonObject cond)[]
        {
            ("stream.online", "1", Cond(id)),
            ("stream.offline", "1", Cond(id)),
            ("channel.update", "2", Cond(id)),
            ("channel.follow", "2", new JsonObject { ["broadcaster_user_id"] = id, ["moderator_user_id"] = id }),
            ("channel.subscribe", "1", Cond(id)),
            ("channel.subscription.message", "1", Cond(id)),
            ("channel.subscription.gift", "1", Cond(id)),
            ("channel.cheer", "1", Cond(id)),
            ("channel.raid", "1", new JsonObject { ["to_broadcaster_user_id"] = id }),
            ("channel.channel_points_custom_reward_redemption.add", "1", Cond(id)),
            ("channel.hype_train.begin", "2", Cond(id)),
            ("channel.hype_train.progress", "2", Cond(id)),
            ("channel.hype_train.end", "2", Cond(id)),
            ("channel.ad_break.begin", "1", Cond(id)),
            ("channel.chat.message", "1", new JsonObject { ["broadcaster_user_id"] = id, ["user_id"] = id }),
            ("channel.chat.message_delete", "1", new JsonObject { ["broadcaster_user_id"] = id, ["user_id"] = id }),
            ("channel.chat.clear", "1", new JsonObject { ["broadcaster_user_id"] = id, ["user_id"] = id }),
            ("channel.chat.clear_user_messages", "1", new JsonObject { ["broadcaster_user_id"] = id, ["user_id"] = id }),
            ("channel.chat_settings.update", "1", new JsonObject { ["broadcaster_user_id"] = id, ["user_id"] = id }),
            ("channel.shield_mode.begin", "1", new JsonObject { ["broadcaster_user_id"] = id, ["moderator_user_id"] = id }),
            ("channel.shield_mode.end", "1", new JsonObject { ["broadcaster_user_id"] = id, ["moderator_user_id"] = id }),
        };
        // Counted with Interlocked because the lambdas finish on different threads. A type that
        // fails, for example for lack of a scope, is logged while the others still register.
        int ok = 0;
        await Task.WhenAll(subs.Select(async s =>
        {
            var (status, body) = await Helix(HttpMethod.Post, "eventsub/subscriptions", new JsonObject
            {
                ["type"] = s.ty, ["version"] = s.v,
                ["condition"] = s.cond,
                ["transport"] = new JsonObject { ["method"] = "websocket", ["session_id"] = session },
            });
            if (status is >= 200 and < 300 or 409)      // 409 = already subscribed
                Interlocked.Increment(ref ok);
            else Log.Write($"Twitch: no {s.ty} ({status}: {Err(body, "")})");
        }));
        Log.Write($"Twitch: EventSub listening for {ok} of {subs.Length} event types");
    }

    // ---- EventSub payloads ---------------------------------------------------

    static string Name(JsonObject e, string prefix = "user") =>
        e[prefix + "_name"]?.GetValue<string>() ?? e[prefix + "_login"]?.GetValue<string>() ?? "Someone";

    /// <summary>
    /// Maps Twitch's tier codes to labels; any other value, including a missing tier, is labelled
    /// Tier 1.
    /// </summary>
    static string? Tier(JsonNode? t) => t?.GetValue<string>() switch
    {
        "1000" => "Tier 1", "2000" => "Tier 2", "3000" => "Tier 3", _ => "Tier 1",
    };

    /// <summary>
    /// Applies one notification under _gate and builds at most one feed item. Chat types emit their
    /// own message and return inside the switch, so they skip _events and Changed. Every other type
    /// falls through: the item, if any, is appended and emitted as TWITCH_EVENT after the lock, and
    /// Changed runs even for types no case handles.
    /// </summary>
    void OnEvent(string type, JsonObject e)
    {
        JsonObject? item = null;
        lock (_gate)
        {
            switch (type)
            {
                case "stream.online":
                    _live = true;
                    // Resets the per-stream counters, using Twitch's start time or now when it is
                    // absent.
                    NewStream(e["started_at"]?.GetValue<string>() ?? DateTimeOffset.UtcNow.ToString("o"));
                    item = Item("online", "", "went live");
                    // Polls five seconds later to pick up title, viewers and thumbnail for the new
                    // broadcast.
                    _nextPoll = DateTimeOffset.UtcNow.AddSeconds(5);
                    break;
                case "stream.offline":
                    _live = false; _viewers = 0;
                    _raid = null;     // no raid-out notification exists on the user socket
                    item = Item("offline", "", "stream ended");
                    break;
                case "channel.update":
                    _title = e["title"]?.GetValue<string>() ?? _title;
                    _game = e["category_name"]?.GetValue<string>() ?? _game;
                    _gameId = e["category_id"]?.GetValue<string>() ?? _gameId;
                    break;
                case "channel.follow":
                    // The follower total is bumped only once known; a -1 stays unknown until a
                    // poll reads the real total.
                    _session["follows"]++; if (_followers >= 0) _followers++;
                    item = Item("follow", Name(e), "followed");
                    break;
                case "channel.subscribe":
                    // Gifted subs are skipped here because channel.subscription.gift already
                    // counts them under gifts.
                    if (e["is_gift"]?.GetValue<bool>() != true)
                    {
                        _session["subs"]++;
                        item = Item("sub", Name(e), "subscribed", Tier(e["tier"]));
                    }
                    break;
                case "channel.subscription.message":
                    // A resub counts toward subs like a new sub, and amount carries the cumulative
                    // months.
                    _session["subs"]++;
                    int months = e["cumulative_months"]?.GetValue<int>() ?? 0;
                    item = Item("resub", Name(e), $"resubscribed · {months} months", Tier(e["tier"]),
                        e["message"]?["text"]?.GetValue<string>());
                    item["amount"] = months;
                    break;
                case "channel.subscription.gift":
                    // total is the number of subs in this gift; for example, 5 adds 5 to gifts and
                    // reads "gifted 5 subs". Anonymous gifters show as Anonymous.
                    int n = e["total"]?.GetValue<int>() ?? 1;
                    _session["gifts"] += n;
                    item = Item("gift", e["is_anonymous"]?.GetValue<bool>() == true ? "Anonymous" : Name(e),
                        $"gifted {n} sub{(n == 1 ? "" : "s")}", Tier(e["tier"]));
                    item["amount"] = n;
                    break;
                case "channel.cheer":
                    // For example, a 100-bit cheer adds 100 to the session's bits and reads
                    // "cheered 100 bits".
                    int bits = e["bits"]?.GetValue<int>() ?? 0;
                    _session["bits"] += bits;
                    item = Item("cheer", e["is_anonymous"]?.GetValue<bool>() == true ? "Anonymous" : Name(e),
                        $"cheered {bits} bits", null, e["message"]?.GetValue<string>());
                    item["amount"] = bits;
                    break;
                case "channel.raid":
                    int viewers = e["viewers"]?.GetValue<int>() ?? 0;
                    _session["raids"]++;
                    // The raider's name comes from the from_broadcaster_user fields; the raider's
                    // login is attached to the item alongside the viewer count.
                    item = Item("raid", Name(e, "from_broadcaster_user"),
                        $"raided with {viewers} viewer{(viewers == 1 ? "" : "s")}");
                    item["amount"] = viewers;
                    item["login"] = e["from_broadcaster_user_login"]?.DeepClone();
                    break;
                case "channel.channel_points_custom_reward_redemption.add":
                    _session["redeems"]++;
                    item = Item("redeem", Name(e), "redeemed " + (e["reward"]?["title"]?.GetValue<string>() ?? "a reward"),
                        null, e["user_input"]?.GetValue<string>());
                    item["amount"] = e["reward"]?["cost"]?.DeepClone();
                    break;
                case "channel.hype_train.begin":
                case "channel.hype_train.progress":
                    // begin and progress share one handler. Only the first event seen while no
                    // train is tracked adds a feed item, so a progress that arrives without a
                    // begin still announces the start.
                    bool first = _hype is null;
                    _hype = new JsonObject
                    {
                        ["level"] = e["level"]?.DeepClone(), ["total"] = e["total"]?.DeepClone(),
                        ["goal"] = e["goal"]?.DeepClone(), ["progress"] = e["progress"]?.DeepClone(),
                        ["expires"] = e["expires_at"]?.DeepClone(),
                    };
                    if (first) item = Item("hype", "", "Hype Train started");
                    break;
                case "channel.hype_train.end":
                    // The item is built before _hype is cleared, and its level comes from the end
                    // event.
                    item = Item("hype", "", $"Hype Train ended at level {e["level"]}");
                    _hype = null;
                    break;
                case "channel.ad_break.begin":
                    int dur = e["duration_seconds"]?.GetValue<int>() ?? 0;
                    // _adBreak feeds the countdown; Loop clears it two seconds after its duration
                    // ends.
                    _adBreak = new JsonObject
                    {
                        ["startedAt"] = e["started_at"]?.GetValue<string>() ?? DateTimeOffset.UtcNow.ToString("o"),
                        ["duration"] = dur, ["automatic"] = e["is_automatic"]?.DeepClone(),
                    };
                    item = Item("ad", "", $"{(e["is_automatic"]?.GetValue<bool>() == true ? "Scheduled" : "Manual")} ad break · {dur}s");
                    // The next poll runs three seconds after the break should end, so the ads
                    // panel picks up the next schedule.
                    _nextPoll = DateTimeOffset.UtcNow.AddSeconds(dur + 3);
                    break;
                case "channel.chat_settings.update":
                    // The event spells the duration fields differently, hence ev is true.
                    _chatCfg = ChatCfg(e, true);
                    break;
                case "channel.shield_mode.begin": _shield = true; break;
                case "channel.shield_mode.end": _shield = false; break;
                case "channel.chat.message":
                {
                    var msg = ChatMsg(e);
                    _chat.Add(msg);
                    // Only the newest 150 messages are kept for full snapshots.
                    if (_chat.Count > 150) _chat.RemoveAt(0);
                    // Chat goes out as its own message and skips the
                    // coalesced snapshot.
                    Emit(new JsonObject { ["type"] = "TWITCH_CHAT", ["msg"] = msg.DeepClone() });
                    // Returning here, still inside the lock, skips the events list and the Changed
                    // call at the end.
                    return;
                }
                case "channel.chat.message_delete":
                {
                    var mid = e["message_id"]?.GetValue<string>() ?? "";
                    // Removal is by message id; an id not held here still sends the delete
                    // message.
                    _chat.RemoveAll(x => x["id"]?.GetValue<string>() == mid);
                    Emit(new JsonObject { ["type"] = "TWITCH_CHAT_DELETE", ["id"] = mid });
                    return;
                }
                case "channel.chat.clear_user_messages":
                {
                    var uid = e["target_user_id"]?.GetValue<string>() ?? "";
                    // Removal is by chatter id, matching the userId key that ChatMsg stores.
                    _chat.RemoveAll(x => x["userId"]?.GetValue<string>() == uid);
                    Emit(new JsonObject { ["type"] = "TWITCH_CHAT_DELETE", ["userId"] = uid });
                    return;
                }
                case "channel.chat.clear":
                    _chat.Clear();
                    Emit(new JsonObject { ["type"] = "TWITCH_CHAT_DELETE", ["all"] = true });
                    return;
            }
            if (item is not null)
            {
                // Capped at 60 items, oldest dropped first.
                _events.Add(item);
                if (_events.Count > 60) _events.RemoveAt(0);
            }
        }
        if (item is not null)
            // Events go straight out rather than waiting for the coalesced
            // snapshot.
            Emit(new JsonObject { ["type"] = "TWITCH_EVENT", ["event"] = item.DeepClone() });
        Changed();
    }

    /// <summary>
    /// The id is the first 12 hex characters of a new GUID. Whitespace-only messages become null,
    /// and at is this process's receive time in Unix milliseconds.
    /// </summary>
    static JsonObject Item(string kind, string user, string text, string? tier = null, string? message = null) => new()
    {
        ["id"] = Guid.NewGuid().ToString("N")[..12],
        ["kind"] = kind, ["user"] = user, ["text"] = text,
        ["tier"] = tier, ["message"] = string.IsNullOrWhiteSpace(message) ? null : message,
        ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    };

    // Keep the structured fragments — that's what lets widgets render emotes
    // as images instead of leaving "Kappa" as literal text.
    static JsonObject ChatMsg(JsonObject e)
    {
        // Each fragment becomes one small object: an emote as e (its id) plus t, a mention as m,
        // and anything else, cheermotes included, as plain t.
        var frags = new JsonArray();
        foreach (var f in e["message"]?["fragments"] as JsonArray ?? new JsonArray())
        {
            string? type = f?["type"]?.GetValue<string>();
            string text = f?["text"]?.GetValue<string>() ?? "";
            if (type == "emote" && f!["emote"]?["id"] is { } eid)
                frags.Add(new JsonObject { ["e"] = eid.GetValue<string>(), ["t"] = text });
            else if (type == "mention")
                frags.Add(new JsonObject { ["m"] = text });
            else
                frags.Add(new JsonObject { ["t"] = text });
        }
        // Badges become set/version strings, the same keys as the badges map that LoadBadges
        // builds.
        var badges = new JsonArray();
        foreach (var b in e["badges"] as JsonArray ?? new JsonArray())
            badges.Add($"{b?["set_id"]}/{b?["id"]}");

        // message_type decides the highlight flag; a missing type counts as plain text.
        string messageType = e["message_type"]?.GetValue<string>() ?? "text";
        // at is when this process received the message, not when it was sent.
        return new JsonObject
        {
            ["id"] = e["message_id"]?.DeepClone(),
            ["userId"] = e["chatter_user_id"]?.DeepClone(),
            ["login"] = e["chatter_user_login"]?.DeepClone(),
            ["user"] = e["chatter_user_name"]?.DeepClone(),
            ["color"] = e["color"]?.DeepClone(),
            ["badges"] = badges,
            ["frags"] = frags,
            ["highlight"] = messageType == "channel_points_highlighted",
            ["bits"] = e["cheer"]?["bits"]?.DeepClone(),
            ["reply"] = e["reply"]?["parent_user_name"]?.DeepClone(),
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
    }

    // ---- commands from the front end ------------------------------------------

    public async Task<(bool ok, string error, JsonObject? extra)> Action(JsonObject a)
    {
        // Handles one front-end command chosen by op. Each case makes a few Helix calls at most
        // and returns (ok, message, extra) for display; most go through Outcome, so any non-2xx
        // answer or transport failure becomes false with Twitch's message.
        var t = _tok;
        if (t is null) return (false, "Sign in to Twitch first (Widgets → any Twitch widget).", null);
        string id = t.UserId;

        // Lenient field reads: GetValue<string>() throws on a node of another
        // kind, and a button's settings may hold any type.
        string field(string k)
        {
            // Strings are trimmed, and other values come through ToString; for example, a numeric
            // 300 reads as "300".
            if (a[k] is JsonValue sv && sv.TryGetValue<string>(out var s)) return s.Trim();
            return a[k]?.ToString().Trim() ?? "";
        }
        // A missing or unparsable number falls back to the default.
        int num(string k, int def) => int.TryParse(field(k), out var n) ? n : def;

        string op = a["op"]?.GetValue<string>() ?? "";
        bool toggle(string key)
        {
            // A state of on or off sets the mode outright; anything else flips the last known
            // setting in _chatCfg, so with no settings loaded yet the first press turns the mode
            // on.
            lock (_gate) return field("state") switch
            {
                "on" => true, "off" => false,
                // Default: toggle the current value.
                _ => !(_chatCfg?[key]?.GetValue<bool>() ?? false),
            };
        }

        switch (op)
        {
            case "clip":
            {
                // Twitch answers with the clip's id; the public URL is built from it and also
                // posted to the feed.
                var (s, body) = await Helix(HttpMethod.Post, $"clips?broadcaster_id={id}");
                if (s is < 200 or >= 300) return Outcome((s, body), "");
                var clip = First(body)?["id"]?.GetValue<string>() ?? "";
                var url = "https://clips.twitch.tv/" + clip;
                Feed(Item("clip", "", "clip made"), new JsonObject { ["url"] = url });
                return (true, "Clip made.", new JsonObject { ["url"] = url, ["edit"] = First(body)?["edit_url"]?.DeepClone() });
            }
            case "marker":
            {
                // The description is cut to 140 characters, and an empty text uses a fixed
                // default.
                var (s, body) = await Helix(HttpMethod.Post, "streams/markers", new JsonObject
                {
                    ["user_id"] = id,
                    ["description"] = (field("text") is { Length: > 0 } m ? m[..Math.Min(140, m.Length)] : "EdgeOS"),
                });
                if (s is >= 200 and < 300) Feed(Item("marker", "", "stream marker added"));
                return Outcome((s, body), "Marker added.");
            }
            case "ad":
            {
                // The length defaults to 60 and is clamped to 30–180 seconds; for example, 200
                // becomes 180.
                var (s, body) = await Helix(HttpMethod.Post, "channels/commercial", new JsonObject
                {
                    ["broadcaster_id"] = id, ["length"] = Math.Clamp(num("length", 60), 30, 180),
                });
                // A poll runs soon whether or not the request worked, so the ads panel catches up.
                _nextPoll = DateTimeOffset.UtcNow.AddSeconds(2);
                return Outcome((s, body), "Ad break started.");
            }
            case "snooze":
            {
                var (s, body) = await Helix(HttpMethod.Post, $"channels/ads/schedule/snooze?broadcaster_id={id}");
                // Polls on the next Loop pass so the new ad time shows.
                _nextPoll = DateTimeOffset.UtcNow;
                return Outcome((s, body), "Next ad snoozed by 5 minutes.");
            }
            case "emote":
                // The keys passed to toggle are ChatCfg's output keys, not Twitch's field names.
                return await PatchChat(id, new JsonObject { ["emote_mode"] = toggle("emote") });
            case "subsonly":
                return await PatchChat(id, new JsonObject { ["subscriber_mode"] = toggle("subs") });
            case "unique":
                return await PatchChat(id, new JsonObject { ["unique_chat_mode"] = toggle("unique") });
            case "followers":
            {
                // The duration is only sent when turning followers mode on.
                bool on = toggle("followers");
                var p = new JsonObject { ["follower_mode"] = on };
                // Minutes default to 10 and are clamped to 0–129600; turning the mode off sends
                // only follower_mode false.
                if (on) p["follower_mode_duration"] = Math.Clamp(num("minutes", 10), 0, 129600);
                return await PatchChat(id, p);
            }
            case "slow":
            {
                bool on = toggle("slow");
                var p = new JsonObject { ["slow_mode"] = on };
                // Seconds default to 30 and are clamped to 3–120; turning the mode off sends only
                // slow_mode false.
                if (on) p["slow_mode_wait_time"] = Math.Clamp(num("seconds", 30), 3, 120);
                return await PatchChat(id, p);
            }
            case "shield":
            {
                // Shield mode has no chat-settings entry, so its toggle reads _shield, and local
                // state changes only after Twitch accepts.
                bool cur; lock (_gate) cur = _shield;
                bool on = field("state") switch { "on" => true, "off" => false, _ => !cur };
                var (s, body) = await Helix(HttpMethod.Put,
                    $"moderation/shield_mode?broadcaster_id={t.UserId}&moderator_id={t.UserId}",
                    new JsonObject { ["is_active"] = on });
                if (s is >= 200 and < 300)
                {
                    lock (_gate) _shield = on;
                    Changed();
                }
                return Outcome((s, body), on ? "Shield Mode is on." : "Shield Mode is off.");
            }
            case "clear":
            {
                var (s, body) = await Helix(HttpMethod.Delete,
                    $"moderation/chat?broadcaster_id={id}&moderator_id={id}");
                return Outcome((s, body), "Chat cleared.");
            }
            case "delete":
            {
                // One message, not "delete the newest": a shared trigger
                // button must not be able to erase the wrong message.
                string mid = field("id");
                // The id is escaped into the query; an empty id still goes out as an empty
                // message_id parameter.
                var (s, body) = await Helix(HttpMethod.Delete,
                    $"moderation/chat?broadcaster_id={id}&moderator_id={id}&message_id={Uri.EscapeDataString(mid)}");
                return Outcome((s, body), "Message deleted.");
            }
            case "timeout":
            case "ban":
            {
                // A button on a chatter carries their id already; a typed
                // name is resolved.
                string uid = field("userId");
                // LoginToId returns null for an empty or unknown name; it is turned into an empty
                // string here so one check covers both.
                if (uid.Length == 0) uid = await LoginToId(field("login")) ?? "";
                if (uid.Length == 0) return (false, "Who? That user was not found.", null);
                var data = new JsonObject { ["user_id"] = uid };
                // Timeout seconds default to 600 and are clamped to 1–1209600; a ban sends no
                // duration.
                if (op == "timeout") data["duration"] = Math.Clamp(num("seconds", 600), 1, 1_209_600);
                string reason = field("reason");
                if (reason is { Length: > 0 }) data["reason"] = reason;
                // Twitch expects these fields wrapped in a data object.
                var (s, body) = await Helix(HttpMethod.Post,
                    $"moderation/bans?broadcaster_id={id}&moderator_id={id}",
                    new JsonObject { ["data"] = data });
                return Outcome((s, body), op == "ban" ? "Banned." : "Timed out.");
            }
            case "say":
            {
                string say = field("text");
                if (say.Length == 0) return (false, "Type a message first.", null);
                // The message is cut to 500 characters.
                var (s, body) = await Helix(HttpMethod.Post, "chat/messages", new JsonObject
                {
                    ["broadcaster_id"] = id, ["sender_id"] = id, ["message"] = say[..Math.Min(500, say.Length)],
                });
                // 200 does not mean sent: Twitch reports the drop in the body.
                bool dropped = First(body)?["is_sent"]?.GetValue<bool>() == false;
                // A dropped message returns Twitch's drop reason. A failed request carries no
                // is_sent, so it falls through to Outcome.
                if (dropped)
                    return (false, First(body)!["drop_reason"]?["message"]?.GetValue<string>()
                        ?? "Twitch did not send it.", null);
                return Outcome((s, body), "Sent.");
            }
            case "announce":
            {
                string say = field("text");
                if (say.Length == 0) return (false, "Type the announcement in the button's settings.", null);
                // Only Twitch's named colors are sent; anything else becomes
                // primary.
                string color = field("color");
                string[] ok = { "blue", "green", "orange", "purple", "primary" };
                // The color must match exactly, case included; for example, "Blue" becomes
                // primary.
                string c = color is { Length: > 0 } && ok.Contains(color) ? color : "primary";
                var (s, body) = await Helix(HttpMethod.Post,
                    $"chat/announcements?broadcaster_id={id}&moderator_id={id}",
                    new JsonObject { ["message"] = say[..Math.Min(500, say.Length)], ["color"] = c });
                return Outcome((s, body), "Announced.");
            }
            case "shoutout":
            {
                // LoginToId strips a leading @ and surrounding spaces before the lookup.
                string? to = await LoginToId(field("login"));
                if (to is null) return (false, field("login").Length == 0 ? "Choose who to shout out." : "That channel was not found.", null);
                var (s, body) = await Helix(HttpMethod.Post,
                    $"chat/shoutouts?from_broadcaster_id={id}&to_broadcaster_id={to}&moderator_id={id}");
                return Outcome((s, body), "Shoutout sent.");
            }
            case "raid":
            {
                // The target channel is resolved before the raid is started.
                string name = field("login").TrimStart('@');
                string? to = await LoginToId(name);
                if (to is null) return (false, name.Length == 0 ? "Choose a channel to raid." : "That channel was not found.", null);
                var (ds, db) = await Helix(HttpMethod.Post,
                    $"raids?from_broadcaster_id={id}&to_broadcaster_id={to}");
                if (ds is >= 200 and < 300)
                {
                    // _raid drives the raid countdown; Loop clears it after 100 seconds, and going
                    // offline clears it too.
                    lock (_gate)
                        _raid = new JsonObject { ["to"] = name, ["at"] = DateTimeOffset.UtcNow.ToString("o") };
                    Changed();
                }
                return Outcome((ds, db), $"Raid on {name} is lined up. Twitch sends it in 90 seconds.");
            }
            case "unraid":
            {
                // The local raid is cleared only after Twitch accepts the cancel.
                var (ds, db) = await Helix(HttpMethod.Delete, $"raids?broadcaster_id={id}");
                if (ds is >= 200 and < 300)
                {
                    lock (_gate)
                        _raid = null;
                    Changed();
                }
                return Outcome((ds, db), "Raid cancelled.");
            }
            case "title":
            case "game":
            {
                // "title" renames the stream (text); "game" switches the
                // category by id when the picker supplied one, else resolves
                // a typed name exactly (Twitch's categories search matches a
                // prefix, so the first hit is not automatically the category
                // the streamer meant).
                var patch = new JsonObject();
                if (op == "title")
                {
                    string say = field("text");
                    if (say.Length == 0) return (false, "Type a title first.", null);
                    patch["title"] = say[..Math.Min(140, say.Length)];
                }
                else
                {
                    string gid = field("gameId");
                    // An id from the picker wins; the typed name is looked up only when no id came
                    // with the command.
                    if (gid.Length == 0 && field("game") is { Length: > 0 } fg)
                        gid = First(await Get($"games?name={Uri.EscapeDataString(fg)}"))
                                ?["id"]?.GetValue<string>() ?? "";
                    if (gid.Length == 0) return (false, "That category was not found.", null);
                    patch["game_id"] = gid;
                }
                var (s, body) = await Helix(new HttpMethod("PATCH"),
                    $"channels?broadcaster_id={id}", patch);
                if (s is >= 200 and < 300)
                {
                    // Forces a deep poll within about a second, so the new title or category
                    // shows.
                    _pollN = 0; _nextPoll = DateTimeOffset.UtcNow.AddSeconds(1);
                }
                return Outcome((s, body), op == "title" ? "Title changed." : "Category changed.");
            }
            default:
                return (false, "Pick what this Twitch button does.", null);
        }
    }

    // Feed a locally-generated line into the shared events list and push it,
    // merging identifying extras (such as a clip URL) into the item.
    void Feed(JsonObject item, JsonObject? extra = null)
    {
        // Extras are deep-cloned into the item, so it shares no nodes with the caller's object.
        // Feed calls no Changed; the item reaches full snapshots only through _events.
        if (extra is not null) foreach (var kv in extra) item[kv.Key] = kv.Value?.DeepClone();
        lock (_gate) { _events.Add(item); if (_events.Count > 60) _events.RemoveAt(0); }
        Emit(new JsonObject { ["type"] = "TWITCH_EVENT", ["event"] = item.DeepClone() });
    }

    // ---- inspector search lists ------------------------------------------------
    // Categories typed by name in the editor. Returns a small JSON array of
    // { id, name, art } matches for the signed-in account.
    public async Task<JsonArray> SearchCategories(string q)
    {
        // Returns an empty array when signed out, when the query is blank, or when the request
        // fails; otherwise at most 12 matches.
        var list = new JsonArray();
        if (_tok is null || q.Trim().Length == 0) return list;
        var body = await Get("search/categories?first=12&query=" + Uri.EscapeDataString(q.Trim()));
        foreach (var c in body?["data"] as JsonArray ?? new JsonArray())
            list.Add(new JsonObject
            {
                ["id"] = c?["id"]?.DeepClone(),
                ["name"] = c?["name"]?.DeepClone(),
                ["art"] = c?["box_art_url"]?.DeepClone(),
            });
        return list;
    }

    // ---- plumbing ------------------------------------------------------------

    // Update only the given keys on the channel's chat settings; Twitch leaves
    // omitted keys unchanged.
    async Task<(bool, string, JsonObject?)> PatchChat(string id, JsonObject patch)
    {
        // Twitch answers a successful PATCH with the resulting settings, which replace _chatCfg at
        // once instead of waiting for a poll or event.
        var (s, b) = await Helix(new HttpMethod("PATCH"),
            $"chat/settings?broadcaster_id={id}&moderator_id={id}", patch);
        if (s is >= 200 and < 300 && First(b) is JsonObject cs)
        {
            lock (_gate) _chatCfg = ChatCfg(cs, false);
            Changed();
        }
        return Outcome((s, b), "Chat settings changed.");
    }

    /// <summary>
    /// Builds a form-encoded body from name/value pairs, keeping their order.
    /// </summary>
    static FormUrlEncodedContent Form(params (string, string)[] kv) =>
        new(kv.Select(x => KeyValuePair.Create(x.Item1, x.Item2)));

    /// <summary>
    /// Returns null for an empty or non-JSON body instead of throwing, so callers treat, say, an
    /// HTML error page like no data.
    /// </summary>
    static async Task<JsonNode?> ReadJson(HttpResponseMessage r)
    {
        try
        {
            var s = await r.Content.ReadAsStringAsync();
            return s.Length == 0 ? null : JsonNode.Parse(s);
        }
        catch { return null; }
    }

    /// <summary>
    /// Twitch's message field when it is non-empty, otherwise the fallback; Err(null, "Twitch said
    /// no (500).") returns the fallback.
    /// </summary>
    static string Err(JsonNode? j, string fallback)
    {
        var m = j?["message"]?.GetValue<string>() ?? "";
        return m.Length > 0 ? m : fallback;
    }

    /// <summary>
    /// Resolve a channel name to its id for raids, shoutouts and bans. Null
    /// when the name is empty or unknown; the caller then refuses with a
    /// specific message instead of a Helix 400.
    /// </summary>
    async Task<string?> LoginToId(string login)
    {
        // A leading @ is removed first, then surrounding spaces; for example, "@name " looks up
        // "name".
        login = login.TrimStart('@').Trim();
        if (login.Length == 0) return null;
        var body = await Get("users?login=" + Uri.EscapeDataString(login));
        return First(body)?["id"]?.GetValue<string>();
    }

    // ---- token store ----------------------------------------------------------

    static void Save(Tok t)
    {
        // Failures are logged and swallowed; the token in memory keeps working either way.
        try
        {
            // Stores both tokens, the expiry in round-trip format, the scopes and the profile, so
            // Load can rebuild the Tok without a network call.
            var j = new JsonObject
            {
                ["access"] = t.Access, ["refresh"] = t.Refresh,
                ["expires"] = t.Expires.ToString("o"),
                ["scopes"] = new JsonArray(t.Scopes.Select(s => (JsonNode)s).ToArray()),
                ["id"] = t.UserId, ["login"] = t.Login, ["name"] = t.Name,
                ["avatar"] = t.Avatar, ["kind"] = t.Kind,
            };
            // Sealed with DPAPI for the current user.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(j.ToJsonString()),
                Entropy, DataProtectionScope.CurrentUser);
            // tmp+move so a crash mid-write can't truncate the only copy and
            // reset the user to signed-out.
            var tmp = StorePath + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, StorePath, overwrite: true);
        }
        catch (Exception ex) { Log.Write("Twitch save: " + ex.Message); }
    }

    static Tok? Load()
    {
        try
        {
            // A missing file, a blob that will not unprotect, bad JSON, or no refresh token all
            // yield null, so the user starts signed out.
            if (!File.Exists(StorePath)) return null;
            var j = JsonNode.Parse(Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(StorePath), Entropy, DataProtectionScope.CurrentUser)));
            if (j?["refresh"] is null) return null;
            return new Tok
            {
                Access = j["access"]?.GetValue<string>() ?? "",
                Refresh = j["refresh"]!.GetValue<string>(),
                Expires = DateTimeOffset.TryParse(j["expires"]?.GetValue<string>(), out var x) ? x : DateTimeOffset.MinValue,
                Scopes = (j["scopes"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").ToArray() ?? Array.Empty<string>(),
                UserId = j["id"]?.GetValue<string>() ?? "",
                Login = j["login"]?.GetValue<string>() ?? "",
                Name = j["name"]?.GetValue<string>() ?? "",
                Avatar = j["avatar"]?.GetValue<string>() ?? "",
                Kind = j["kind"]?.GetValue<string>() ?? "",
            };
        }
        catch (Exception ex) { Log.Write("Twitch load: " + ex.Message); return null; }
    }
}
