using System.Net.WebSockets;
using System.Text;
using EdgeOS.App;

namespace EdgeOS.Tests;

/// <summary>One engine for the tests that need it, started as Program starts it: a Windows Forms
/// message loop for its windows, then Engine.Start on the fixed port.</summary>
public sealed class EngineHost : IDisposable
{
    internal readonly Engine Engine;
    internal SynchronizationContext Ui = null!;

    /// <summary>The stand-in servers, as stubs/start runs them, on a port of the tests' own.</summary>
    internal const string Services = "http://127.0.0.1:57151/";
    private System.Diagnostics.Process? _services;
    internal static readonly StringBuilder ServicesSaid = new();

    public EngineHost()
    {
        // A running EdgeOS would answer in the tests' place.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, Engine.Port);
        try { probe.Start(); } catch (System.Net.Sockets.SocketException) { throw new InvalidOperationException($"Port {Engine.Port} is busy: stop the running EdgeOS first."); }
        probe.Stop();
        StartServices();
        Environment.SetEnvironmentVariable("EDGEOS_MARKETPLACE", Services + "marketplace");
        Environment.SetEnvironmentVariable("EDGEOS_WEATHER", Services + "weather/compact");
        Environment.SetEnvironmentVariable("EDGEOS_NOMINATIM", Services + "nominatim/");
        Environment.SetEnvironmentVariable("EDGEOS_LICENSE_SERVER", Services + "license");
        Environment.SetEnvironmentVariable("EDGEOS_TWITCH_ID", Services + "twitch/oauth2/");
        Environment.SetEnvironmentVariable("EDGEOS_TWITCH_API", Services + "twitch/helix/");
        Environment.SetEnvironmentVariable("EDGEOS_TWITCH_EVENTSUB", Services.Replace("http:", "ws:") + "twitch/eventsub");
        // The host programs' installs, registered as stubs/start registers them. Mono keeps the
        // home it started with for the registry, so the setup writes there.
        var setup = new System.Diagnostics.ProcessStartInfo("sh", $"\"{Path.Combine(TestEnv.Root, "stubs/hosts/setup")}\"") { UseShellExecute = false };
        setup.EnvironmentVariables["HOME"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        System.Diagnostics.Process.Start(setup)!.WaitForExit();
        Log.Init();
        Settings.Load();
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(Ui);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        // It starts as on a PC where the panel is not plugged in yet, and then it is.
        PanelTests.World("monitor DEL40F2 0 0 1920 1080 primary");
        Engine = new Engine(Ui);
        Engine.Start();
        SpinWait.SpinUntil(() => Engine.Edge.Detail != "starting", 15000);
        PanelTests.World(null);
    }

    /// <summary>Starts the stand-in servers, or stops them and starts them again.</summary>
    internal void StartServices()
    {
        if (_services != null) { _services.Kill(); _services.WaitForExit(); }
        _services = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet",
            $"\"{Path.Combine(TestEnv.Root, "stubs/Services/bin/Debug/net10.0/Services.dll")}\" 57151") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = _services.StandardOutput;
        output.ReadLine();                                   // it says so once it listens
        // What the stand-ins report after that (a deck's presses, …) is kept for the tests to read.
        Task.Run(() => { for (string? l; (l = output.ReadLine()) != null;) lock (ServicesSaid) ServicesSaid.AppendLine(l); });
    }

    /// <summary>Runs on the UI thread and hands back what it gives.</summary>
    internal T OnUi<T>(Func<T> f)
    {
        var tcs = new TaskCompletionSource<T>();
        Ui.Post(_ => { try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); } }, null);
        return tcs.Task.Result;
    }

    public void Dispose()
    {
        try { _services?.Kill(); } catch { }
        Engine.Stop();
        Ui.Post(_ => Application.ExitThread(), null);
    }
}

[CollectionDefinition("engine")]
public class EngineCollection : ICollectionFixture<EngineHost> { }

/// <summary>A surface as the web interface is one: a WebSocket to the engine, messages in and out.</summary>
public sealed class Surface : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly List<JsonObject> _pending = new();
    private int _req;

    public static Surface Connect(string surface, string origin = "http://127.0.0.1:57140")
    {
        var s = new Surface();
        s._ws.Options.SetRequestHeader("Origin", origin);
        s._ws.ConnectAsync(new Uri("ws://127.0.0.1:57140/ws?surface=" + surface), CancellationToken.None).Wait(10000);
        _ = s.Receive();
        return s;
    }

    private async Task Receive()
    {
        var buf = new byte[1 << 16];
        var ms = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var m = (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(ms.ToArray()))!;
                ms.SetLength(0);
                lock (_pending) { _pending.Add(m); Monitor.PulseAll(_pending); }
            }
        }
        catch { }
    }

    public void Send(JsonObject m) =>
        _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(m.ToJsonString())), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

    /// <summary>The first message, from now on or already waiting, that matches; those before it
    /// are dropped unless <paramref name="keepEarlier"/>.</summary>
    public JsonObject Next(Func<JsonObject, bool> match, int timeoutMs = 15000, bool keepEarlier = false)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (_pending)
            while (true)
            {
                var i = _pending.FindIndex(m => match(m));
                if (i >= 0) { var m = _pending[i]; _pending.RemoveRange(keepEarlier ? i : 0, keepEarlier ? 1 : i + 1); return m; }
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new TimeoutException("No such message came.");
                Monitor.Wait(_pending, left);
            }
    }

    public JsonObject Next(string type, int timeoutMs = 15000) => Next(m => (string?)m["type"] == type, timeoutMs);

    /// <summary>Sends a message with a request id and answers its RESULT.</summary>
    public JsonObject Request(string type, JsonObject? body = null, int timeoutMs = 15000)
    {
        var req = "t" + Interlocked.Increment(ref _req);
        var m = body ?? new JsonObject();
        m["type"] = type;
        m["req"] = req;
        Send(m);
        // A broadcast the request caused may come before its RESULT: it stays for the next Next.
        return Next(x => (string?)x["type"] == "RESULT" && (string?)x["req"] == req, timeoutMs, keepEarlier: true);
    }

    public JsonObject Command(string cmd, JsonObject? body = null)
    {
        var m = body ?? new JsonObject();
        m["cmd"] = cmd;
        return Request("COMMAND", m);
    }

    public void Dispose()
    {
        try { _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000); } catch { }
        _ws.Dispose();
    }
}
