// Stand-in for the Stream Deck app's Virtual Stream Deck server (127.0.0.1:28198), a host program,
// kept plain and written from the client's side of the protocol: a plain hello carrying the public
// keys, then protobuf messages sealed with NaCl's crypto_box. A client key seen for the first time
// is asked to pair. The server knows one physical "Stream Deck +" and makes a virtual deck for each
// name it is asked to open. A deck has two pages of keys; a press is logged and moves that key's
// title, a page turn or a keypad resize sends the page again. Icons are pixels drawn here, BGRA,
// LZ4-compressed; cells a page does not use get blank icons, as the real server sends them.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using EdgeOS.App;
using K4os.Compression.LZ4;

namespace EdgeOS.Services;

internal static class StreamDeck
{
    public const int Port = 28198;

    private sealed class Deck
    {
        public string Id = "", Name = "";
        public int Cols = 4, Rows = 2, Page;
        public readonly Dictionary<(int page, int index), int> Presses = new();
    }

    private static readonly byte[] Secret = NaclBox.NewSecretKey();
    private static readonly ConcurrentDictionary<string, bool> Paired = new();
    private static readonly ConcurrentDictionary<string, Deck> Decks = new(new[]
    {
        KeyValuePair.Create("SDP-A1B2C3", new Deck { Id = "SDP-A1B2C3", Name = "Stream Deck +" }),
    });
    private static readonly string[][] Pages =
    {
        new[] { "Mic", "Camera", "Scene: Live", "Scene: BRB", "Clip", "Marker", "Timer", "Lights" },
        new[] { "Music", "Volume Up", "Volume Down", "Discord" },
    };

    public static void Map(WebApplication app) =>
        app.Map("/", async ctx =>
        {
            if (ctx.Connection.LocalPort != Port || !ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 404; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            try { await Session(ws); }
            catch (WebSocketException) { }
        });

    private static async Task Session(WebSocket ws)
    {
        var hello = Pb.Read(await Receive(ws) ?? throw new WebSocketException("no hello"));
        var clientKey = Pb.Read(hello.Field(1)!).Bytes(1)!;
        var id = Convert.ToBase64String(clientKey);
        var key = NaclBox.Beforenm(clientKey, Secret);
        var pairing = !Paired.ContainsKey(id);
        await ws.SendAsync(new Pb().Msg(10, h => h.Bytes(5, NaclBox.PublicKey(Secret)).VInt(6, pairing ? 1UL : 0)).ToArray(),
            WebSocketMessageType.Binary, true, CancellationToken.None);
        Deck? deck = null;
        async Task Send(int field, Action<Pb> build) =>
            await ws.SendAsync(NaclBox.Seal(new Pb().Msg(field, build).ToArray(), key), WebSocketMessageType.Binary, true, CancellationToken.None);

        while (await Receive(ws) is { } frame)
        {
            if (NaclBox.Open(frame, key) is not { } plain) continue;
            var msg = Pb.Read(plain);
            if (msg.Has(2))
            {
                Paired[id] = true;
                Console.WriteLine("stream deck: paired " + id[..8]);
                await Send(2, _ => { });
            }
            else if (pairing && !Paired.ContainsKey(id))
                await Send(1, e => e.VInt(2, 401).Str(3, "This client is not paired."));
            else if (msg.Has(100))
            {
                // A busy Stream Deck can be slow with its list: EDGEOS_DECK_LIST_DELAY holds it back, in ms.
                await Task.Delay(int.TryParse(Environment.GetEnvironmentVariable("EDGEOS_DECK_LIST_DELAY"), out var ms) ? ms : 0);
                await Send(20, l => { foreach (var d in Decks.Values) l.Msg(1, x => x.Str(1, d.Id).Str(2, d.Name)); });
            }
            else if (msg.Has(10) || msg.Has(11))
            {
                var open = Pb.Read(msg.Field(10) ?? msg.Field(11)!);
                var wanted = open.Str(2);
                deck = msg.Has(11) ? Decks.GetValueOrDefault(wanted)
                    : Decks.Values.FirstOrDefault(d => d.Name == wanted)
                      ?? Decks.GetOrAdd($"VSD-{Decks.Count:D4}", i => new Deck { Id = i, Name = wanted });
                if (deck == null) { await Send(1, e => e.VInt(2, 404).Str(3, "No such device.")); continue; }
                var grid = Pb.Read(Pb.Read(open.Field(3) ?? Array.Empty<byte>()).Field(6) ?? Array.Empty<byte>());
                if (grid.VInt(1) > 0) (deck.Cols, deck.Rows) = ((int)grid.VInt(1), (int)grid.VInt(2));
                var opened = deck;
                Console.WriteLine($"stream deck: opened {opened.Name} ({opened.Id}) {opened.Cols}x{opened.Rows}");
                await Send(21, r => r.Msg(2, d => d.Str(1, opened.Id).Str(2, opened.Name)));
                await SendPage(deck, Send);
            }
            else if (deck == null) await Send(1, e => e.VInt(2, 400).Str(3, "Open a device first."));
            else if (msg.Has(20))
            {
                var press = Pb.Read(msg.Field(20)!);
                int index = (int)press.VInt(1);
                if (press.VInt(2) != 1 || index >= Keys(deck).Length) continue;
                Console.WriteLine($"stream deck: {deck.Name} page {deck.Page} key {index} pressed");
                var k = (deck.Page, index);
                deck.Presses[k] = deck.Presses.GetValueOrDefault(k) + 1;
                await Send(31, u => u.Msg(2, x => KeyOf(deck, index, x)));
            }
            else if (msg.Has(21) || msg.Has(22) || msg.Has(23))
            {
                deck.Page = msg.Has(23) ? (int)Pb.Read(msg.Field(23)!).VInt(1)
                    : (deck.Page + (msg.Has(21) ? 1 : Pages.Length - 1)) % Pages.Length;
                deck.Page = Math.Clamp(deck.Page, 0, Pages.Length - 1);
                await SendPage(deck, Send);
            }
            else if (msg.Has(30))
            {
                var grid = Pb.Read(Pb.Read(msg.Field(30)!).Field(4) ?? Array.Empty<byte>());
                (deck.Cols, deck.Rows) = ((int)Math.Max(1, grid.VInt(1)), (int)Math.Max(1, grid.VInt(2)));
                await SendPage(deck, Send);
            }
        }
    }

    private static string[] Keys(Deck d) => Pages[d.Page].Take(d.Cols * d.Rows).ToArray();

    private static void KeyOf(Deck d, int index, Pb k)
    {
        var name = Pages[d.Page][index];
        var n = d.Presses.GetValueOrDefault((d.Page, index));
        k.VInt(1, (ulong)index).Str(2, n == 0 ? name : $"{name} ×{n}").Str(3, name).Str(4, index < 4 ? "Streaming" : "System");
    }

    /// <summary>The page's keys, then an icon for every cell: drawn for a key, blank for the rest.</summary>
    private static async Task SendPage(Deck d, Func<int, Action<Pb>, Task> send)
    {
        var keys = Keys(d);
        await send(30, c =>
        {
            c.VInt(2, (ulong)Pages.Length).VInt(3, (ulong)d.Page);
            for (var i = 0; i < keys.Length; i++) { var at = i; c.Msg(4, k => KeyOf(d, at, k)); }
        });
        for (var i = 0; i < d.Cols * d.Rows; i++)
        {
            var pixels = Icon(i < keys.Length ? d.Page * 8 + i : -1);
            var index = i;
            await send(40, ic => ic.VInt(1, (ulong)index).Msg(2, img => img.VInt(1, 2).Msg(3, s => s.VInt(1, 120).VInt(2, 120)).Bytes(5, pixels)));
        }
    }

    /// <summary>A 120x120 BGRA icon, LZ4-compressed: a coloured tile with a light ring, or all black.</summary>
    private static byte[] Icon(int seed)
    {
        var px = new byte[120 * 120 * 4];
        if (seed >= 0)
        {
            var hue = seed * 47 % 360;
            var (r, g, b) = Hsv(hue);
            for (int y = 0; y < 120; y++)
                for (int x = 0; x < 120; x++)
                {
                    var dist = Math.Sqrt((x - 60) * (x - 60) + (y - 60) * (y - 60));
                    var ring = dist is > 30 and < 38;
                    var o = (y * 120 + x) * 4;
                    px[o] = ring ? (byte)240 : b; px[o + 1] = ring ? (byte)240 : g; px[o + 2] = ring ? (byte)240 : r; px[o + 3] = 255;
                }
        }
        else for (int o = 3; o < px.Length; o += 4) px[o] = 255;
        var packed = new byte[LZ4Codec.MaximumOutputSize(px.Length)];
        return packed[..LZ4Codec.Encode(px, packed)];
    }

    private static (byte, byte, byte) Hsv(int hue)
    {
        double h = hue / 60.0, x = 1 - Math.Abs(h % 2 - 1);
        var (r, g, b) = (int)h switch { 0 => (1.0, x, 0.0), 1 => (x, 1.0, 0.0), 2 => (0.0, 1.0, x), 3 => (0.0, x, 1.0), 4 => (x, 0.0, 1.0), _ => (1.0, 0.0, x) };
        return ((byte)(60 + r * 180), (byte)(60 + g * 180), (byte)(60 + b * 180));
    }

    private static async Task<byte[]?> Receive(WebSocket ws)
    {
        var buf = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) return ms.ToArray();
        }
    }
}
