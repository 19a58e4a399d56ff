// Stand-ins for the servers EdgeOS talks to, which are not reachable from here: the widget
// marketplace's catalog, MET Norway's forecast and Nominatim, the licence service, Twitch, and the
// Stream Deck app's Virtual Stream Deck server (on its own fixed port, 28198). One program, listening on
// 127.0.0.1 only, on the port given as the first argument (57150 when none is given), and with https
// on the port ten above it (Certificate.cs).
// stubs/start runs it and points EdgeOS's settings at it.
using EdgeOS.Services;

var port = args.Length > 0 ? int.Parse(args[0]) : 57150;
Marketplace.HttpsPort = port + 10;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(System.Net.IPAddress.Loopback, port);
    k.Listen(System.Net.IPAddress.Loopback, Marketplace.HttpsPort, o => o.UseHttps(Certificate.Load()));
    k.Listen(System.Net.IPAddress.Loopback, StreamDeck.Port);
});
var app = builder.Build();
Marketplace.Map(app);
Weather.Map(app);
License.Map(app);
Twitch.Map(app);
StreamDeck.Map(app);
app.Start();
Console.WriteLine($"EdgeOS stand-in services on http://127.0.0.1:{port}/");
app.WaitForShutdown();
