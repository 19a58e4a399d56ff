using System.Net.Sockets;
using System.Text;

namespace EdgeOS.Tests;

[Collection("engine")]
public class RelayTests
{
    public RelayTests(EngineHost host) { _ = host; }

    [Fact]
    public void ASurfaceGetsHelloAndASetReachesEverySurfaceAsConfig()
    {
        using var app = Surface.Connect("app");
        using var widget = Surface.Connect("widget");
        // Every newly connected surface gets a HELLO holding version, license, settings, edge and
        // system. The widget's HELLO is read here so that the CONFIG and STATE checks below start
        // after it.
        var hello = app.Next("HELLO");
        foreach (var k in new[] { "version", "license", "settings", "edge", "system" }) Assert.NotNull(hello[k]);
        widget.Next("HELLO");

        // REQUEST_STATE is answered with a fresh HELLO to the asker rather than with a separate
        // reply.
        app.Send(new JsonObject { ["type"] = "REQUEST_STATE" });
        Assert.NotNull(app.Next("HELLO")["settings"]);
        var unknown = app.Request("NO_SUCH");
        Assert.False((bool)unknown["ok"]!);
        Assert.Equal("Unknown message NO_SUCH", (string?)unknown["message"]);

        // The SET reply goes to the sender, and the patched settings reach the other surface as a
        // CONFIG message.
        var set = app.Request("SET", new JsonObject { ["patch"] = new JsonObject { ["modePolicy"] = "widget" } });
        Assert.True((bool)set["ok"]!);
        Assert.Equal("widget", (string?)widget.Next("CONFIG")["settings"]!["modePolicy"]);
        // Puts modePolicy back to auto so that later tests on the shared engine don't inherit
        // widget.
        app.Request("SET", new JsonObject { ["patch"] = new JsonObject { ["modePolicy"] = "auto" } });

        // A closed surface is counted out.
        Assert.Equal(1, (int)widget.Next("STATE")["edge"]!["widgetSurfaces"]!);
        using var desk = Surface.Connect("desktop");
        widget.Dispose();
        // A predicate is used because STATE messages sent before the close can still report one
        // widget surface. The test waits for the one that reports zero.
        Assert.Equal(0, (int)desk.Next(m => (string?)m["type"] == "STATE" && (int)m["edge"]!["widgetSurfaces"]! == 0)["edge"]!["widgetSurfaces"]!);
    }

    private static string Http(string path)
    {
        using var c = new TcpClient("127.0.0.1", 57140);
        var s = c.GetStream();
        var req = Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
        s.Write(req, 0, req.Length);
        // ReadToEnd returns only when the server closes the connection, so the whole response,
        // headers included, comes back as one string.
        return new StreamReader(s).ReadToEnd();
    }

    [Fact]
    public void FilesAreServedAndNoPathLeavesItsFolder()
    {
        Assert.StartsWith("HTTP/1.1 200", Http("/app/"));
        Assert.Contains("<title>EdgeOS</title>", Http("/app/"));
        // Plain .., percent-encoded dots, encoded slashes and encoded backslashes must all answer
        // 404, under both /app/ and /backgrounds/.
        foreach (var p in new[] { "/app/../../src/Engine.cs", "/app/%2e%2e/%2e%2e/src/Engine.cs", "/app/..%2f..%2fsrc%2fEngine.cs", "/backgrounds/..%5c..%5csettings.json" })
            Assert.StartsWith("HTTP/1.1 404", Http(p));
    }

    private static byte[] Frame(int opcode, bool fin, byte[] payload)
    {
        var mask = new byte[] { 1, 2, 3, 4 };
        // The first byte is the FIN bit 0x80 plus the opcode, and the second is the mask bit 0x80
        // plus the length, so payloads must stay under 126 bytes. Client frames are masked, with
        // each payload byte XORed with mask[i & 3].
        var f = new List<byte> { (byte)((fin ? 0x80 : 0) | opcode), (byte)(0x80 | payload.Length) };
        f.AddRange(mask);
        f.AddRange(payload.Select((b, i) => (byte)(b ^ mask[i & 3])));
        return f.ToArray();
    }

    [Fact]
    public void MaskedFragmentsAreJoinedPingsAnsweredAndACloseIsAnswered()
    {
        using var c = new TcpClient("127.0.0.1", 57140);
        var s = c.GetStream();
        var hs = Encoding.ASCII.GetBytes("GET /ws?surface=app HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
            + "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
        s.Write(hs, 0, hs.Length);
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
        // The server must derive the accept value from the request key by the WebSocket handshake
        // rule, and the HELLO must be the first frame after the handshake.
        Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", head.ToString());
        Assert.Contains("\"HELLO\"", Encoding.UTF8.GetString(EdgeOS.App.WsConn.ReadFrame(s).payload));

        var text = Encoding.UTF8.GetBytes("""{"type":"NOPE","req":"f1"}""");
        // Ten bytes of text go in a non-final text frame: 2 header bytes + 4 mask bytes + 10 = 16,
        // the count written. The ping is sent between the fragments and the continuation (opcode
        // 0) ends the message, so the server must answer the ping mid-message and still join both
        // halves.
        s.Write(Frame(0x1, false, text.Take(10).ToArray()), 0, 16);
        var ping = Frame(0x9, true, Encoding.ASCII.GetBytes("hi"));
        s.Write(ping, 0, ping.Length);
        var rest = Frame(0x0, true, text.Skip(10).ToArray());
        s.Write(rest, 0, rest.Length);

        var frames = new List<(bool fin, int opcode, byte[] payload)>();
        // Reads until the reply to req f1 arrives. The pong may come before it, so every frame is
        // kept and searched afterwards.
        while (!frames.Any(f => f.opcode == 0x1 && Encoding.UTF8.GetString(f.payload).Contains("\"f1\"")))
            frames.Add(EdgeOS.App.WsConn.ReadFrame(s));
        Assert.Contains(frames, f => f.opcode == 0xA && Encoding.ASCII.GetString(f.payload) == "hi");
        Assert.Contains("Unknown message NOPE", Encoding.UTF8.GetString(frames.Last().payload));

        var close = Frame(0x8, true, new byte[] { 0x03, 0xE8 });
        s.Write(close, 0, close.Length);
        (bool fin, int opcode, byte[] payload) reply;
        // Frames sent before the close reply are skipped. The reply must echo the close payload,
        // and then the server must end the stream, which ReadByte reports as -1.
        do reply = EdgeOS.App.WsConn.ReadFrame(s); while (reply.opcode != 0x8);
        Assert.Equal(new byte[] { 0x03, 0xE8 }, reply.payload);
        Assert.Equal(-1, s.ReadByte());
    }
}
