using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// Everything the browser UI talks to. One WebSocket server; the app window, the
/// desktop window and the panel widget all connect to it.
/// </summary>
internal sealed class Engine
{
    public const int Port = 57140;

    public string WebRoot { get; }
    public event Action? EdgeChanged;

    public EdgeStatus Edge { get; private set; } = new(null, EdgeMode.NotFound, false, "starting");
    public LicenseInfo License { get; private set; } = Licensing.Free("");
    public event Action? LicenseChanged;

    public string PerfState => _perf.State;

    private readonly SystemStats _stats = new();
    private readonly MediaWatcher _media = new();
    private readonly AudioMixer _audio = new();
    private readonly PcControls _pc = new();
    private readonly VirtualDeckManager _decks = new();
    private readonly ProfileAutomation _automation = new();
    private readonly PerformanceGovernor _perf = new();
    private JsonObject _perfCfg = new();

    public readonly Updater Updates = new();

    private readonly TwitchService _twitch = new();
    /// <summary>Weather & Forecast: one service all Edge surfaces share.</summary>
    private readonly WeatherService _weather = new();

    private readonly List<WsConn> _conns = new();
    private readonly SynchronizationContext _ui;
    private DesktopWindow? _desktop;
    private WsServer? _server;
    private System.Threading.Timer? _tick;
    private int _ticks;
    private bool _sampling;

    public Action? OpenAppWindow;
    public Action? QuitApp;
    private Native.RECT _placed;

    public Engine(SynchronizationContext ui)
    {
        _ui = ui;
        WebRoot = FindWebRoot();
        _perfCfg = PerfSettings();

        Settings.Changed += () =>
        {
            _perfCfg = PerfSettings();
            ReevaluateDesktop();
            ConfigureDeckFromSettings();
            Broadcast(ConfigMessage());
        };
        _media.ThumbChanged += (key, uri) =>
            Broadcast(new JsonObject { ["type"] = "MEDIA_THUMB", ["key"] = key, ["dataUri"] = uri });
        _audio.Changed += snap =>
            // Sent only to surfaces that are live right now.
            Broadcast(new JsonObject { ["type"] = "AUDIO", ["audio"] = snap.DeepClone() }, LiveTo);
        // Slower than the meters — these only arrive when the layout settles or a circle
        // is opened for the first time.
        _audio.IconReady += (key, uri) =>
            Broadcast(new JsonObject { ["type"] = "AUDIO_ICON", ["key"] = key, ["dataUri"] = uri });
        _decks.DeckChanged += target =>
            Broadcast(new JsonObject { ["type"] = "DECK", ["target"] = target, ["deck"] = _decks.Snapshot(target) });
        _decks.IconReady += (target, index, uri) =>
            Broadcast(new JsonObject { ["type"] = "DECK_ICON", ["target"] = target, ["index"] = index, ["dataUri"] = uri });
        _decks.DevicesChanged += () =>
            Broadcast(new JsonObject { ["type"] = "DECK_DEVICES", ["devices"] = _decks.Devices() });
        Updates.Changed += () =>
            Broadcast(new JsonObject { ["type"] = "UPDATE", ["update"] = Updates.ToJson() });
        // Twitch events go out to every surface so two places never drift apart.
        _twitch.Send += m => Broadcast(m);
        _weather.Send += m => Broadcast(m);
        WebTileHost.AudioChanged += m => Broadcast(m, (WsConn c) => c.Surface == "desktop");
    }

    private void ConfigureDeckFromSettings()
    {
        var enabled = (Settings.Snapshot()["virtualDeck"] as JsonObject)?["enabled"]?.GetValue<bool>() ?? false;
        _decks.SetEnabled(enabled && IsPro);
    }

    private bool IsPro => License.Tier == Tier.Pro;

    /// <summary>What to refuse to a free install, and the message that says so.</summary>
    private static string? PremiumLocked(string type, JsonObject msg)
    {
        var cmd = type == "COMMAND" ? msg["cmd"]?.GetValue<string>() ?? "" : "";
        if (type.StartsWith("OBS_") || type.StartsWith("TWITCH_")) return "Streaming widgets are part of EdgeOS Premium.";
        if (type.StartsWith("STEAM_")) return "The Steam Launcher is part of EdgeOS Premium.";
        if (type == "WE_APPLY" || cmd.StartsWith("we.")) return "Integrations are part of EdgeOS Premium.";
        if (cmd.StartsWith("deck.")) return "The Virtual Stream Deck is part of EdgeOS Premium.";
        if (type == "MARKETPLACE") return "Marketplace widgets are part of EdgeOS Premium.";
        if (type == "SAVE_PROFILE" && msg["profile"]?["id"]?.GetValue<string>() != "default")
            return "More profiles are part of EdgeOS Premium.";
        if (type == "SET" && msg["patch"] is JsonObject patch
            && patch.TryGetPropertyValue("activeProfile", out var active)
            && active?.GetValue<string>() != "default")
            return "More profiles are part of EdgeOS Premium.";
        return null;
    }

    /// <summary>A free install goes back to Default if it had switched to another profile.</summary>
    private void EnforceTier()
    {
        if (IsPro) return;
        if (Settings.ActiveProfile != "default") Settings.Set("activeProfile", "default");
    }

    public void Start()
    {
        // First thing, before anything else can fail. If the process died without
        // letting go the last time, the taskbar is still shortened with no window left.
        EdgeTaskbar.RestoreAfterCrash();
        License = Licensing.Check(Settings.LicenseKey, Settings.LicenseToken);
        _ = LicenseCheckIns();
        CustomWidgets.Can = f => Features.All.Any(x => x.Id == f && x.Tier <= License.Tier);
        EnforceTier();
        LicenseChanged += () => { EnforceTier(); ConfigureDeckFromSettings(); };

        _server = WsServer.TryStart(Port, WebRoot, OnConnect);
        if (_server == null)
            Log.Write($"Port {Port} is busy — another EdgeOS? UI and widget will not connect.");
        else
            Log.Write($"Serving {WebRoot} and the relay on 127.0.0.1:{Port}");

        _tick = new System.Threading.Timer(_ => Tick(), null, 0, 1000);
        _audio.Start(() =>
        {
            lock (_conns) return _conns.Any(LiveTo);
        });

        if (!NaclBox.SelfTest())
            Log.Write("WARNING: NaclBox self-test failed — the Virtual Stream Deck will not work.");

        ConfigureDeckFromSettings();
        Updates.Start();
        _twitch.Start();
        _weather.Start();
    }

    public void Stop()
    {
        _tick?.Dispose();
        _audio.Stop();
        _pc.Stop();
        _decks.Stop();
        Updates.Stop();
        _twitch.Stop();
        _weather.Stop();
        _server?.Stop();
        EdgeTaskbar.Restore();
        _ui.Post(_ => { _desktop?.Close(); _desktop = null; }, null);
    }

    // ------------------------ sampling ------------------------

    private async void Tick()
    {
        if (_sampling) return;
        _sampling = true;
        try
        {
            _ticks++;
            var cfg = _perfCfg;
            var due = _ticks % Math.Clamp(Num(cfg["rate"]), 1, 10) == 0;
            bool live;
            lock (_conns) live = _conns.Any(LiveTo);

            // The window may be asleep, but Edge Mode's usage bar still runs.
            if ((live && due) || (cfg["usage"]?["enabled"]?.GetValue<bool>() ?? false))
                _stats.Sample();

            if (live && due) await _media.SampleAsync();
            if (live && due) _pc.Sample();
            if (_ticks % 2 == 0) Detect();
            if (_ticks % 2 == 0) RunAutomation();
            if (_ticks % 2 == 0) KeepTaskbar();

            bool changed;
            lock (_perf) changed = _perf.Evaluate(cfg, _stats, Edge.Display?.Bounds);
            if (changed) ApplyPerf();

            // Process handles are not refreshed every second — the cache is purged here.
            if (_ticks % 60 == 0) EdgeDetector.ForgetProcessCache();

            if (live && due) Broadcast(StateMessage(), LiveTo);
        }
        catch (Exception e) { Log.Write("tick: " + e.Message); }
        finally { _sampling = false; }
    }

    /// <summary>
    /// Performance covers the panel too, which has no app window. The dashboard
    /// widgets read this back out of Settings instead.
    /// </summary>
    private static JsonObject PerfSettings()
        => Settings.Snapshot()["performance"] as JsonObject ?? new JsonObject();

    private bool SleepApp => _perfCfg["sleepApp"]?.GetValue<bool>() ?? true;

    /// <summary>
    /// Who should keep receiving numbers. The desktop and panel surfaces live as long
    /// as the wallpaper does. The app window is different: it is a window, and a
    /// window nobody can see has no business streaming numbers.
    /// </summary>
    private bool LiveTo(WsConn c)
        => c.Surface == "app" ? _appVisible || !SleepApp : _perf.State == "run";

    private volatile bool _appVisible;

    /// <summary>The window being hidden or restored is a signal, not a question — but a
    /// cheap one, so the page has something better than guesswork to rest on.</summary>
    public void SetAppVisible(bool on)
    {
        if (_appVisible == on) return;
        _appVisible = on;
        if (on) Broadcast(StateMessage(), (WsConn c) => c.Surface == "app");
    }

    /// <summary>Whether an unseen window should go quiet at all. The tray and taskbar
    /// both need to know, and neither links the other.</summary>
    public bool RestAppWindow => SleepApp;

    /// <summary>Commands and wake-ups update the shared state under the same lock as
    /// the sampler's evaluation.</summary>
    public void PerfCommand(string manual)
    {
        bool changed;
        lock (_perf) { _perf.SetManual(manual); changed = _perf.Evaluate(_perfCfg, _stats, Edge.Display?.Bounds); }
        if (changed) ApplyPerf();
    }

    /// <summary>A widget waking for a moment. Anything already awake is left alone:
    /// re-arming the timer has to mean "still someone here", not "nobody saw it go".</summary>
    public void PerfWake()
    {
        bool changed;
        lock (_perf)
        {
            if (!_perf.Wake(30)) return;
            changed = _perf.Evaluate(_perfCfg, _stats, Edge.Display?.Bounds);
        }
        if (changed) ApplyPerf();
    }

    private void ApplyPerf()
    {
        var state = _perf.State;
        Log.Write("Performance: " + state + (_perf.Reason.Length > 0 ? " (" + _perf.Reason + ")" : ""));
        Broadcast(new JsonObject { ["type"] = "PERF", ["perf"] = _perf.ToJson() });
        ReevaluateDesktop();

        // Coming back is a real source switch — nothing else was publishing while asleep.
        if (state == "run") ThreadPool.QueueUserWorkItem(_ => _audio.Sample());

        // Once a background has been animating its own pixels, releasing its memory
        // is the one thing that actually brings it back. Done after it has been hidden
        // a few seconds, never while something is paused and still on screen.
        if (state == "stop") _ = Task.Run(async () =>
        {
            await Task.Delay(3000);
            if (_perf.State == "stop") Usage.Trim(await ViewPids());
        });
    }

    private Task<int[]> ViewPids()
    {
        var tcs = new TaskCompletionSource<int[]>();
        _ui.Post(_ =>
        {
            try { tcs.TrySetResult(WebView.ProcessIds()); } catch { tcs.TrySetResult(Array.Empty<int>()); }
        }, null);
        return tcs.Task;
    }

    private bool _detected;   // the first detection always counts as a change from "starting"

    private void Detect()
    {
        var now = EdgeDetector.Detect();
        if (_detected && now.SameAs(Edge)) return;
        _detected = true;

        Log.Write($"EDGE: {now.Mode} — {now.Detail}" + (now.Display == null ? "" : $" [{now.Display.Bounds}]"));
        Edge = now;
        EdgeChanged?.Invoke();
        ReevaluateDesktop();
    }

    /// <summary>
    /// Engine-only profile switching. Automation never writes activeProfile, so a
    /// manual choice survives until the watched app's state actually changes.
    /// </summary>
    private void RunAutomation()
    {
        var want = _automation.Evaluate(License.Tier);
        if (want == null || want.Length == 0 || want == Settings.ActiveProfile) return;
        var profiles = (Settings.Snapshot()["profiles"] as JsonArray)?
            .Select(p => p?["id"]?.GetValue<string>()).ToList();
        if (profiles == null || !profiles.Contains(want)) return;
        Log.Write("Automation: switching to profile " + want
            + (_automation.Foreground.Length > 0 ? " (front: " + _automation.Foreground + ")" : ""));
        Settings.Set("activeProfile", want);
    }

    /// <summary>
    /// The Desktop Mode window on the Edge panel: open while the mode policy (or, on
    /// "auto", the detected mode) asks for it and performance is not stopped.
    /// </summary>
    private void ReevaluateDesktop()
    {
        var policy = Settings.ModePolicy;
        var perf = _perf.State;
        var want = Edge.Display != null && perf != "stop" && (policy == "desktop"
                                      || (policy == "auto" && Edge.Mode == EdgeMode.Desktop));
        var bounds = Edge.Display?.Bounds ?? default;
        var bar = Settings.TaskbarMode;
        var area = Edge.Display is { } d ? EdgeTaskbar.Area(d, bar) : bounds;

        _ui.Post(_ =>
        {
            try
            {
                if (want)
                {
                    var created = false;
                    if (_desktop == null || _desktop.IsDisposed)
                    {
                        _desktop = new DesktopWindow(
                            $"http://127.0.0.1:{Port}/dashboard/?mode=desktop&surface=desktop");
                        _desktop.FormClosed += (_, _) => { _desktop = null; EdgeTaskbar.Restore(); };
                        _desktop.Woken = () => ThreadPool.QueueUserWorkItem(_ => PerfWake());
                        created = true;
                        // A wallpaper picked while there was no window goes out now.
                        ThreadPool.QueueUserWorkItem(_ => SendPendingWallpaper());
                    }
                    _desktop.SetSeeThrough(LiveWallpaper());
                    _desktop.PlaceOn(area);
                    _placed = area;
                    EdgeTaskbar.Keep(bounds, bar == "hide");
                    // Once the page exists, only flipping the animation on or off matters.
                    if (!created) _desktop.Freeze(perf == "pause");
                }
                else if (_desktop != null)
                {
                    _desktop.Close();
                    _desktop = null;
                    EdgeTaskbar.Restore();
                }
            }
            catch (Exception e) { Log.Write("desktop window: " + e.Message); }
        }, null);
    }

    /// <summary>
    /// Re-asserted every other tick while the Desktop Mode window is up, so the window
    /// follows the work area and the taskbar stays the way the setting wants it.
    /// </summary>
    private void KeepTaskbar()
    {
        if (Edge.Display is not { } d) return;
        var bar = Settings.TaskbarMode;
        var area = EdgeTaskbar.Area(d, bar);
        _ui.Post(_ =>
        {
            try
            {
                if (_desktop is not { IsDisposed: false } dw) return;
                if (!area.Equals(_placed))
                {
                    dw.PlaceOn(area);
                    _placed = area;
                }
                EdgeTaskbar.Keep(d.Bounds, bar == "hide");
            }
            catch (Exception e) { Log.Write("taskbar: " + e.Message); }
        }, null);
    }

    // ------------------------ relay hub ------------------------

    private void OnConnect(WsConn conn, Dictionary<string, string> query)
    {
        conn.Surface = query.TryGetValue("surface", out var s) ? s : "unknown";
        lock (_conns) _conns.Add(conn);
        conn.OnClosed = () => { lock (_conns) _conns.Remove(conn); };
        conn.OnText = text => OnMessage(conn, text);

        conn.SendText(HelloMessage().ToJsonString());
        if (_media.ThumbDataUri.Length > 0)
            conn.SendText(new JsonObject
            {
                ["type"] = "MEDIA_THUMB", ["key"] = _media.Current.ThumbKey,
                ["dataUri"] = _media.ThumbDataUri,
            }.ToJsonString());
        foreach (var icon in _audio.Icons)
            conn.SendText(new JsonObject
            { ["type"] = "AUDIO_ICON", ["key"] = icon.Key, ["dataUri"] = icon.Value }.ToJsonString());
        foreach (var (target, index, uri) in _decks.AllIcons())
            conn.SendText(new JsonObject
            {
                ["type"] = "DECK_ICON", ["target"] = target, ["index"] = index, ["dataUri"] = uri,
            }.ToJsonString());
        // One settle tick hands the new connection the current audio state.
        ThreadPool.QueueUserWorkItem(_ => _audio.Sample());
        Log.Write("surface connected: " + conn.Surface);
    }

    private void Broadcast(JsonObject msg, Func<WsConn, bool>? to = null)
    {
        WsConn[] snapshot;
        lock (_conns) snapshot = to == null ? _conns.ToArray() : _conns.Where(to).ToArray();
        if (snapshot.Length == 0) return;
        var json = msg.ToJsonString();
        foreach (var c in snapshot) c.SendText(json);
    }

    /// <summary>Everything a surface needs on connect and after any settings change.</summary>
    private JsonObject HelloMessage()
    {
        var settings = Settings.Snapshot();
        return new JsonObject
        {
            ["type"] = "HELLO",
            ["version"] = Version,
            ["license"] = Licensing.ToJson(License),
            ["features"] = Features.Enabled(License.Tier),
            ["featureTable"] = Features.Table(),
            ["settings"] = PremiumMask.View(settings, License.Tier),
            ["wallpaperEngine"] = WallpaperEngine.Status(),
            ["customWidgets"] = CustomWidgets.List(),
            ["marketplaceUrl"] = "",
            ["edge"] = EdgeJson(),
            ["system"] = SystemJson(),
            ["media"] = MediaJson(),
            ["audio"] = _audio.Snapshot.DeepClone(),
            ["decks"] = _decks.SnapshotAll(),
            ["deckDevices"] = _decks.Devices(),
            ["foreground"] = _automation.Foreground,
            ["dataDir"] = Log.DataDir,
            ["widgetsDir"] = CustomWidgets.Dir,
            ["perf"] = _perf.ToJson(),
            ["update"] = Updates.ToJson(),
        };
    }

    private void BroadcastHello() => Broadcast(HelloMessage());

    private Task<string> PickWidgetFile()
        => PickFile(
            "Import an EdgeOS or iCUE widget",
            "Widget packages (*.zip;*.icuewidget)|*.zip;*.icuewidget|All files (*.*)|*.*");

    private Task<string> PickFolder(string title)
    {
        var tcs = new TaskCompletionSource<string>();
        _ui.Post(_ =>
        {
            try
            {
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = title,
                    ShowNewFolderButton = false,
                };
                tcs.SetResult(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    ? dlg.SelectedPath : "");
            }
            catch (Exception e) { Log.Write("folder picker: " + e.Message); tcs.TrySetResult(""); }
        }, null);
        return tcs.Task;
    }

    private Task<string> PickFile(string title, string filter)
    {
        var tcs = new TaskCompletionSource<string>();
        _ui.Post(_ =>
        {
            try
            {
                using var dlg = new System.Windows.Forms.OpenFileDialog
                {
                    Title = title,
                    Filter = filter,
                };
                tcs.SetResult(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.FileName : "");
            }
            catch (Exception e) { Log.Write("file picker: " + e.Message); tcs.TrySetResult(""); }
        }, null);
        return tcs.Task;
    }

    /// <summary>Where a layout is written to. The file is the same JSON the app
    /// keeps in settings, so this is the whole feature from the user's side.</summary>
    private Task<string> SaveFile(string title, string fileName, string filter)
    {
        var tcs = new TaskCompletionSource<string>();
        _ui.Post(_ =>
        {
            try
            {
                using var dlg = new System.Windows.Forms.SaveFileDialog
                {
                    Title = title,
                    Filter = filter,
                    FileName = fileName,
                    OverwritePrompt = true,
                    AddExtension = true,
                };
                tcs.SetResult(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.FileName : "");
            }
            catch (Exception e) { Log.Write("save picker: " + e.Message); tcs.TrySetResult(""); }
        }, null);
        return tcs.Task;
    }

    /// <summary>
    /// Holding a key never proves the key is valid — an expired or revoked key still
    /// shows its tier from the signature alone. This is the only place that knows the
    /// server refused, so this is where its message stops being dropped.
    /// </summary>
    private void ApplyLicense(string key, string token, string? message = null)
    {
        var l = Licensing.Check(key, token);
        License = message == null ? l : l with { Message = message };
        Settings.Update(d => { d["licenseKey"] = key; d["licenseToken"] = token; });
        LicenseChanged?.Invoke();
    }

    private async Task<(bool ok, string message)> ActivateLicense(string key)
    {
        // Decide on the signature before involving the network — a key that could not
        // possibly be valid should not take a seat out of whoever it belongs to.
        var check = Licensing.Verify(key);
        if (!check.Valid || check.Tier != Tier.Pro)
            return (false, check.Message.Length > 0 ? check.Message : "That is not an EdgeOS Premium key.");

        await _licenseGate.WaitAsync();
        try
        {
            // Freeing the old PC's seat happens before taking this one, so switching
            // PCs works even on a key with only one seat.
            var old = Settings.LicenseKey;
            if (old.Length > 0 && old != key && Settings.LicenseToken.Length > 0)
                await LicenseServer.Call("deactivate", old);

            var answer = await LicenseServer.Call("activate", key);
            if (!answer.Ok) return (false, answer.Message);
            ApplyLicense(key, answer.Token);
            return (License.Tier == Tier.Pro, License.Message);
        }
        finally { _licenseGate.Release(); }
    }

    /// <summary>One answer at a time — Deactivate then Activate must not overlap, or the
    /// old PC's seat can end up freed right after the new one takes it.</summary>
    private readonly SemaphoreSlim _licenseGate = new(1, 1);

    private async Task<(bool ok, string message)> DeactivateLicense()
    {
        await _licenseGate.WaitAsync();
        try
        {
            var key = Settings.LicenseKey;
            if (key.Length > 0 && Settings.LicenseToken.Length > 0)
            {
                var answer = await LicenseServer.Call("deactivate", key);
                // An unreachable server must not look like a refusal.
                if (!answer.Reached && Licensing.Verify(key).Valid)
                    return (false, "Deactivating needs an internet connection, so the key stays on this PC "
                                 + "for now. You can also deactivate it at zalmedor.com → Account → Orders.");
            }
            ApplyLicense("", "", message: "");
            return (true, "EdgeOS Premium was deactivated on this PC. The key can be activated on another PC now.");
        }
        finally { _licenseGate.Release(); }
    }

    /// <summary>
    /// The signed token only carries an expiry, so a seat held on someone's desk for a
    /// year would look permanent. Back online this makes the server the judge: a key
    /// that has stopped being purchased stops being Premium. Offline the signature
    /// still has the final word until its own expiry.
    /// </summary>
    private async Task LicenseCheckIns()
    {
        await Task.Delay(TimeSpan.FromSeconds(10));
        while (true)
        {
            await _licenseGate.WaitAsync();
            try
            {
                var key = Settings.LicenseKey;
                var token = Settings.LicenseToken;
                if (key.Length > 0)
                {
                    var answer = await LicenseServer.Call(
                        token.Length > 0 ? "renew" : "activate", key);
                    if (answer.Ok)
                    {
                        ApplyLicense(key, answer.Token);
                        Log.Write("license: " + (token.Length > 0 ? "renewed" : "activated") + " on this PC");
                    }
                    else if (answer.Error is "deactivated" or "revoked"
                             || (answer.Error == "invalid" && !Licensing.Verify(key).Valid))
                    {
                        // The server has decided: the purchase is gone, or the seat was
                        // freed somewhere else. Either way this PC stops being Premium.
                        Log.Write("license: " + answer.Error);
                        ApplyLicense("", "", message: answer.Message);
                    }
                    else if (answer.Reached && answer.Error != "invalid")
                    {
                        // Reached, and the key still stands: the token is kept, but the
                        // server's message is shown.
                        ApplyLicense(key, token, message: answer.Message);
                    }
                    else
                    {
                        // Unreachable, or a valid signature called invalid: the key is
                        // kept, and only re-applied when the tier it gives has changed.
                        if (answer.Error == "invalid")
                            Log.Write("license: the server called a valid key invalid; keeping it "
                                    + "(check EDGEOS_LICENSE_KEY on the site)");
                        if (Licensing.Check(key, token).Tier != License.Tier)
                            ApplyLicense(key, token);
                    }
                }
            }
            catch (Exception ex) { Log.Write("license check-in: " + ex.Message); }
            finally { _licenseGate.Release(); }
            await Task.Delay(TimeSpan.FromHours(6));
        }
    }

    private JsonObject ConfigMessage() => new()
    {
        ["type"] = "CONFIG",
        ["settings"] = PremiumMask.View(Settings.Snapshot(), License.Tier),
        ["license"] = Licensing.ToJson(License),
        ["features"] = Features.Enabled(License.Tier),
    };

    /// <summary>The periodic refresh every live surface receives.</summary>
    private JsonObject StateMessage() => new()
    {
        ["type"] = "STATE",
        ["edge"] = EdgeJson(),
        ["system"] = SystemJson(),
        ["media"] = MediaJson(),
        ["audio"] = _audio.Snapshot.DeepClone(),
        ["foreground"] = _automation.Foreground,
        ["pc"] = _pc.Snapshot(),
    };

    /// <summary>The orientation of the Edge panel, from its bounds.</summary>
    private static string PanelOrient(EdgeStatus e)
    {
        var d = e.Display;
        return d == null || d.Bounds.Height <= d.Bounds.Width ? "landscape" : "portrait";
    }

    /// <summary>Reads a JSON number as an int, or 0 when there is none.</summary>
    private static int Num(JsonNode? n)
    {
        try { return n == null ? 0 : (int)n.GetValue<double>(); } catch { try { return n.GetValue<int>(); } catch { return 0; } }
    }

    /// <summary>The widget tile size remembered for the panel's current orientation.</summary>
    private JsonObject? WidgetTileJson()
    {
        var t = Settings.Snapshot()["widgetTile"]?[PanelOrient(Edge)];
        var w = Num(t?["w"]);
        var h = Num(t?["h"]);
        return w > 0 && h > 0 ? new JsonObject { ["w"] = w, ["h"] = h } : null;
    }

    /// <summary>
    /// True when a reported widget size belongs to the Edge panel: messages without
    /// screen geometry are accepted, a reported screen with the panel's proportions
    /// is accepted, and otherwise the window's centre has to lie on the panel.
    /// </summary>
    private bool OnEdgePanel(JsonObject msg, int w, int h)
    {
        if (Edge.Display is not { } d) return true;
        var panel = d.Bounds;
        var sw = Num(msg["sw"]);
        var sh = Num(msg["sh"]);
        var sx = Num(msg["sx"]);
        var sy = Num(msg["sy"]);
        if (sw <= 0 && sh <= 0 && msg["sx"] == null) return true;
        if (sw > 0 && sh > 0
            && Math.Abs((double)sw / sh - (double)panel.Width / panel.Height) < 0.15
            && sw <= panel.Width + 4) return true;
        // Otherwise the window's centre has to be on the panel.
        var cx = sx + w / 2;
        var cy = sy + h / 2;
        return cx >= panel.Left && cx < panel.Right && cy >= panel.Top && cy < panel.Bottom;
    }

    private void RememberWidgetTile(int w, int h)
    {
        var orient = PanelOrient(Edge);
        var have = Settings.Snapshot()["widgetTile"]?[orient];
        if (Num(have?["w"]) == w && Num(have?["h"]) == h) return;
        Settings.Update(d =>
        {
            if (d["widgetTile"] is not JsonObject tiles) d["widgetTile"] = tiles = new JsonObject();
            tiles[orient] = new JsonObject { ["w"] = w, ["h"] = h };
        });
        Log.Write($"iCUE tile size ({orient}): {w} x {h}");
        Broadcast(StateMessage());
    }

    private JsonObject EdgeJson() => new()
    {
        ["found"] = Edge.Found,
        ["mode"] = Edge.Mode.ToString().ToLowerInvariant(),
        ["icue"] = Edge.IcueRunning,
        ["detail"] = Edge.Detail,
        ["widgetSize"] = WidgetTileJson(),
        ["bounds"] = Edge.Display == null ? null : new JsonObject
        {
            ["x"] = Edge.Display.Bounds.Left,
            ["y"] = Edge.Display.Bounds.Top,
            ["w"] = Edge.Display.Bounds.Width,
            ["h"] = Edge.Display.Bounds.Height,
        },
        ["desktopWindow"] = _desktop != null,
        ["widgetSurfaces"] = WidgetSurfaces(),
        ["monitorIndex"] = EdgeMonitorIndex(),
    };

    /// <summary>Which enumerated monitor the Edge panel is, or -1 when there isn't one.</summary>
    private int EdgeMonitorIndex()
    {
        if (Edge.Display is not { } d) return -1;
        return EdgeDetector.Monitors().FindIndex(m => m.Handle == d.Handle);
    }

    /// <summary>
    /// The monitor a wallpaper goes on. What was picked wins over everything else —
    /// follow-the-panel is the fallback for the common one-panel setup.
    /// </summary>
    private int WeMonitor()
        => Settings.Snapshot()["wallpaperEngine"]?["monitor"]?.GetValue<int>() ?? EdgeMonitorIndex();

    /// <summary>Whether the live wallpaper is wanted. It is gated on Premium
    /// here and not just greyed in the UI — callers cannot bypass it.</summary>
    private bool LiveWallpaper()
        => PremiumMask.View(Settings.Snapshot(), License.Tier)["appearance"]?["dashboard"]?["live"]?.GetValue<bool>() ?? false;

    /// <summary>
    /// Hands over a wallpaper that could not be opened when it was picked — Desktop
    /// Mode was off, and there was nowhere yet for Wallpaper Engine's render window
    /// to go. Once the window exists the same pick is sent at once.
    /// </summary>
    private void SendPendingWallpaper()
    {
        if (Settings.Snapshot()["wallpaperEngine"] is not JsonObject we) return;
        if (!IsPro || !LiveWallpaper() || !(we["pending"]?.GetValue<bool>() ?? false)) return;
        var proj = WallpaperEngine.ProjectFile(we["id"]?.GetValue<string>() ?? "");
        var ok = proj != null && WallpaperEngine.Open(proj, WeMonitor());
        Log.Write(ok ? "wallpaper engine: sent the wallpaper picked in Widget Mode"
                     : "wallpaper engine: could not send the wallpaper picked in Widget Mode");
        if (ok || proj == null)
            Settings.Update(d =>
            {
                if (d["wallpaperEngine"] is JsonObject w) w["pending"] = false;
            });
    }

    /// <summary>How many widget surfaces are connected.</summary>
    private int WidgetSurfaces()
    {
        var n = 0;
        lock (_conns) foreach (var c in _conns) if (c.Surface == "widget") n++;
        return n;
    }

    private JsonObject SystemJson() => new()
    {
        ["cpu"] = Math.Round(_stats.Cpu),
        ["gpu"] = Math.Round(_stats.Gpu),
        ["gpuAvailable"] = _stats.GpuAvailable,
        ["ramUsed"] = Math.Round(_stats.RamUsedGb, 1),
        ["ramTotal"] = Math.Round(_stats.RamTotalGb, 1),
        ["ramPct"] = _stats.RamPct,
    };

    private JsonObject MediaJson()
    {
        var m = _media.Current;
        return new JsonObject
        {
            ["title"] = m.Title, ["artist"] = m.Artist, ["album"] = m.Album,
            ["status"] = m.Status, ["app"] = m.App,
            ["position"] = Math.Round(m.Position), ["duration"] = Math.Round(m.Duration),
            ["thumbKey"] = m.ThumbKey,
            ["appName"] = _media.Extra["appName"]?.DeepClone(),
            ["shuffle"] = _media.Extra["shuffle"]?.DeepClone(),
            ["repeat"] = _media.Extra["repeat"]?.DeepClone(),
            ["can"] = _media.Extra["can"]?.DeepClone(),
        };
    }

    // ------------------------ UI message handling ------------------------

    private async void OnMessage(WsConn conn, string text)
    {
        JsonObject? msg;
        try { msg = JsonNode.Parse(text) as JsonObject; } catch { return; }
        if (msg == null) return;

        var type = msg["type"]?.GetValue<string>() ?? "";
        var req = msg["req"]?.GetValue<string>() ?? "";

        // Two tiers, decided here and not in the UI. Hiding a switch would only
        // hide an interface; SET, COMMAND and the marketplace still let a free
        // install turn an integration on by hand.
        if (!IsPro && PremiumLocked(type, msg) is { } lockMsg)
        {
            Result(false, lockMsg);
            return;
        }

        void Result(bool ok, string message = "", JsonObject? extra = null)
        {
            if (req.Length == 0) return;
            var r = new JsonObject { ["type"] = "RESULT", ["req"] = req, ["ok"] = ok, ["message"] = message };
            if (extra != null) foreach (var kv in extra) r[kv.Key] = kv.Value?.DeepClone();
            conn.SendText(r.ToJsonString());
        }

        double Number(string k)
        {
            try { return msg[k]?.GetValue<double>() ?? 0; } catch { return 0; }
        }

        try
        {
            switch (type)
            {
                case "REQUEST_STATE":
                    conn.SendText(HelloMessage().ToJsonString());
                    break;

                case "COMMAND":
                {
                    var cmd = msg["cmd"]?.GetValue<string>() ?? "";
                    switch (cmd)
                    {
                        case "media.toggle": case "media.next": case "media.prev":
                        case "media.play": case "media.pause": case "media.stop":
                        case "media.shuffle": case "media.repeat":
                            Result(await _media.Command(cmd[6..]));
                            break;
                        case "media.seek":
                        {
                            double pos = 0;
                            try { pos = msg["position"]?.GetValue<double>() ?? 0; } catch { }
                            Result(await _media.Command("seek", pos));
                            break;
                        }
                        case "audio.set":
                        {
                            // volume arrives as a number, mute as true/false or per-device.
                            double? vol = null;
                            try { if (msg["volume"] is JsonValue nv) vol = nv.GetValue<double>(); } catch { }
                            var m = msg["mute"];
                            var mute = m == null ? ""
                                : m.GetValueKind() == System.Text.Json.JsonValueKind.String
                                    ? m.GetValue<string>()
                                    : m.ToJsonString();
                            var (ok, msgText) = _audio.Set(msg["id"]?.GetValue<string>() ?? "", vol, mute);
                            Result(ok, msgText);
                            break;
                        }
                        case "we.play": case "we.pause": case "we.stop": case "we.mute": case "we.unmute":
                            Result(WallpaperEngine.Control(cmd[3..]),
                                   WallpaperEngine.Installed ? "" : "Wallpaper Engine is not installed.");
                            break;
                        case "we.close":
                            Result(WallpaperEngine.Close(WeMonitor()),
                                   WallpaperEngine.Installed ? "" : "Wallpaper Engine is not installed.");
                            break;
                        case "we.next":
                            Result(WallpaperEngine.Next(WeMonitor()),
                                   WallpaperEngine.Installed ? "" : "Wallpaper Engine is not installed.");
                            break;
                        case "deck.use":
                            _decks.Use(
                                msg["device"]?.GetValue<string>() ?? "",
                                msg["name"]?.GetValue<string>() ?? "EdgeOS",
                                (int)(msg["columns"]?.GetValue<double>() ?? 5),
                                (int)(msg["rows"]?.GetValue<double>() ?? 3),
                                msg["peek"]?.GetValue<bool>() ?? false,
                                msg["tile"]?.GetValue<string>() ?? "");
                            Result(true);
                            break;
                        case "deck.press":
                            _decks.Press(
                                msg["target"]?.GetValue<string>() ?? "",
                                (int)(msg["index"]?.GetValue<double>() ?? 0));
                            Result(true);
                            break;
                        case "deck.nextPage":
                            _decks.NextPage(msg["target"]?.GetValue<string>() ?? "");
                            Result(true);
                            break;
                        case "deck.prevPage":
                            _decks.PrevPage(msg["target"]?.GetValue<string>() ?? "");
                            Result(true);
                            break;
                        case "deck.page":
                            _decks.SetPage(
                                msg["target"]?.GetValue<string>() ?? "",
                                (int)(msg["page"]?.GetValue<double>() ?? 0));
                            Result(true);
                            break;
                        case "openApp":
                            // The app window lives on the WinForms thread, which is where
                            // it has to be opened.
                            _ui.Post(_ => OpenAppWindow?.Invoke(), null);
                            Result(true);
                            break;
                        case "icue.revealWidget":
                        {
                            // Shows the widget package in Explorer; when it cannot be
                            // found, the answer says so.
                            string? zip = null;
                            for (var base_ = new DirectoryInfo(AppContext.BaseDirectory); base_ != null && zip == null; base_ = base_.Parent)
                                if (File.Exists(Path.Combine(base_.FullName, "edgeos.icuewidget")))
                                    zip = Path.Combine(base_.FullName, "edgeos.icuewidget");
                            if (zip != null) System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{zip}\"");
                            Result(zip != null, zip != null
                                ? ""
                                : "edgeos.icuewidget is not next to EdgeOS. Reinstall EdgeOS to get it back.");
                            break;
                        }
                        case "openUrl":
                        {
                            // Links in the UI go through here, where http(s) is allowed but
                            // file: and other handlers are not.
                            var url = msg["url"]?.GetValue<string>() ?? "";
                            var ok = url.StartsWith("https://") || url.StartsWith("http://");
                            if (ok) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                            Result(ok, ok ? "" : "Only http(s) links can be opened.");
                            break;
                        }
                        case "web.place": case "web.nav": case "web.remove":
                        case "web.audio":
                        {
                            // Web tiles live only on the Desktop Mode window.
                            if (conn.Surface != "desktop") { Result(false, "Web tiles only live in Desktop Mode."); break; }
                            var tid = msg["id"]?.GetValue<string>() ?? "";
                            var url = msg["url"]?.GetValue<string>() ?? "";
                            var act = msg["action"]?.GetValue<string>() ?? "";
                            var rect = new System.Drawing.Rectangle(
                                (int)Math.Round(Number("x")), (int)Math.Round(Number("y")),
                                Math.Max(1, (int)Math.Round(Number("w"))), Math.Max(1, (int)Math.Round(Number("h"))));
                            var radius = (int)Math.Round(Number("radius"));
                            var zoom = Number("zoom") > 0 ? Number("zoom") : 1;
                            var muted = msg["muted"]?.GetValue<bool>() ?? false;
                            var volume = msg["volume"] == null ? 1d : Math.Clamp(Number("volume") / 100d, 0d, 1d);
                            if (tid.Length == 0) { Result(false, "No tile id."); break; }
                            _ui.Post(_ =>
                            {
                                try
                                {
                                    if (_desktop == null || _desktop.IsDisposed) return;
                                    if (cmd == "web.place")
                                        _desktop.WebPlace(tid, url, rect, radius, zoom, muted, volume);
                                    else if (cmd == "web.audio")
                                        _desktop.WebAudio(tid,
                                            msg["muted"] == null ? null : muted,
                                            msg["volume"] == null ? null : volume);
                                    else if (cmd == "web.remove")
                                        _desktop.WebRemove(tid);
                                    else
                                        _desktop.WebNav(tid, act, url);
                                }
                                catch (Exception x) { Log.Write("web tile: " + x.Message); }
                            }, null);
                            Result(true);
                            break;
                        }
                        case "keyboard":
                        {
                            // Keyboard focus for the Edge surface that asked: the Desktop
                            // Mode window takes it itself, the widget goes through iCUE's window.
                            if (conn.Surface is not ("desktop" or "widget"))
                            { Result(false, "Only the Edge needs this."); break; }
                            var on = msg["on"]?.GetValue<bool>() ?? false;
                            var desk = conn.Surface == "desktop";
                            var edge = Edge.Display?.Bounds;
                            _ui.Post(_ =>
                            {
                                try
                                {
                                    if (desk) { if (_desktop is { IsDisposed: false } d) d.Keyboard(on); return; }
                                    var h = edge is { } r ? EdgeDetector.IcueWindow(r) : 0;
                                    if (on) KeyboardGrant.Take(h); else KeyboardGrant.Give(h);
                                }
                                catch (Exception x) { Log.Write("edge keyboard: " + x.Message); }
                            }, null);
                            Result(true);
                            break;
                        }
                        case "launch":
                        {
                            // Runs a program with arguments, so only EdgeOS's own pages may ask:
                            // custom widgets and web wallpapers are served from another origin.
                            if (!conn.OwnPage) { Result(false, "Only EdgeOS's own pages can start programs."); break; }
                            var path = msg["path"]?.GetValue<string>() ?? "";
                            var ok = System.IO.File.Exists(path);
                            if (ok) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path,
                                msg["args"]?.GetValue<string>() ?? "") { UseShellExecute = true });
                            Result(ok, ok ? "" : "Not found: " + path);
                            break;
                        }
                        case "quit":
                            _ui.Post(_ => QuitApp?.Invoke(), null);
                            break; // no RESULT — the process is going away
                        case "keys":
                        {
                            var (ok, err) = await Task.Run(() => Input.SendCombo(
                                msg["combo"]?.GetValue<string>() ?? ""));
                            Result(ok, err);
                            break;
                        }
                        case "typeText":
                            await Task.Run(() => Input.TypeText(msg["text"]?.GetValue<string>() ?? ""));
                            Result(true);
                            break;
                        case "lock":
                            Result(Input.Lock(), "Windows refused to lock.");
                            break;
                        case "shell":
                        {
                            // Shell tile: runs a program or opens a document, for EdgeOS's own pages only.
                            if (!conn.OwnPage) { Result(false, "Only EdgeOS's own pages can start programs."); break; }
                            var path = (msg["path"]?.GetValue<string>() ?? "").Trim();
                            if (path.Length == 0) { Result(false, "Nothing to open."); break; }
                            try
                            {
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, msg["args"]?.GetValue<string>() ?? "")
                                { UseShellExecute = true });
                                Result(true);
                            }
                            catch (Exception x) { Result(false, "Could not open " + path + ": " + x.Message); }
                            break;
                        }
                        default:
                            if (cmd.StartsWith("pc."))
                            {
                                var (ok, msgText, data) = await _pc.Command(cmd, msg);
                                Result(ok, msgText, data);
                                break;
                            }
                            // Performance switches are answered with the same snapshot
                            // the ticker sends, so the toggles cannot drift apart.
                            var perfAction = cmd switch
                            {
                                "perf.pause" or "perf.stop" or "perf.resume" =>
                                    cmd == "perf.resume" ? "run" : cmd[5..],
                                "perf.wake" => "wake",
                                _ => null,
                            };
                            if (perfAction == null)
                            {
                                Result(false, "Unknown command " + cmd);
                                break;
                            }
                            if (perfAction == "wake") PerfWake();
                            else PerfCommand(perfAction);
                            Result(true, extra: new JsonObject { ["perf"] = _perf.ToJson() });
                            break;
                    }
                    break;
                }

                case "SET":
                {
                    if (msg["patch"] is not JsonObject patch) { Result(false, "No patch."); break; }
                    Log.Write("SET from " + conn.Surface + ": " + string.Join(", ", patch.Select(k => k.Key)));
                    Settings.Update(d =>
                    {
                        PremiumMask.KeepSet(patch, d, License.Tier);
                        foreach (var kv in patch)
                        {
                            // Profiles, layouts, the licence and the version have their
                            // own messages and are never written through SET.
                            if (kv.Key is "profiles" or "layouts" or "licenseKey" or "licenseToken" or "version")
                                continue;
                            // Appearance is merged key by key rather than replaced.
                            if (kv.Key == "appearance" && kv.Value is JsonObject an
                                && d["appearance"] is JsonObject ad)
                            {
                                foreach (var a in an) ad[a.Key] = a.Value?.DeepClone();
                                continue;
                            }
                            d[kv.Key] = kv.Value?.DeepClone();
                        }
                    });
                    // Autostart lives in the Windows registry, not in settings.json.
                    if (patch.ContainsKey("autostart")) Autostart.Set(Settings.Autostart);
                    if (patch.ContainsKey("appearance")) _ui.Post(_ =>
                        _desktop?.SetSeeThrough(LiveWallpaper()), null);
                    Result(true);
                    break;
                }

                case "SAVE_PROFILE":
                {
                    if (msg["profile"] is not JsonObject prof || prof["id"]?.GetValue<string>() is not { Length: > 0 } id)
                    { Result(false, "No profile."); break; }
                    var gated = false;
                    Settings.Update(d =>
                    {
                        var list = (JsonArray)d["profiles"]!;
                        var i = -1;
                        for (var k = 0; k < list.Count; k++) if (list[k]?["id"]?.GetValue<string>() == id) i = k;
                        // A free install keeps the one profile it has: new profiles
                        // are Premium's, editing an existing one is not.
                        if (i < 0 && License.Tier == Tier.Free && list.Count >= 1) { gated = true; return; }
                        PremiumMask.KeepProfile(prof, i >= 0 ? list[i] as JsonObject : null, License.Tier);
                        if (i >= 0) list[i] = prof.DeepClone();
                        else list.Add(prof.DeepClone());
                    });
                    Result(!gated, gated ? "Custom profiles are an EdgeOS Premium feature." : "");
                    break;
                }

                case "DELETE_PROFILE":
                {
                    var id = msg["id"]?.GetValue<string>() ?? "";
                    Settings.Update(d =>
                    {
                        var list = (JsonArray)d["profiles"]!;
                        for (var i = list.Count - 1; i >= 0; i--)
                            if (list[i]?["id"]?.GetValue<string>() == id && id != "default" && list.Count > 1)
                                list.RemoveAt(i);
                    });
                    Result(true);
                    break;
                }

                // Saved layouts are shareable presets of one profile layout.
                // They are Premium: a free install gets its own message and never
                // reaches the setting at all.
                case "SAVE_LAYOUT":
                {
                    if (License.Tier != Tier.Pro) { Result(false, "Saved layouts are an EdgeOS Premium feature."); break; }
                    if (msg["layout"] is not JsonObject lay
                        || lay["id"]?.GetValue<string>() is not { Length: > 0 } lid
                        || lay["key"]?.GetValue<string>() is not ("desktop" or "widget" or "desktopPortrait" or "widgetPortrait")
                        || lay["data"] is not JsonObject)
                    { Result(false, "No layout."); break; }
                    var copy = (JsonObject)lay.DeepClone();
                    ((JsonObject)copy["data"]!).Remove("savedLayout");
                    copy["updated"] = DateTime.UtcNow.ToString("o");
                    Settings.Update(d =>
                    {
                        var list = (JsonArray)d["layouts"]!;
                        var i = -1;
                        for (var k = 0; k < list.Count; k++) if (list[k]?["id"]?.GetValue<string>() == lid) i = k;
                        if (i >= 0) list[i] = copy; else list.Add(copy);
                    });
                    Result(true);
                    break;
                }

                case "DELETE_LAYOUT":
                {
                    var id = msg["id"]?.GetValue<string>() ?? "";
                    Settings.Update(d =>
                    {
                        var list = (JsonArray)d["layouts"]!;
                        for (var i = list.Count - 1; i >= 0; i--)
                            if (list[i]?["id"]?.GetValue<string>() == id) list.RemoveAt(i);
                        // Whatever was shared from this is no longer asserted.
                        foreach (var p in (JsonArray)d["profiles"]!)
                            foreach (var key in new[] { "desktop", "widget", "desktopPortrait", "widgetPortrait" })
                                if (p?[key] is JsonObject lo && lo["savedLayout"]?.GetValue<string>() == id)
                                    lo.Remove("savedLayout");
                    });
                    Result(true);
                    break;
                }

                case "APPLY_LAYOUT":
                {
                    if (License.Tier != Tier.Pro) { Result(false, "Saved layouts are an EdgeOS Premium feature."); break; }
                    var id = msg["id"]?.GetValue<string>() ?? "";
                    var target = msg["profile"]?.GetValue<string>() is { Length: > 0 } p ? p : Settings.ActiveProfile;
                    string? err = null;
                    Settings.Update(d =>
                    {
                        var shared = d["layouts"]?.AsArray().OfType<JsonObject>()
                            .FirstOrDefault(l => l["id"]?.GetValue<string>() == id);
                        var layout = shared?["data"] as JsonObject;
                        var profile = d["profiles"]?.AsArray().OfType<JsonObject>()
                            .FirstOrDefault(x => x["id"]?.GetValue<string>() == target);
                        if (layout == null) { err = "That layout no longer exists."; return; }
                        if (profile == null) { err = "No such profile."; return; }
                        var c = (JsonObject)layout.DeepClone();
                        c["savedLayout"] = id;   // so the profile remembers where it came from
                        profile[(string)shared!["key"]!] = c;
                    });
                    Result(err is not { Length: > 0 }, err ?? "");
                    break;
                }

                // A layout becomes a file the user can keep, put somewhere or send on.
                case "EXPORT_LAYOUT_FILE":
                {
                    if (msg["share"] is not JsonObject share || share["data"] is not JsonObject)
                    { Result(false, "No layout."); break; }
                    var def = LayoutShare.SafeName(share["name"]?.GetValue<string>() ?? "Layout");
                    var path = await SaveFile("Export layout", def + ".edgelayout",
                        "EdgeOS layouts (*.edgelayout)|*.edgelayout|All files (*.*)|*.*");
                    if (path.Length == 0) { Result(false, "Cancelled."); break; }
                    try
                    {
                        var left = await Task.Run(() => LayoutShare.Write(path, share));
                        Result(true, extra: new JsonObject
                        {
                            ["path"] = path,
                            ["file"] = Path.GetFileName(path),
                            ["left"] = left,
                        });
                    }
                    catch (Exception e)
                    {
                        Log.Write("layout export: " + e.Message);
                        Result(false, "Could not write that file. " + e.Message);
                    }
                    break;
                }

                // A layout file is read and handed back to the page.
                case "IMPORT_LAYOUT_FILE":
                {
                    var path = await PickFile("Import a layout",
                        "EdgeOS layouts (*.edgelayout)|*.edgelayout|All files (*.*)|*.*");
                    if (path.Length == 0) { Result(false, "Cancelled."); break; }
                    try
                    {
                        var inside = await Task.Run(() => LayoutShare.Read(path));
                        Result(true, extra: new JsonObject { ["share"] = inside });
                    }
                    catch (InvalidDataException e) { Result(false, e.Message); }
                    catch (Exception e)
                    {
                        Log.Write("layout import: " + e.Message);
                        Result(false, "Could not read that file. " + e.Message);
                    }
                    break;
                }

                // Skins — whole-interface themes. Listing and inspecting never writes anything.
                case "SKINS":
                    Result(true, extra: Skins.List());
                    break;
                case "SKIN_GET":
                {
                    var skin = Skins.Get(msg["id"]?.GetValue<string>() ?? "");
                    if (skin == null) { Result(false, "That skin is not installed."); break; }
                    Result(true, extra: skin);
                    break;
                }
                case "SKIN_OPEN":
                {
                    var path = await PickFile("Open a skin",
                        "EdgeOS skins (*.edgeskin)|*.edgeskin|All files (*.*)|*.*");
                    if (path.Length == 0) { Result(false, "Cancelled."); break; }
                    try
                    {
                        var insp = await Task.Run(() => Skins.Inspect(path));
                        Result(true, extra: insp);
                    }
                    catch (InvalidDataException e) { Result(false, e.Message); }
                    catch (Exception e)
                    {
                        Log.Write("skin open: " + e.Message);
                        Result(false, "Could not read that skin. " + e.Message);
                    }
                    break;
                }
                case "SKIN_DISCARD":
                    Skins.Discard(msg["token"]?.GetValue<string>() ?? "");
                    Result(true);
                    break;
                case "SKIN_INSTALL":
                {
                    try
                    {
                        var (skinId, pairKeys) = await Task.Run(() => Skins.Install(
                            msg["token"]?.GetValue<string>() ?? "",
                            msg["keepRisky"]?.GetValue<bool>() ?? false));
                        if (pairKeys) BroadcastHello();
                        Result(true, extra: new JsonObject { ["skin"] = skinId });
                    }
                    catch (InvalidDataException e) { Result(false, e.Message); }
                    catch (Exception e)
                    {
                        Log.Write("skin install: " + e.Message);
                        Result(false, "Could not install that skin. " + e.Message);
                    }
                    break;
                }
                case "SKIN_APPLY":
                {
                    var target = msg["profile"]?.GetValue<string>() is { Length: > 0 } p ? p : Settings.ActiveProfile;
                    if (License.Tier != Tier.Pro && target != "default")
                    { Result(false, "More profiles are part of EdgeOS Premium."); break; }
                    var (err, pairKeys) = await Task.Run(() => Skins.Apply(
                        msg["id"]?.GetValue<string>() ?? "", target,
                        msg["look"]?.GetValue<bool>() ?? true, License.Tier));
                    if (pairKeys) BroadcastHello();
                    // The Desktop Mode window has to be told about a new look too.
                    if (err.Length == 0 && (msg["look"]?.GetValue<bool>() ?? true))
                        _ui.Post(_ => _desktop?.SetSeeThrough(LiveWallpaper()), null);
                    Result(err.Length == 0, err);
                    break;
                }
                case "SKIN_UNDO":
                {
                    var err = Skins.Undo();
                    _ui.Post(_ => _desktop?.SetSeeThrough(LiveWallpaper()), null);
                    Result(err.Length == 0, err);
                    break;
                }
                case "SKIN_REMOVE":
                {
                    var done = Skins.Remove(msg["id"]?.GetValue<string>() ?? "");
                    Result(done, done ? "" : "That skin is not installed.");
                    break;
                }
                case "SKIN_EXPORT":
                {
                    if (msg["skin"] is not JsonObject opts) { Result(false, "Nothing to export."); break; }
                    var def = Skins.SafeFileName(opts["name"]?.GetValue<string>() ?? "Skin");
                    var path = await SaveFile("Export skin", def + ".edgeskin",
                        "EdgeOS skins (*.edgeskin)|*.edgeskin|All files (*.*)|*.*");
                    if (path.Length == 0) { Result(false, "Cancelled."); break; }
                    try
                    {
                        var ex = await Task.Run(() => Skins.Export(path, opts, Settings.Snapshot()));
                        Result(true, extra: ex);
                    }
                    catch (InvalidDataException e) { Result(false, e.Message); }
                    catch (Exception e)
                    {
                        Log.Write("skin export: " + e.Message);
                        Result(false, "Could not write that file. " + e.Message);
                    }
                    break;
                }

                case "PICK_APP":
                {
                    var path = await PickFile("Choose a program", "Programs (*.exe;*.lnk)|*.exe;*.lnk|All files (*.*)|*.*");
                    if (path.Length == 0) { Result(false, "Cancelled."); break; }
                    Result(true, extra: new JsonObject { ["app"] = ProfileAutomation.AppInfo("", path) });
                    break;
                }

                case "APP_INFO":
                    Result(true, extra: new JsonObject
                    {
                        ["app"] = ProfileAutomation.AppInfo(
                            msg["name"]?.GetValue<string>() ?? "", msg["path"]?.GetValue<string>() ?? "")
                    });
                    break;

                case "RUNNING_APPS":
                    Result(true, extra: new JsonObject { ["apps"] = ProfileAutomation.RunningApps() });
                    break;

                case "SET_LICENSE":
                {
                    // An empty key deactivates this PC; any other key is activated here.
                    var key = (msg["key"]?.GetValue<string>() ?? "").Trim();
                    var (ok, message) = key.Length == 0
                        ? await DeactivateLicense()
                        : await ActivateLicense(key);
                    Log.Write($"license: {(key.Length == 0 ? "deactivate" : "activate")} from {conn.Surface}: {(ok ? "ok" : "refused")} ({message})");
                    Result(ok, message, extra: new JsonObject { ["license"] = Licensing.ToJson(License) });
                    break;
                }

                // A widget package from a given path, or else from a picker.
                case "IMPORT_WIDGET":
                {
                    var path = msg["path"]?.GetValue<string>() ?? "";
                    if (path.Length == 0) path = await PickWidgetFile();
                    if (path.Length == 0) { Result(false, "Cancelled."); break; }
                    var (ok, message, id) = CustomWidgets.Import(path);
                    if (ok) BroadcastHello();
                    Result(ok, message, new JsonObject { ["id"] = id });
                    break;
                }
                case "INSTALL_WIDGET":
                {
                    if (License.Tier != Tier.Pro) { Result(false, "Marketplace widgets are an EdgeOS Premium feature."); break; }
                    var url = msg["url"]?.GetValue<string>() ?? "";
                    if (!url.StartsWith("https://")) { Result(false, "Only https downloads are allowed."); break; }
                    var (ok, message) = await CustomWidgets.InstallFromUrl(url);
                    if (ok) BroadcastHello();
                    Result(ok, message);
                    break;
                }
                case "UNINSTALL_WIDGET":
                {
                    var id = msg["id"]?.GetValue<string>() ?? "";
                    var ok = CustomWidgets.Uninstall(id);
                    if (ok) BroadcastHello();
                    Result(ok, ok ? "Removed." : "That widget is not installed.");
                    break;
                }

                case "OBS_DETECT":
                {
                    // Detection can block briefly, so it runs on the pool.
                    var detail = await Task.Run(() => ObsStudio.Detect(conn.OwnPage));
                    Result(true, extra: detail);
                    break;
                }
                case "OBS_LAUNCH":
                {
                    var (ok, message) = ObsStudio.Launch();
                    Result(ok, message);
                    break;
                }

                case "TWITCH_STATE":
                    // Reading counts as watching.
                    _twitch.Lease();
                    Result(true, extra: new JsonObject { ["twitch"] = _twitch.Snapshot(full: true) });
                    break;
                case "TWITCH_WATCH":
                    _twitch.Lease();   // answer only — nothing to refresh
                    Result(true);
                    break;
                case "TWITCH_SIGNIN":
                {
                    var (ok, message, data) = await _twitch.SignIn();
                    Result(ok, message, data);
                    break;
                }
                case "TWITCH_SIGNIN_CANCEL":
                    _twitch.CancelSignIn();
                    Result(true);
                    break;
                case "TWITCH_SIGNOUT":
                    await _twitch.SignOut();
                    Result(true);
                    break;
                case "TWITCH_ACTION":
                {
                    var (ok, message, data) = await _twitch.Action(msg);
                    Result(ok, message, data);
                    break;
                }

                // Weather & Forecast — one reading, or one search; the browser never
                // talks to a provider or to the location service itself.
                case "WEATHER_GET":
                    Result(true, extra: _weather.Get(msg));
                    break;
                case "WEATHER_SEARCH":
                {
                    var (ok, message, data) = await _weather.Search(msg["query"]?.GetValue<string>() ?? "");
                    Result(ok, message, data);
                    break;
                }
                case "WEATHER_LOCATION_SETTINGS":
                    _weather.OpenLocationSettings();
                    Result(true);
                    break;

                case "STEAM_LIBRARY":
                {
                    // Reading the library is file work, so it runs on the pool.
                    var lib = await Task.Run(() => Steam.Library(msg["rev"]?.GetValue<string>() ?? ""));
                    Result(true, extra: lib);
                    break;
                }
                case "STEAM_LAUNCH":
                {
                    var (ok, message) = Steam.Launch(msg["id"]?.GetValue<string>() ?? "");
                    Result(ok, message);
                    break;
                }
                case "STEAM_OPEN":
                {
                    var (ok, message) = Steam.OpenPage(
                        msg["what"]?.GetValue<string>() ?? "",
                        msg["id"]?.GetValue<string>() ?? "");
                    Result(ok, message);
                    break;
                }

                case "TWITCH_SEARCH":
                {
                    var items = await _twitch.SearchCategories(msg["query"]?.GetValue<string>() ?? "");
                    Result(true, extra: new JsonObject { ["items"] = items });
                    break;
                }

                case "WE_STATUS":
                    Result(true, extra: WallpaperEngine.Status());
                    break;
                case "WE_LIBRARY":
                    Result(true, extra: new JsonObject { ["items"] = WallpaperEngine.Library() });
                    break;
                case "WE_APPLY":
                {
                    var id = msg["id"]?.GetValue<string>() ?? "";
                    // An id that is not in the library is refused.
                    var proj = WallpaperEngine.ProjectFile(id);
                    if (proj == null)
                    { Result(false, "That wallpaper is not in the library any more."); break; }
                    // Without the Desktop Mode window the pick is kept pending and sent
                    // once the window exists.
                    var desktop = _desktop != null && !_desktop.IsDisposed;
                    var ok = !desktop || WallpaperEngine.Open(proj, WeMonitor());
                    if (ok) Settings.Update(d =>
                    {
                        var we = d["wallpaperEngine"] as JsonObject ?? new JsonObject();
                        we["id"] = id;
                        we["title"] = msg["title"]?.GetValue<string>() ?? id;
                        we["pending"] = !desktop;
                        d["wallpaperEngine"] = we;
                    });
                    Result(ok, ok ? "" : "Could not start Wallpaper Engine.",
                           new JsonObject { ["deferred"] = !desktop });
                    break;
                }

                case "PICK_IMAGE":
                {
                    var path = await PickFile("Choose a background image",
                        "Images (*.png;*.jpg;*.jpeg;*.webp;*.gif)|*.png;*.jpg;*.jpeg;*.webp;*.gif|All files (*.*)|*.*");
                    if (path.Length == 0) { Result(false, "Cancelled."); break; }
                    var fi = new FileInfo(path);
                    if (fi.Length > 20L * 1024 * 1024)
                        { Result(false, "That image is over 20 MB. Pick a smaller one."); break; }
                    Directory.CreateDirectory(Backgrounds.Dir);
                    var name = Guid.NewGuid().ToString("N")[..12] + fi.Extension.ToLowerInvariant();
                    File.Copy(path, Path.Combine(Backgrounds.Dir, name), true);
                    Result(true, extra: new JsonObject { ["url"] = "/backgrounds/" + name });
                    break;
                }

                // Widget launchers store a path, so this has to come from a picker
                // rather than a typed string the user could not know.
                case "PICK_PATH":
                {
                    var path = msg["kind"]?.GetValue<string>() == "folder"
                        ? await PickFolder("Choose a folder")
                        : await PickFile("Choose a program or file",
                            "Programs (*.exe;*.lnk;*.bat;*.cmd;*.ps1)|*.exe;*.lnk;*.bat;*.cmd;*.ps1|All files (*.*)|*.*");
                    if (path.Length == 0) { Result(false, "Cancelled."); break; }
                    Result(true, extra: new JsonObject { ["path"] = path });
                    break;
                }

                // Picture and video backdrops are copied into the backgrounds folder,
                // where the local server serves them from.
                case "PICK_MEDIA":
                {
                    bool video = msg["kind"]?.GetValue<string>() == "video";
                    var path = await PickFile(video ? "Choose a video or GIF" : "Choose a picture",
                        video
                            ? "Videos and GIFs (*.mp4;*.webm;*.m4v;*.mov;*.ogv;*.mkv;*.gif)|*.mp4;*.webm;*.m4v;*.mov;*.ogv;*.mkv;*.gif|All files (*.*)|*.*"
                            : "Images (*.png;*.jpg;*.jpeg;*.webp;*.gif;*.svg;*.avif)|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.svg;*.avif|All files (*.*)|*.*");
                    if (path.Length == 0) { Result(false, "Cancelled."); break; }
                    var fi = new FileInfo(path);
                    var cap = (video ? 500L : 20) * 1024 * 1024;
                    if (fi.Length > cap)
                    {
                        Result(false, video
                            ? "That video is over 500 MB. Pick a smaller one."
                            : "That picture is over 20 MB. Pick a smaller one.");
                        break;
                    }
                    Directory.CreateDirectory(Backgrounds.Dir);
                    var name = Guid.NewGuid().ToString("N")[..12] + fi.Extension.ToLowerInvariant();
                    await Task.Run(() => File.Copy(path, Path.Combine(Backgrounds.Dir, name), true));
                    Result(true, extra: new JsonObject { ["url"] = "/backgrounds/" + name });
                    break;
                }

                // The look dialog passes what is actually on screen, like the Edit
                // layout draft does, so the backdrop window can follow before Save
                // writes anything.
                case "DRAFT_STYLE":
                    Broadcast(new JsonObject
                    {
                        ["type"] = "DRAFT_STYLE",
                        ["widgetStyle"] = PremiumMask.ViewDraftStyle(msg["widgetStyle"]?.DeepClone(), License.Tier),
                        ["widgets"] = PremiumMask.ViewDraftWidgets(msg["widgets"]?.DeepClone(), License.Tier),
                    });
                    Result(true);
                    break;

                case "DRAFT_LAYOUT":
                    Broadcast(new JsonObject
                    {
                        ["type"] = "DRAFT_LAYOUT",
                        ["layout"] = PremiumMask.ViewDraftLayout(msg["layout"]?.DeepClone(), License.Tier),
                        ["profile"] = msg["profile"]?.DeepClone(),
                        ["mode"] = msg["mode"]?.DeepClone(),
                        ["orient"] = msg["orient"]?.DeepClone(),
                        ["page"] = msg["page"]?.DeepClone(),
                    });
                    Result(true);
                    break;

                case "MARKETPLACE":
                {
                    try
                    {
                        var json = await CustomWidgets.FetchCatalog();
                        Result(true, extra: new JsonObject { ["catalog"] = JsonNode.Parse(json) });
                    }
                    catch (Exception e) { Result(false, "Could not load the marketplace: " + e.Message); }
                    break;
                }

                // A widget reports its size; only sizes that belong to the Edge panel
                // are remembered (see OnEdgePanel).
                case "WIDGET_SIZE":
                {
                    var w = (int)(msg["w"]?.GetValue<double>() ?? 0);
                    var h = (int)(msg["h"]?.GetValue<double>() ?? 0);
                    if (w >= 120 && h >= 80 && OnEdgePanel(msg, w, h)) RememberWidgetTile(w, h);
                    break;
                }

                case "PERF_STATS":
                {
                    // Measured on demand, off the message thread.
                    var pids = await ViewPids();
                    var data = await Task.Run(() => Usage.Measure(pids));
                    Result(true, extra: new JsonObject
                    {
                        ["usage"] = data,
                        ["perf"] = _perf.ToJson(),
                    });
                    break;
                }

                case "UPDATE_CHECK":
                    await Updates.Check();
                    Result(true, extra: new JsonObject { ["update"] = Updates.ToJson() });
                    break;

                case "UPDATE_APPLY":
                {
                    // Installing replaces the running files, so it has to come from
                    // the app's own page and not from a widget or an iframe beneath.
                    if (conn.Surface != "app" || !conn.OwnPage)
                    { Result(false, "Only the EdgeOS window can install updates."); break; }
                    if (!Updates.Apply(out var why)) { Result(false, why); break; }
                    Result(true);
                    // After the answer is sent — the process is gone from here on.
                    _ui.Post(_ => QuitApp?.Invoke(), null);
                    break;
                }

                // Drop only what measurably is not being used. The answer carries the
                // before/after size so the button can say, rather than asking someone
                // to trust that something happened.
                case "FREE_MEMORY":
                {
                    var pids = await ViewPids();
                    var before = Usage.MemoryMb(pids);
                    await Task.Run(() => Usage.Trim(pids));
                    await Task.Delay(2000);
                    var after = Usage.MemoryMb(pids);
                    Result(true, extra: new JsonObject { ["before"] = before, ["after"] = after });
                    break;
                }

                default:
                    Result(false, "Unknown message " + type);
                    break;
            }
        }
        catch (Exception e)
        {
            Log.Write("message " + type + ": " + e.Message);
            Result(false, e.Message);
        }
    }

    /// <summary>
    /// Walks up from the exe until it finds ui/ — whether this is a build tree or a
    /// published single directory. Returns a plausible path even when nothing is found,
    /// so the caller logs instead of throwing.
    /// </summary>
    private static string FindWebRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        for (int up = 0; up < 8 && d != null; up++, d = d.Parent)
        {
            var candidate = Path.Combine(d.FullName, "ui");
            if (File.Exists(Path.Combine(candidate, "dashboard", "index.html"))) return candidate;
        }
        Log.Write("ui/ folder not found next to the exe or in any parent — the UI cannot be served.");
        return Path.Combine(AppContext.BaseDirectory, "ui");
    }

    /// <summary>
    /// Taken from the assembly at run time so the title bar, the update check and the
    /// data folder can never disagree with what the build stamped in.
    /// </summary>
    public static readonly string Version =
        typeof(Engine).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
