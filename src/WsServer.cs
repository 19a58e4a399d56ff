/*
 * Serves HTTP and WebSocket from one loopback port. An accept loop hands each client to its own
 * task, and Serve reads the request head there. It then either upgrades the client to a WsConn or
 * answers a single GET or HEAD and closes the connection. The first path segment routes a file
 * request to the web root, the background or widget folders, scene files, stills, properties or
 * Steam art. Files go out whole or as one byte range. Upgraded connections stay in _conns until
 * they close, so Stop can close every one.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace EdgeOS.App;

/// <summary>
/// The engine's one local server: the web interface and its data over HTTP, and the relay over
/// WebSocket, both on 127.0.0.1 only. The handshake and the frames are spoken here over a plain
/// TcpListener, so the same code runs wherever .NET's own WebSocket server does not.
/// </summary>
internal sealed class WsServer
{
    private readonly TcpListener _listener;
    private readonly string _root;
    private readonly int _port;
    private readonly Action<WsConn, Dictionary<string, string>> _onConnect;
    /// <summary>
    /// Open WebSocket connections, guarded by locking the list itself; Upgrade adds each one and
    /// its Closed event removes it.
    /// </summary>
    private readonly List<WsConn> _conns = new();
    /// <summary>
    /// Volatile so the accept loop sees Stop's write without a lock.
    /// </summary>
    private volatile bool _stopped;

    private WsServer(TcpListener listener, int port, string root, Action<WsConn, Dictionary<string, string>> onConnect)
    {
        _listener = listener;
        _port = port;
        // Made a full path once, so Under compares against the same form every time.
        _root = Path.GetFullPath(root);
        _onConnect = onConnect;
    }

    /// <summary>Listens on 127.0.0.1:port, or returns null when the port is taken.</summary>
    public static WsServer? TryStart(int port, string webRoot, Action<WsConn, Dictionary<string, string>> onConnect)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        // A port in use shows up here as SocketException, and the caller gets null instead.
        try { listener.Start(); }
        catch (SocketException) { return null; }
        var server = new WsServer(listener, port, webRoot, onConnect);
        _ = Task.Run(server.AcceptLoop);
        return server;
    }

    public void Stop()
    {
        // Set before the listener stops, so the accept that then fails ends the loop instead of
        // retrying.
        _stopped = true;
        try { _listener.Stop(); } catch { }
        WsConn[] all;
        // Copied and cleared first, so the Closed handlers fired by each Close below do not change
        // a list being walked.
        lock (_conns) { all = _conns.ToArray(); _conns.Clear(); }
        foreach (var c in all) c.Close();
    }

    private async Task AcceptLoop()
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { if (_stopped) return; continue; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        var stream = client.GetStream();
        try
        {
            // ReadHead reads one byte at a time, so nothing past the blank line is consumed and a
            // WebSocket's first frame stays in the stream for WsConn.
            var head = ReadHead(stream);
            if (head == null) { client.Close(); return; }
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // A request line like "GET /a.js?x=1 HTTP/1.1" gives three parts; fewer drops the
            // connection.
            var first = lines[0].Split(' ');
            if (first.Length < 3) { client.Close(); return; }
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in lines.Skip(1))
            {
                var colon = l.IndexOf(':');
                if (colon > 0) headers[l[..colon].Trim()] = l[(colon + 1)..].Trim();
            }
            var target = first[1];
            var q = target.IndexOf('?');
            var path = q < 0 ? target : target[..q];
            // For "/we/1/a.html?t=3" the path is "/we/1/a.html" and the query is "t=3"; only the
            // upgrade uses the query.
            var query = q < 0 ? "" : target[(q + 1)..];

            if (headers.TryGetValue("Upgrade", out var up) && up.Equals("websocket", StringComparison.OrdinalIgnoreCase)
                && headers.TryGetValue("Sec-WebSocket-Key", out var key))
            {
                // Upgrade blocks inside WsConn.Run for the connection's whole life and keeps the
                // client open.
                Upgrade(client, stream, key, query, headers);
                return;
            }
            // One request per connection: using closes it after the reply, matching the
            // Connection: close header.
            using (client)
                await Http(stream, first[0], path, headers);
        }
        catch (Exception e)
        {
            // IOException, typical when the peer drops mid-reply, closes without a log line.
            if (e is not IOException) Log.Write("http: " + e.Message);
            client.Close();
        }
    }

    /// <summary>The request line and headers, up to the blank line; null when the peer goes
    /// away first or sends more than a request head needs.</summary>
    private static string? ReadHead(Stream s)
    {
        var buf = new List<byte>(1024);
        while (buf.Count < 64 * 1024)
        {
            var b = s.ReadByte();
            if (b < 0) return null;
            buf.Add((byte)b);
            var n = buf.Count;
            // The head ends at the first CR LF CR LF, which is left out of the returned string.
            if (n >= 4 && buf[n - 4] == '\r' && buf[n - 3] == '\n' && buf[n - 2] == '\r' && buf[n - 1] == '\n')
                return Encoding.ASCII.GetString(buf.ToArray(), 0, n - 4);
        }
        return null;
    }

    // ------------------------ WebSocket ------------------------

    private void Upgrade(TcpClient client, NetworkStream stream, string key, string query, Dictionary<string, string> headers)
    {
        // The accept value is the Base64 SHA-1 of the client's key joined to the fixed string the
        // WebSocket protocol defines; a browser refuses the upgrade unless it matches.
        var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
            Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var answer = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                   + "Sec-WebSocket-Accept: " + accept + "\r\n\r\n";
        var bytes = Encoding.ASCII.GetBytes(answer);
        stream.Write(bytes, 0, bytes.Length);

        // Only the interface's own origin counts as the app's page; custom widgets and web
        // wallpapers are loaded from localhost, so theirs differs.
        var own = headers.TryGetValue("Origin", out var origin) && origin == "http://127.0.0.1:" + _port;
        // A missing Origin, or any Origin other than exactly this address and port, counts as not
        // own.
        var conn = new WsConn(client, stream, own);
        // Registered before the callback and Run, so Stop can close it from the start.
        lock (_conns) _conns.Add(conn);
        conn.Closed += () => { lock (_conns) _conns.Remove(conn); };
        // The callback runs before any frame is read, so it can set OnText and OnClosed without
        // missing a message.
        _onConnect(conn, ParseQuery(query));
        conn.Run();
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var d = new Dictionary<string, string>();
        foreach (var part in query.Split('&'))
        {
            if (part.Length == 0) continue;
            var eq = part.IndexOf('=');
            // Split on & first, then + becomes a space and escapes are undone, so "name=a+b%26c"
            // gives "a b&c". A part without = maps to "", and a repeated key keeps its last value.
            var k = Uri.UnescapeDataString((eq < 0 ? part : part[..eq]).Replace('+', ' '));
            d[k] = eq < 0 ? "" : Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
        }
        return d;
    }

    // ------------------------ HTTP ------------------------

    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".htm"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8", [".mjs"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8", [".json"] = "application/json; charset=utf-8",
        [".svg"] = "image/svg+xml", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif", [".webp"] = "image/webp", [".ico"] = "image/x-icon",
        [".mp4"] = "video/mp4", [".m4v"] = "video/mp4", [".webm"] = "video/webm",
        [".mov"] = "video/quicktime", [".ogv"] = "video/ogg", [".mkv"] = "video/x-matroska",
        [".woff2"] = "font/woff2", [".txt"] = "text/plain; charset=utf-8",
    };

    private async Task Http(Stream s, string method, string rawPath, Dictionary<string, string> headers)
    {
        if (method is not ("GET" or "HEAD")) { Answer(s, method, 405, "text/plain", Encoding.ASCII.GetBytes("Method not allowed")); return; }
        string path;
        // Unescaping comes before the segment checks, so encoded separators or .. are caught as
        // well.
        try { path = Uri.UnescapeDataString(rawPath); }
        catch { NotFound(s, method); return; }
        // Skip(1) drops the empty piece before the leading slash, so "/widgets/a/b.js" gives
        // widgets, a and b.js, and "/" gives one empty segment.
        var segs = path.Split('/').Skip(1).ToArray();
        // Nothing may climb out of its folder, encoded or not.
        if (segs.Any(x => x == ".." || x.Contains('\\') || x.Contains(':') || x.Contains('\0'))) { NotFound(s, method); return; }

        string? file = null;
        byte[]? body = null;
        string? type = null;
        // A known first segment with the wrong segment count falls through to the web root.
        switch (segs[0])
        {
            case "backgrounds" when segs.Length == 2:
                file = Under(Backgrounds.Dir, segs[1]);
                break;
            case "widgets" when segs.Length >= 3:
                file = Under(CustomWidgets.Dir, string.Join("/", segs.Skip(1)));
                break;
            case "we" when segs.Length >= 3:
                // An HTML page among the scene files is served from WebPage's bytes, not from the
                // file as stored.
                file = WallpaperEngine.Resolve(string.Join("/", segs.Skip(1)));
                if (file != null && file.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                    (body, type) = (WallpaperEngine.WebPage(file), Types[".html"]);
                break;
            case "we-still" when segs.Length == 2:
                // Building a still runs on the thread pool and is awaited.
                file = await Task.Run(() => WallpaperEngine.Still(segs[1]));
                break;
            case "we-props" when segs.Length == 2:
                (body, type) = (Encoding.UTF8.GetBytes(WallpaperEngine.Properties(segs[1]).ToJsonString()), Types[".json"]);
                break;
            case "steam" when segs.Length == 4 && segs[1] == "art":
                file = await Steam.Art(segs[2], segs[3]);
                break;
            default:
                var rel = string.Join("/", segs);
                // "/" or "/docs/" maps to that folder's index.html.
                if (rel.Length == 0 || rel.EndsWith("/")) rel += "index.html";
                file = Under(_root, rel);
                // "/docs" names no file, so when it is a folder, docs/index.html is tried.
                if (file == null && Directory.Exists(Path.Combine(_root, rel)))
                    file = Under(_root, rel + "/index.html");
                break;
        }

        // Generated bodies come before files; each case that sets body also sets type.
        if (body != null) { Answer(s, method, 200, type!, body); return; }
        if (file == null || !File.Exists(file)) { NotFound(s, method); return; }
        Types.TryGetValue(Path.GetExtension(file), out type);
        SendFile(s, method, file, type ?? "application/octet-stream", headers);
    }

    /// <summary>A file under root, or null when the path leaves it or names nothing.</summary>
    private static string? Under(string root, string rel)
    {
        var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling like "web2" from passing as inside "web".
        var top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Folders and missing files both give null.
        return full.StartsWith(top, StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
    }

    /// <summary>A file, whole or the byte range asked for, so a video can play and seek.</summary>
    private static void SendFile(Stream s, string method, string file, string type, Dictionary<string, string> headers)
    {
        // These share flags let other programs write, replace or delete the file while it is being
        // sent.
        using var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long length = f.Length, from = 0, to = length - 1;
        var status = 200;
        // Only a single bytes= range is honoured; anything else gets the whole file with status
        // 200.
        if (headers.TryGetValue("Range", out var range) && range.StartsWith("bytes=") && !range.Contains(','))
        {
            var parts = range[6..].Split('-');
            bool ok;
            if (parts[0].Length == 0)
            {
                // "bytes=-500" asks for the last 500 bytes: on a 2,000-byte file, from is 1500 and
                // to stays 1999. A tail longer than the file starts at 0.
                ok = long.TryParse(parts[1], out var tail) && tail > 0;
                from = Math.Max(0, length - tail);
            }
            else
            {
                // "bytes=100-4999" on 2,000 bytes clamps to to 1999, and "bytes=100-" runs to the
                // end. A start at or past the length is unsatisfiable.
                ok = long.TryParse(parts[0], out from) && from < length;
                if (ok && parts[1].Length > 0) ok = long.TryParse(parts[1], out to) && to >= from;
                to = Math.Min(to, length - 1);
            }
            if (!ok)
            {
                // The 416 reply names the total length and has no body.
                Head(s, 416, type, 0, $"Content-Range: bytes */{length}\r\n");
                return;
            }
            status = 206;
        }
        // For 100 to 1999, count = 1999 - 100 + 1 = 1900.
        var count = length == 0 ? 0 : to - from + 1;
        Head(s, status, type, count, "Accept-Ranges: bytes\r\n"
            + (status == 206 ? $"Content-Range: bytes {from}-{to}/{length}\r\n" : ""));
        if (method == "HEAD") return;
        f.Position = from;
        var buf = new byte[64 * 1024];
        while (count > 0)
        {
            var n = f.Read(buf, 0, (int)Math.Min(buf.Length, count));
            // Stops if the file gives no more bytes.
            if (n <= 0) break;
            s.Write(buf, 0, n);
            count -= n;
        }
    }

    private static void NotFound(Stream s, string method) =>
        Answer(s, method, 404, "text/plain; charset=utf-8", Encoding.ASCII.GetBytes("Not found"));

    private static void Answer(Stream s, string method, int status, string type, byte[] body)
    {
        Head(s, status, type, body.Length, "");
        if (method != "HEAD") s.Write(body, 0, body.Length);
    }

    private static void Head(Stream s, int status, string type, long length, string extra)
    {
        // Any status not named here, which is SendFile's 416, gets Range Not Satisfiable.
        var reason = status switch
        {
            200 => "OK", 206 => "Partial Content", 404 => "Not Found", 405 => "Method Not Allowed",
            _ => "Range Not Satisfiable",
        };
        var head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: {type}\r\nContent-Length: {length}\r\n"
                 + "Cache-Control: no-cache\r\nConnection: close\r\n" + extra + "\r\n";
        var bytes = Encoding.ASCII.GetBytes(head);
        s.Write(bytes, 0, bytes.Length);
    }
}

/// <summary>
/// One WebSocket connection: text frames in and out, fragments joined, pings answered. Sends may
/// come from any thread and go out one at a time.
/// </summary>
internal sealed class WsConn
{
    private readonly TcpClient _client;
    private readonly Stream _stream;
    private readonly object _send = new();
    /// <summary>
    /// 0 while open, 1 after the first Close.
    /// </summary>
    private int _closed;

    public WsConn(TcpClient client, Stream stream, bool ownPage)
    {
        _client = client;
        _stream = stream;
        OwnPage = ownPage;
    }

    /// <summary>Which surface this is: app, desktop, widget …</summary>
    public string Surface { get; set; } = "unknown";
    /// <summary>True when the page that opened this is the interface's own.</summary>
    public bool OwnPage { get; }
    /// <summary>
    /// Gets each complete text message on the reading thread.
    /// </summary>
    public Action<string>? OnText;
    /// <summary>Once, when the connection ends for any reason.</summary>
    public Action? OnClosed;
    internal event Action? Closed;

    public void SendText(string text) => Send(0x1, Encoding.UTF8.GetBytes(text));

    internal void Run()
    {
        try
        {
            // Fragments collect here until a frame with FIN set arrives. opcode keeps the first
            // frame's type, because continuation frames carry 0.
            var message = new MemoryStream();
            var opcode = 0;
            while (true)
            {
                var (fin, op, payload) = ReadFrame(_stream);
                // Pongs and other opcodes are read and ignored.
                switch (op)
                {
                    case 0x0:
                    case 0x1:
                    case 0x2:
                        if (op != 0) { opcode = op; message.SetLength(0); }
                        message.Write(payload, 0, payload.Length);
                        // Only text messages reach OnText; a finished binary message is discarded.
                        if (fin && opcode == 0x1) OnText?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
                        if (fin) message.SetLength(0);
                        break;
                    case 0x8:
                        // The close is answered with the peer's own status code.
                        Send(0x8, payload.Take(2).ToArray());
                        Close();
                        return;
                    case 0x9:
                        // A ping gets a pong with the same payload.
                        Send(0xA, payload);
                        break;
                }
            }
        }
        catch { Close(); }
    }

    /// <summary>One frame: its FIN bit, opcode and unmasked payload.</summary>
    internal static (bool fin, int opcode, byte[] payload) ReadFrame(Stream s)
    {
        var h = ReadExactly(s, 2);
        bool fin = (h[0] & 0x80) != 0, masked = (h[1] & 0x80) != 0;
        long len = h[1] & 0x7F;
        // 126 means a 16-bit big-endian length follows and 127 a 64-bit one; bytes 01 00 after 126
        // give 256.
        if (len == 126) { var b = ReadExactly(s, 2); len = (b[0] << 8) | b[1]; }
        else if (len == 127) { var b = ReadExactly(s, 8); len = 0; foreach (var x in b) len = (len << 8) | x; }
        // The cap also keeps the int cast below in range.
        if (len > 64L * 1024 * 1024) throw new IOException("frame too large");
        var mask = masked ? ReadExactly(s, 4) : null;
        var payload = ReadExactly(s, (int)len);
        // Each payload byte is XORed with mask byte i mod 4.
        if (mask != null) for (var i = 0; i < payload.Length; i++) payload[i] ^= mask[i & 3];
        return (fin, h[0] & 0x0F, payload);
    }

    /// <summary>
    /// Read may return fewer bytes than asked, so this loops; an end of stream throws, which ends
    /// Run.
    /// </summary>
    private static byte[] ReadExactly(Stream s, int n)
    {
        var buf = new byte[n];
        for (var at = 0; at < n;)
        {
            var got = s.Read(buf, at, n - at);
            if (got <= 0) throw new EndOfStreamException();
            at += got;
        }
        return buf;
    }

    private void Send(int opcode, byte[] payload)
    {
        if (_closed != 0) return;
        // FIN is always set, so every outgoing frame is whole and unmasked.
        var head = new List<byte> { (byte)(0x80 | opcode) };
        // Length encoding follows ReadFrame: a 300-byte payload gives 126, 0x01, 0x2C.
        if (payload.Length < 126) head.Add((byte)payload.Length);
        else if (payload.Length <= 0xFFFF) { head.Add(126); head.Add((byte)(payload.Length >> 8)); head.Add((byte)payload.Length); }
        else
        {
            head.Add(127);
            for (var i = 7; i >= 0; i--) head.Add((byte)((long)payload.Length >> (8 * i)));
        }
        try
        {
            // Header and payload go out under one lock, so frames from different threads never
            // interleave.
            lock (_send)
            {
                _stream.Write(head.ToArray(), 0, head.Count);
                _stream.Write(payload, 0, payload.Length);
            }
        }
        catch { Close(); }
    }

    internal void Close()
    {
        // Only the first caller goes on, so the handlers run once even if reader and sender fail
        // together.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        try { _client.Close(); } catch { }
        // Closed runs first, so the server drops the connection before OnClosed runs; a failing
        // OnClosed is only logged.
        Closed?.Invoke();
        try { OnClosed?.Invoke(); } catch (Exception e) { Log.Write("ws close: " + e.Message); }
    }
}
