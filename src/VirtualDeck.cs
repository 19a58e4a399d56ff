using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace EdgeOS.App;

/// <summary>
/// VSD v2 client — the Virtual Stream Deck (Stream Deck Plus) on the Edge, implemented natively
/// by our own logic (no plugin, no .NET code injection into the Stream Deck process).
///
/// Lifecycle: we connect to 127.0.0.1:28197-28201 and hold an encrypted session: hello, optional first-time
/// pairing (one accept in Stream Deck), pick our device ("EdgeOS") or mirror Stream Deck's own device, request
/// keypad config, then decode the projected grid (keys + icons) while forwarding presses back.
/// </summary>
internal sealed class VirtualDeck
{
    public bool Enabled { get { return _enabled; } }
    public string DeviceId { get { lock (_gate) return _deviceId; } }
    public bool Mirror { get { lock (_gate) return _mirror; } }

    /// <summary>which Stream Deck device to be — our own "EdgeOS" (mirror=false) or a mirror of a named physical Stream Deck.</summary>
    public void SetTarget(bool mirror, string idOrName)
    {
        idOrName = (idOrName ?? "").Trim();
        bool changed;
        lock (_gate)
        {
            // Restart only while enabled. In mirror mode the target is compared against _mirrorId;
            // otherwise it is compared against _deviceName. Changing the other mode's value while
            // it is inactive is stored without restarting.
            changed = _enabled && (mirror != _mirror || (mirror ? idOrName != _mirrorId : idOrName != _deviceName));
            _mirror = mirror;
            // A blank name for our own device falls back to "EdgeOS", so _deviceName is never
            // empty.
            if (mirror) _mirrorId = idOrName; else _deviceName = string.IsNullOrWhiteSpace(idOrName) ? "EdgeOS" : idOrName;
        }
        if (changed) { Stop(); Begin(); }   // a different device is a fresh session, not a config tweak
    }

    public event Action Changed;
    public event Action<int, string> IconReady;   // (key index, icon data-URI)
    public event Action DevicesChanged;           // the device list Stream Deck reported (ours) may have changed
    private bool _mirror;
    private string _mirrorId = "";

    /// <summary>bring it up (the user enabled it) — from that moment a dropped link reconnects on its own.</summary>
    public void Begin()
    {
        lock (_gate) _enabled = true;
        Start();
    }

    private string _deviceName = "EdgeOS", _openName = "";
    private int _cols = 5, _rows = 3;

    /// <summary>the grid is ours to decide — resize re-projects and the deck republishes to whatever cell count we ask.</summary>
    public void SetGrid(int cols, int rows)
    {
        // Clamped to 1..12 columns and 1..8 rows, e.g. SetGrid(0, 20) becomes 1x8.
        cols = Math.Clamp(cols, 1, 12);
        rows = Math.Clamp(rows, 1, 8);
        bool changed;
        lock (_gate) { changed = cols != _cols || rows != _rows; _cols = cols; _rows = rows; }
        // The new config is only sent on a live session. Offline, the values are picked up by the
        // next Session's keypad config.
        if (changed && _connected) { SendClient(UpdateKeypadConfig(cols, rows)); Reproject(); }
        if (changed) Fire();
    }

    private void Start()
    {
        // The new source is installed before the old one is cancelled, so the old RunLoop's token
        // fires and it exits instead of racing the new loop.
        var old = _cts; _cts = new CancellationTokenSource();
        try { old?.Cancel(); } catch { }
        var ct = _cts.Token;
        _ = Task.Run(() => RunLoop(ct), ct);
    }

    public void Stop()
    {
        var cts = _cts;
        _cts = null; _enabled = false;
        try { cts?.Cancel(); } catch { }
        try { _ws?.Abort(); } catch { }
        // Clearing _key makes every SendClient a silent no-op until the next session derives a new
        // one.
        _ws = null; _key = null;
        lock (_gate)
        {
            // Unlike a dropped link, Stop also forgets _deviceId, so the next Begin resolves the
            // device from settings or by name.
            _connected = false; _deviceId = ""; _openName = ""; _keys.Clear(); _icons.Clear(); _blank.Clear();
            _totalPages = _currentPage = 0;
        }
    }

    public JsonObject Snapshot()
    {
        lock (_gate)
        {
            var keys = new JsonArray();
            foreach (var k in _keys.Values)   // the Plus's unused cells come meaningless — hide them
                if (!_blank.Contains(k.Index)) keys.Add(new JsonObject { ["index"] = k.Index, ["title"] = k.Title, ["name"] = k.Name, ["category"] = k.Category });
            return new JsonObject
            {
                ["target"] = Target, ["enabled"] = _enabled, ["connected"] = _connected, ["deviceName"] = _openName.Length > 0 ? _openName : _deviceName,
                ["askedName"] = _deviceName, ["deviceId"] = _deviceId, ["columns"] = _cols, ["rows"] = _rows,
                ["page"] = _currentPage, ["pages"] = _totalPages, ["keys"] = keys,
            };
        }
    }

    public KeyValuePair<int, string>[] IconsSnapshot() { lock (_gate) return _icons.ToArray(); }

    /// <summary>the Stream Deck's devices, as last reported, for the device picker.</summary>
    public JsonArray DevicesJson()
    {
        lock (_gate)
        {
            var a = new JsonArray();
            foreach (var d in _lastDevices) a.Add(new JsonObject { ["id"] = d.Id, ["name"] = d.Name });
            return a;
        }
    }

    public void Press(int index)
    {
        SendClient(Client(20, m => m.VInt(1, (ulong)index).VInt(2, 1)));   // key down
        SendClient(Client(20, m => m.VInt(1, (ulong)index).VInt(2, 0)));   // key up — the taps are short
    }

    /// <summary>turn the Stream Deck's own page; the projection (and our decode) follows via the next update.</summary>
    public void NextPage() => SendClient(Client(21, _ => { }));
    public void PrevPage() => SendClient(Client(22, _ => { }));
    public void SetPage(int index) => SendClient(Client(23, m => m.VInt(1, (ulong)index)));

    // ------------------------------------------------------------------ session

    private async Task RunLoop(System.Threading.CancellationToken ct)
    {
        int backoff = 0;
        // The delay is 1500 + backoff*2000 ms, capped at 15000: 1.5s, 3.5s, 5.5s … 13.5s, then 15s
        // from the eighth retry on.
        while (!ct.IsCancellationRequested && _enabled)
        {
            // Session also returns normally when Receive yields null (socket closed or receive
            // failed), so such drops count as clean and reset the backoff.
            try { await Session(ct); backoff = 0; }   // a session that ended cleanly: reconnect promptly
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Log.Write("VSD2 session ended: " + ex.Message); }
            // _deviceId is kept on purpose, so the reconnect reopens the same device by id.
            lock (_gate) { _connected = false; _openName = ""; _keys.Clear(); _icons.Clear(); _blank.Clear(); _currentPage = _totalPages = 0; }
            Fire();   // the feature stays on — it just waits for Stream Deck to come back
            if (ct.IsCancellationRequested || !_enabled) break;
            try { await Task.Delay(Math.Min(15000, 1500 + backoff * 2000), ct); } catch { break; }
            backoff++;
        }
    }

    private async Task Session(System.Threading.CancellationToken ct)
    {
        // Pick the port Stream Deck's server is listening on, then open a raw WebSocket — the VSD v2
        // server speaks plain `/` upgrades, no subprotocol.
        ClientWebSocket ws = null;
        // The first port that accepts a connection wins. Each failed socket is disposed before the
        // next is tried.
        foreach (var port in Ports)
        {
            var candidate = new ClientWebSocket();
            try { await candidate.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), ct); ws = candidate; break; }
            catch { try { candidate.Dispose(); } catch { } }
        }
        if (ws == null) throw new Exception("Stream Deck not reachable (is it running?)");
        using var owned = ws;   // however the session ends, its socket goes with it
        _ws = ws;

        // The secret key persists across runs, so the public key in the hello stays the same from
        // one session to the next.
        var secret = LoadOrCreateIdentity();
        var myPublic = NaclBox.PublicKey(secret);
        // The hello goes through SendRaw, unsealed. SendClient would drop it because _key is still
        // null here.
        await SendRaw(ws, Client(1, h => h.Bytes(1, myPublic).Msg(2, ci => ci.Str(1, "XENEON EDGE").Str(2, "EdgeOS/" + Engine.Version + " (Windows)").VInt(3, ProtocolVersion).Str(5, "Windows"))), ct);
        var serverHello = Pb.Read(await Receive(ws, ct) ?? throw new Exception("no server hello"));
        var hello = Pb.Read(serverHello.Field(10) ?? throw new Exception("hello missing"));
        var serverPublic = hello.Bytes(5) ?? throw new Exception("server public key missing");
        bool pairMode = hello.VInt(6) != 0;
        // This shared key seals and opens every frame from here on. Frames that fail to open are
        // skipped rather than ending the session.
        _key = NaclBox.Beforenm(serverPublic, secret);

        if (pairMode)
        {
            Log.Write("VSD2 pairing — accept the prompt in Stream Deck if it appears.");
            await SendClient(Client(2, a => a.VInt(1, 1)));
            // ReadUntil waits for field 2 (accepted) or field 1 (error), giving up after 20
            // frames.
            var pairedResp = await ReadUntil(ws, ct, r => r.Has(2) || r.Has(1));
            if (pairedResp == null) throw new Exception("no pairing reply");
            if (pairedResp.Has(1)) throw new Exception("pairing rejected: " + Pb.Read(pairedResp.Field(1)).Str(3));
        }

        await SendClient(Client(100, _ => { }));   // device list request

        int cols, rows; bool mirror; string name, mirrorId, lastId;
        // Settings are copied once under the lock, so a concurrent SetTarget or SetGrid can't mix
        // values within one handshake. Such changes reach the deck through a restart or
        // UpdateKeypadConfig.
        lock (_gate) { cols = _cols; rows = _rows; mirror = _mirror; name = _deviceName; mirrorId = _mirrorId; lastId = _deviceId; }
        // On the first session after start, the id comes from settings.
        if (lastId.Length == 0) lastId = RememberedId(name);

        // This gives up after 3 seconds and returns an empty list. Our own device then has no id
        // or name match, so it is opened by name (field 10).
        var devices = await ReadDeviceList(ws, ct);
        lock (_gate) _lastDevices = devices;
        try { DevicesChanged?.Invoke(); } catch { }
        void Kcfg(Pb kc) => KeypadConfig(kc, cols, rows);

        if (mirror)
        {
            await SendClient(Client(11, c => c.VInt(1, 2).Str(2, mirrorId).Msg(3, Kcfg)));
        }
        else
        {
            // Dev is a struct, so a miss yields default with a null Id; the property pattern
            // treats null and "" alike. Lookup by remembered id comes first, then by name.
            var mine = devices.FirstOrDefault(d => d.Id == lastId && lastId.Length > 0)
                       .Id is { Length: > 0 } byId ? byId : devices.FirstOrDefault(d => d.Name == name).Id ?? "";
            if (mine is { Length: > 0 })
                await SendClient(Client(11, c => c.VInt(1, 2).Str(2, mine).Msg(3, Kcfg)));
            else
                await SendClient(Client(10, c => c.VInt(1, 2).Str(2, name).Msg(3, Kcfg)));
        }

        while (!ct.IsCancellationRequested)
        {
            var frame = await (_pending ?? Receive(ws, ct));
            _pending = null;
            if (frame == null) break;
            var plain = NaclBox.Open(frame, _key);
            if (plain == null) { Log.Write("VSD2 decrypt failed"); continue; }
            var msg = Pb.Read(plain);
            if (msg.Has(1)) { var e = Pb.Read(msg.Field(1)); Log.Write($"VSD2 error {e.VInt(2)}: {e.Str(3)}"); continue; }
            if (msg.Has(21))   // open device response
            {
                var r = Pb.Read(msg.Field(21)).Field(2);
                var dev = Pb.Read(r ?? Array.Empty<byte>());
                bool remember;
                // Ids are remembered only for our own device, so a mirrored device's id is never
                // stored under our name.
                lock (_gate) { _connected = true; _deviceId = dev.Str(1); _openName = dev.Str(2); remember = !_mirror; }
                Log.Write($"VSD2 device opened: {dev.Str(2)} ({dev.Str(1)})");
                if (remember) RememberId(name, dev.Str(1));
                Fire();
            }
            else if (msg.Has(20))   // device list response
            {
                var dl = Pb.Read(msg.Field(20));
                var list = new List<Dev>();
                foreach (var d in dl.Repeated(1)) { var dd = Pb.Read(d); list.Add(new Dev(dd.Str(1), dd.Str(2))); }
                string mine;
                lock (_gate) { _lastDevices = list; mine = _deviceId; }
                // A miss gives default(Dev) with a null Name, which the pattern below rejects.
                var mineDev = list.FirstOrDefault(d => d.Id == mine);
                if (mineDev.Name is { Length: > 0 })   // keep the open device's name as the list reports it
                    lock (_gate) _openName = mineDev.Name;
                try { DevicesChanged?.Invoke(); } catch { }
                Fire();
            }
            else if (msg.Has(30))   // full context update (projection)
            {
                ApplyContext(Pb.Read(msg.Field(30)));
                Fire();
            }
            else if (msg.Has(31))   // context diff
            {
                ApplyContextUpdate(Pb.Read(msg.Field(31)));
                Fire();
            }
            else if (msg.Has(40))   // icon
            {
                DecodeIcon(Pb.Read(msg.Field(40)));
            }
        }
    }

    private static void KeypadConfig(Pb kc, int cols, int rows)
    {
        kc.RepEnum(1, new ulong[] { 0, 1, 2, 3, 4, 5 })   // the exact controllers a real Stream Deck supports — shape is what matters
          .Msg(2, (Pb s) => s.VInt(1, KeyPx).VInt(2, KeyPx))
          .Msg(3, (Pb s) => s.VInt(1, KeyPx).VInt(2, KeyPx))
          .VInt(4, 1)
          .Msg(6, (Pb s) => s.VInt(1, (ulong)cols).VInt(2, (ulong)rows))
          .VInt(7, 1);
    }

    // The deck keeps only the page it holds in its context — switching pages re-sends it (and a resize
    // with it). Dropping ours and asking for the deck's current page makes the fresh snapshot IT sends us.
    private void Reproject()
    {
        // The cache is emptied before asking for the current page, so the deck's reply rebuilds
        // keys, icons and blank cells from scratch.
        int page; lock (_gate) { page = _currentPage; _keys.Clear(); _icons.Clear(); _blank.Clear(); }
        SendClient(Client(23, m => m.VInt(1, (ulong)page)));
    }

    private static byte[] UpdateKeypadConfig(int cols, int rows)
    {
        return Client(30, u => u.Msg(1, (Pb s) => s.VInt(1, KeyPx).VInt(2, KeyPx))
                                .Msg(2, (Pb s) => s.VInt(1, KeyPx).VInt(2, KeyPx))
                                .VInt(3, 1)
                                .Msg(4, (Pb s) => s.VInt(1, (ulong)cols).VInt(2, (ulong)rows)));
    }

    // ---------------------------------------------------------------- projection

    private void ApplyContext(Pb ctx)
    {
        lock (_gate)
        {
            // A full context replaces the key set. Icons and blank marks are kept, because icons
            // arrive separately by index.
            _totalPages = (int)ctx.VInt(2); _currentPage = (int)ctx.VInt(3);
            _keys.Clear();
            foreach (var k in ctx.Repeated(4)) AddKey(Pb.Read(k));
        }
    }

    private void ApplyContextUpdate(Pb up)
    {
        var cleaned = new List<int>();
        lock (_gate)
        {
            foreach (var k in up.Repeated(2)) AddKey(Pb.Read(k));
            // Only indices that actually had an icon are reported, so the UI clears just those
            // images.
            foreach (var ui in up.RepeatedVarint(3)) { var i = (int)ui; _keys.Remove(i); if (_icons.Remove(i)) cleaned.Add(i); }
        }
        // An icon went away with its key — tell the UI or it keeps the stale image forever.
        foreach (var i in cleaned) { try { IconReady?.Invoke(i, ""); } catch { } }
    }

    /// <summary>
    /// Keyed by index, so a repeated index overwrites the earlier entry.
    /// </summary>
    private void AddKey(Pb k) => _keys[(int)k.VInt(1)] = new Key((int)k.VInt(1), k.Str(2), k.Str(3), k.Str(4));

    private void DecodeIcon(Pb icon)
    {
        int index = (int)icon.VInt(1);
        var imageField = icon.Field(2);   // the IconImage oneof case — never assume which way it's set
        if (imageField is null) return;

        var img = Pb.Read(imageField);
        ulong encoding = img.VInt(1);
        var pixels = img.Bytes(5);
        if (pixels is null) return;
        var dimField = img.Field(3);   // image Dimensions — the whole cell, NOT scaled by the content area
        var dim = dimField is { } ? Pb.Read(dimField) : null;
        // Missing dimensions default to 120x120. The decompressed size is then w*h*4 bytes,
        // 120*120*4 = 57600.
        int w = (int)(dim?.VInt(1) ?? KeyPx), h = (int)(dim?.VInt(2) ?? KeyPx);

        // Any other encoding is dropped without logging, and the cell keeps its previous image.
        if (encoding != 2 && encoding != 0) return;   // only the LZ4 raw-pixel encodings are decoded
        string dataUri;
        try
        {
            var raw = ImageCodec.Lz4Decompress(pixels, w * h * 4);
            ImageCodec.BgraToRgba(raw);   // the pixels come as BGRA; the PNG we build expects RGBA
            if (IsBlank(raw))
            {
                // each page ships blanks for the cells it doesn't use — they'd stack as black squares over what's real
                bool had, added;
                // had reports whether an image must be cleared in the UI. added reports whether
                // visibility changed and a Snapshot refresh is needed.
                lock (_gate) { had = _icons.Remove(index); added = _blank.Add(index); }
                if (had) { try { IconReady?.Invoke(index, ""); } catch { } }
                if (added) Fire();
                return;
            }
            dataUri = ImageCodec.PngDataUri(raw, w, h);
        }
        catch (Exception ex) { Log.Write("VSD2 icon decode failed: " + ex.Message); return; }

        bool wasBlank;
        lock (_gate) { _icons[index] = dataUri; wasBlank = _blank.Remove(index); }
        try { IconReady?.Invoke(index, dataUri); } catch { }
        if (wasBlank) Fire();   // visibility depends on blank-ness, so this can admit a cell
    }

    private static bool IsBlank(byte[] rgba)
    {
        // A pixel counts as content only if alpha is at least 8 and some channel exceeds 12. For
        // example, (10,10,10,255) is blank and (13,0,0,8) is not.
        for (int i = 0; i < rgba.Length; i += 4)
            if (rgba[i + 3] >= 8 && (rgba[i] > 12 || rgba[i + 1] > 12 || rgba[i + 2] > 12)) return false;
        return true;
    }

    // ---------------------------------------------------------------- device memory (best effort)

    private static string RememberedId(string name)
    {
        // Reads virtualDeck.devices[name]. A missing node, a non-string value or any exception
        // gives "".
        try { return (Settings.Snapshot()["virtualDeck"] as JsonObject)?["devices"] as JsonObject is var d && d?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : ""; }
        catch { return ""; }
    }

    private static void RememberId(string name, string id)
    {
        if (name.Length == 0 || id.Length == 0) return;
        // Skips the settings write when the stored id already matches.
        if (RememberedId(name) is var cur && cur == id) return;
        Settings.Update(doc =>
        {
            var vd = doc["virtualDeck"] as JsonObject; if (vd is null) doc["virtualDeck"] = vd = new JsonObject();
            var devs = vd["devices"] as JsonObject; if (devs is null) vd["devices"] = devs = new JsonObject();
            devs[name] = id;
        });
    }

    private static byte[] LoadOrCreateIdentity()
    {
        try
        {
            if (File.Exists(IdentityPath))
            {
                var b = Convert.FromBase64String(File.ReadAllText(IdentityPath).Trim());
                // Only a 32-byte key is reused. A missing, unreadable or wrong-length file yields
                // a freshly generated key.
                if (b.Length == 32) return b;
            }
        }
        catch { }
        var k = NaclBox.NewSecretKey();
        // A failed write is ignored, so the key is regenerated on every session until the file can
        // be saved.
        try { Directory.CreateDirectory(Log.DataDir); File.WriteAllText(IdentityPath, Convert.ToBase64String(k)); } catch { }
        return k;
    }

    // ---------------------------------------------------------------- socket helpers

    private async Task SendClient(byte[] plaintext)
    {
        var ws = _ws; var k = _key;
        // Presses or page turns made while not connected are dropped, not queued.
        if (ws == null || k == null || ws.State != WebSocketState.Open) return;
        var frame = NaclBox.Seal(plaintext, k);
        // SendRaw shares this semaphore, so the hello and later sealed frames never overlap.
        await _sendLock.WaitAsync();   // WS allows one concurrent send — the UI thread also sends on press/page
        try { await ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, System.Threading.CancellationToken.None); }
        catch (Exception ex) { Log.Write("VSD2 send failed: " + ex.Message); }
        finally { _sendLock.Release(); }
    }

    private async Task SendRaw(ClientWebSocket ws, byte[] data, System.Threading.CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct);
        try { await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, ct); }
        finally { _sendLock.Release(); }
    }

    private async Task<List<Dev>> ReadDeviceList(ClientWebSocket ws, System.Threading.CancellationToken ct)
    {
        // Caps the wait for the device list at 3 seconds on top of the session token. Cancelling a
        // receive would abort the socket, so one still pending then is left to the session loop.
        var deadline = Task.Delay(3000, ct);
        while (!ct.IsCancellationRequested)
        {
            var next = _pending = Receive(ws, ct);
            if (await Task.WhenAny(next, deadline) == deadline) break;
            _pending = null;
            var frame = await next;
            if (frame == null) break;
            var plain = NaclBox.Open(frame, _key);
            if (plain == null) continue;
            var msg = Pb.Read(plain);
            if (msg.Has(20))
            {
                var list = new List<Dev>();
                var dl = Pb.Read(msg.Field(20));
                foreach (var d in dl.Repeated(1)) { var dd = Pb.Read(d); list.Add(new Dev(dd.Str(1), dd.Str(2))); }
                return list;
            }
            // Early updates can beat the device-list response — apply them too, or the deck connects with an empty page.
            if (msg.Has(30)) { ApplyContext(Pb.Read(msg.Field(30))); Fire(); }
            else if (msg.Has(31)) { ApplyContextUpdate(Pb.Read(msg.Field(31))); Fire(); }
            else if (msg.Has(40)) { DecodeIcon(Pb.Read(msg.Field(40))); }
        }
        return new List<Dev>();
    }

    private async Task<Pb> ReadUntil(ClientWebSocket ws, System.Threading.CancellationToken ct, Func<Pb, bool> done)
    {
        for (int i = 0; i < 20 && !ct.IsCancellationRequested; i++)
        {
            var frame = await Receive(ws, ct);
            if (frame == null) return null;
            var plain = NaclBox.Open(frame, _key);
            if (plain == null) continue;
            var msg = Pb.Read(plain);
            if (done(msg)) return msg;
        }
        return null;
    }

    private static readonly int[] Ports = { 28198, 28199, 28200, 28201, 28197 };   // common VSD port first; the rest only if that one can't be reached
    private static readonly string IdentityPath = Path.Combine(Log.DataDir, "vsd2-identity.key");

    private static async Task<byte[]> Receive(ClientWebSocket ws, System.Threading.CancellationToken ct)
    {
        // Fragments are accumulated until EndOfMessage, so a frame larger than 16 KB arrives
        // whole. A Close or any receive error returns null.
        var buf = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            System.Net.WebSockets.WebSocketReceiveResult r;
            try { r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct); }
            catch { return null; }
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) return ms.ToArray();
        }
    }

    /// <summary>
    /// Every client message is the payload wrapped in a single outer field that selects its type.
    /// </summary>
    private static byte[] Client(int field, Action<Pb> build) => new Pb().Msg(field, build).ToArray();

    private void Fire() { try { Changed?.Invoke(); } catch { } }

    // ---------------------------------------------------------------- state

    private const int ProtocolVersion = 3;
    private const int KeyPx = 120;

    public string Target = "";
    private readonly object _gate = new();
    private volatile bool _enabled;
    private CancellationTokenSource _cts;
    private ClientWebSocket _ws;
    private Task<byte[]> _pending;   // a receive the device-list wait gave up on, still the session's
    private byte[] _key;
    private readonly System.Threading.SemaphoreSlim _sendLock = new(1, 1);

    private bool _connected;
    private string _deviceId = "";
    private int _totalPages, _currentPage;
    private readonly SortedDictionary<int, Key> _keys = new();
    private readonly Dictionary<int, string> _icons = new();
    private readonly HashSet<int> _blank = new();   // the deck pads unused cells with meaningless imagery — those are hidden, not shown as black squares
    private List<Dev> _lastDevices = new();

    private sealed record Key(int Index, string Title, string Name, string Category);
    private readonly record struct Dev(string Id, string Name);
}
