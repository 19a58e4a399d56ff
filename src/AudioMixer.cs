using System.Diagnostics;
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;

namespace EdgeOS.App;

/// <summary>The PC's audio: output and input devices and the apps playing, their volume and mute.</summary>
internal sealed class AudioMixer
{
    public event Action<JsonNode>? Changed;
    public event Action<string, string>? IconReady;

    private sealed record Session(AudioSessionControl Control, string Id, string App, string Path, string Icon);

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _icons = new();
    private MMDeviceEnumerator? _enumerator;
    private List<MMDevice> _devices = new();
    private List<Session> _sessions = new();
    private string _defaultOut = "", _defaultIn = "";
    private string _published = "";
    private volatile bool _running;

    public JsonNode Snapshot { get; private set; } = new JsonObject { ["devices"] = new JsonArray(), ["sessions"] = new JsonArray() };

    public IEnumerable<KeyValuePair<string, string>> Icons { get { lock (_icons) return _icons.ToArray(); } }

    /// <summary>Meters a few times a second while a surface is live. Devices and apps come and go
    /// without telling, so the endpoints and sessions are read again every two seconds.</summary>
    public void Start(Func<bool> live)
    {
        _running = true;
        new Thread(() =>
        {
            for (var n = 0; _running; n++)
            {
                try
                {
                    if (live())
                    {
                        if (n % 8 == 0) Refresh();
                        Publish(false);
                    }
                }
                catch (Exception e) { Log.Write("audio: " + e.Message); n = -1; }
                Thread.Sleep(250);
            }
        }) { IsBackground = true, Name = "audio meters" }.Start();
    }

    public void Stop()
    {
        _running = false;
        lock (_gate) Release();
    }

    /// <summary>One settle tick: read everything again and publish it, changed or not.</summary>
    public void Sample()
    {
        try { Refresh(); Publish(true); }
        catch (Exception e) { Log.Write("audio: " + e.Message); }
    }

    /// <summary>A device's or an app's volume (0–100) and mute ("true", "false", "toggle"; "" leaves it).</summary>
    public (bool ok, string message) Set(string id, double? volume, string mute)
    {
        try
        {
            lock (_gate)
            {
                // A surface may ask before anything has been read, or just after a device came.
                if (!_devices.Any(d => d.ID == id) && !_sessions.Any(s => s.Id == id)) Refresh();
                float? level = volume is { } v ? (float)(Math.Clamp(v, 0d, 100d) / 100d) : null;
                if (_devices.FirstOrDefault(d => d.ID == id) is { } device)
                {
                    var ep = device.AudioEndpointVolume;
                    if (level is { } l) ep.MasterVolumeLevelScalar = l;
                    ep.Mute = Muted(ep.Mute, mute);
                }
                else if (_sessions.FirstOrDefault(s => s.Id == id) is { } session)
                {
                    var sv = session.Control.SimpleAudioVolume;
                    if (level is { } l) sv.Volume = l;
                    sv.Mute = Muted(sv.Mute, mute);
                }
                else return (false, "That audio device or app is gone. It may have been unplugged or closed.");
            }
            Publish(true);
            return (true, "");
        }
        catch (Exception e)
        {
            Log.Write("audio set: " + e.Message);
            return (false, "Windows did not take the change: " + e.Message);
        }
    }

    private static bool Muted(bool now, string mute) => mute switch { "true" => true, "false" => false, "toggle" => !now, _ => now };

    private void Refresh()
    {
        lock (_gate)
        {
            _enumerator ??= new MMDeviceEnumerator();
            Release();
            _defaultOut = DefaultId(DataFlow.Render);
            _defaultIn = DefaultId(DataFlow.Capture);
            _devices = _enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active).ToList();
            // The mixer shows the apps of the output everything plays to by default.
            var output = _devices.FirstOrDefault(d => d.ID == _defaultOut);
            if (output == null) return;
            var manager = output.AudioSessionManager;
            manager.RefreshSessions();
            var all = manager.Sessions;
            for (var i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c.State == AudioSessionState.AudioSessionStateExpired) continue;
                string app = "System sounds", path = "";
                if (!c.IsSystemSoundsSession)
                {
                    try
                    {
                        using var p = Process.GetProcessById((int)c.GetProcessID);
                        path = ProfileAutomation.PathOf(p);
                        app = ProfileAutomation.LabelFor(path, p.ProcessName);
                    }
                    catch { continue; }     // its process has ended
                }
                _sessions.Add(new Session(c, c.GetSessionInstanceIdentifier, app, path, IconKey(path)));
            }
        }
    }

    private string DefaultId(DataFlow flow)
    {
        try { using var d = _enumerator!.GetDefaultAudioEndpoint(flow, Role.Multimedia); return d.ID; }
        catch { return ""; }    // no such device at all
    }

    /// <summary>One icon per program, found once; the surfaces get it by key.</summary>
    private string IconKey(string path)
    {
        if (path.Length == 0) return "";
        var key = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        lock (_icons) if (_icons.ContainsKey(key)) return key;
        var uri = ProfileAutomation.IconFor(path);
        if (uri.Length == 0) return "";
        lock (_icons) _icons[key] = uri;
        IconReady?.Invoke(key, uri);
        return key;
    }

    private void Release()
    {
        foreach (var d in _devices) try { d.Dispose(); } catch { }
        foreach (var s in _sessions) try { s.Control.Dispose(); } catch { }
        _devices = new();
        _sessions = new();
    }

    private void Publish(bool always)
    {
        JsonObject snap;
        lock (_gate)
        {
            snap = new JsonObject
            {
                ["devices"] = new JsonArray(_devices.Select(d =>
                {
                    var ep = d.AudioEndpointVolume;
                    return (JsonNode)new JsonObject
                    {
                        ["id"] = d.ID, ["name"] = d.FriendlyName,
                        ["kind"] = d.DataFlow == DataFlow.Capture ? "input" : "output",
                        ["default"] = d.ID == _defaultOut || d.ID == _defaultIn,
                        ["volume"] = (int)Math.Round(ep.MasterVolumeLevelScalar * 100), ["muted"] = ep.Mute,
                        ["peak"] = Math.Round(d.AudioMeterInformation.MasterPeakValue, 2),
                    };
                }).ToArray()),
                ["sessions"] = new JsonArray(_sessions.Select(s =>
                {
                    var sv = s.Control.SimpleAudioVolume;
                    return (JsonNode)new JsonObject
                    {
                        ["id"] = s.Id, ["app"] = s.App, ["path"] = s.Path,
                        ["volume"] = (int)Math.Round(sv.Volume * 100), ["muted"] = sv.Mute,
                        ["peak"] = Math.Round(s.Control.AudioMeterInformation.MasterPeakValue, 2),
                        ["icon"] = s.Icon,
                    };
                }).ToArray()),
            };
        }
        Snapshot = snap;
        var text = snap.ToJsonString();
        // Meters that sit still are not sent again.
        if (!always && text == _published) return;
        _published = text;
        Changed?.Invoke(snap);
    }
}
