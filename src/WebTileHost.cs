using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EdgeOS.App;

// Web tiles: a web dashboard, Home Assistant, a camera page — anything a browser can show. One
// WebView2 per tile id, reused while the tile stays on the layout, so placing it again doesn't reload
// the page. The WebView2 simply floats over the hosting surface at the tile's rect.
internal sealed class WebTileHost
{
    // Every <video>/<audio> volume the page sets gets multiplied by the tile's level. The level is
    // passed on to iframes by message, so a dashboard full of embeds scales as one. volume throws
    // InvalidStateError outside [0,1], so out of range falls through to the engine as-is.
    private const string VolumeJs = """
        (() => {
          if (window.__edgeosVolume) return;
          const P = HTMLMediaElement.prototype, d = Object.getOwnPropertyDescriptor(P, "volume");
          if (!d || !d.set) return;
          let master = __V__;
          // want: the volume the page asked for; every element that played or was given a volume is
          // tracked by a weak reference (a new Audio() never joins the document, so it is not found by a query).
          const want = new WeakMap(), known = new WeakSet(), refs = new Set();
          const real = m => { try { d.set.call(m, Math.max(0, Math.min(1, (want.has(m) ? want.get(m) : 1) * master))); } catch {} };
          const track = m => { if (!known.has(m)) { known.add(m); refs.add(new WeakRef(m)); } if (!want.has(m)) want.set(m, 1); real(m); };
          Object.defineProperty(P, "volume", { configurable: true, enumerable: d.enumerable,
            get() { return want.has(this) ? want.get(this) : d.get.call(this); },
            set(v) { v = Number(v); if (!(v >= 0 && v <= 1)) return d.set.call(this, v); want.set(this, v); track(this); } });
          const play = P.play;
          P.play = function () { track(this); return play.apply(this, arguments); };
          document.addEventListener("play", e => { if (e.target instanceof HTMLMediaElement) track(e.target); }, true);   // autoplay starts without play()
          window.__edgeosVolume = v => {
            master = Math.max(0, Math.min(1, Number(v) || 0));
            for (const r of [...refs]) { const m = r.deref(); if (m) real(m); else refs.delete(r); }
            for (let i = 0; i < window.frames.length; i++) try { window.frames[i].postMessage({ __edgeosVolume: master }, "*"); } catch {}
          };
          window.addEventListener("message", e => { if (e.source === window.parent && e.source !== window && typeof e.data?.__edgeosVolume === "number") window.__edgeosVolume(e.data.__edgeosVolume); });
        })();
        """;
    private sealed class Tile
    {
        public WebView2 View = null!;
        public bool Ready;
        public bool Muted, Playing;
        public bool? OptMuted;
        public double? OptVolume;
        public string? VolumeScript;
        public string Url = "", Home = "";
        public int Radius;
        public Rectangle Bounds;
        public double Volume = 1, Zoom = 1;
    }
    private readonly Dictionary<string, Tile> _tiles = new();
    private readonly Control _host;
    private bool _hidden;
    public static event Action<JsonObject>? AudioChanged;

    public WebTileHost(Control host) { _host = host; }

    // The WebView2 draws on top of paint, so the rounded corners are carved off with the window region.
    public void Place(string id, string url, Rectangle bounds, int radius, double zoom, bool muted, double volume)
    {
        if (!IsHttp(url)) return;    // a web tile only ever loads http(s)
        Tile? t;
        if (!_tiles.TryGetValue(id, out t))
        {
            // Home is set here so Init, which may finish later, navigates to the first URL.
            t = new Tile { View = new WebView2 { DefaultBackgroundColor = Color.Black }, Home = url };
            _tiles[id] = t;
            t.View.Bounds = bounds;
            _host.Controls.Add(t.View);
            t.View.BringToFront();
            // A tile added while the host is hidden starts hidden.
            t.View.Visible = !_hidden;
            _ = Init(id, t);
        }
        t.Home = url; t.Radius = radius; t.Zoom = zoom;
        // OptMuted and OptVolume hold the last values passed to Place, so a layout that is placed
        // again with unchanged options keeps any mute or level set later through Audio instead of
        // resetting it.
        if (t.OptMuted != muted) { t.OptMuted = muted; t.Muted = muted; }
        volume = Math.Clamp(volume, 0d, 1d);
        // Before Ready the level is only stored; Init pushes it once the core exists.
        if (t.OptVolume != volume) { t.OptVolume = volume; t.Volume = volume; if (t.Ready) _ = PushVolume(t); }
        if (t.Bounds != bounds) { t.Bounds = bounds; t.View.Bounds = bounds; }
        Apply(t);
        Report(id, t);
        // Compared against t.Url, which SourceChanged keeps at the page's current address, so
        // placing the same tile again does not reload it; before Ready, Init navigates to Home
        // instead.
        if (t.Ready && t.Url != url) Navigate(t, url);
    }

    public void Remove(string id)
    {
        if (!_tiles.Remove(id, out var t)) return;
        try { _host.Controls.Remove(t.View); t.View.Dispose(); }
        catch (Exception e) { Log.Write("web tile remove: " + e.Message); }
    }
    /// <summary>
    /// Keys are copied first because Remove changes the dictionary during the loop.
    /// </summary>
    public void Clear() { foreach (var id in _tiles.Keys.ToArray()) Remove(id); }

    // A tile's audio: the level and mute. Mute is applied straight to the WebView; the level goes to
    // the script above, which scales it at the element.
    public void Audio(string id, bool? muted, double? volume)
    {
        if (!_tiles.TryGetValue(id, out var t)) return;
        if (muted is { } m) t.Muted = m;
        // Changes under 0.001 after clamping are ignored, so repeated equal levels do not
        // re-register the script; a mute-only call still reapplies and reports.
        if (volume is { } v && Math.Abs(Math.Clamp(v, 0d, 1d) - t.Volume) > 0.001)
        {
            t.Volume = Math.Clamp(v, 0d, 1d);
            if (t.Ready) _ = PushVolume(t);
        }
        Apply(t);
        Report(id, t);
    }

    // The tile's audio state, reported to whoever listens.
    private static void Report(string id, Tile t) => AudioChanged?.Invoke(new JsonObject
    {
        ["type"] = "WEB_AUDIO", ["id"] = id, ["playing"] = t.Playing, ["muted"] = t.Muted,
        ["volume"] = (int)Math.Round(t.Volume * 100),
    });

    // The scaling script's master level, pushed to the page now and to every navigation after.
    private static async Task PushVolume(Tile t)
    {
        try
        {
            var core = t.View.CoreWebView2;
            // Invariant culture keeps a dot as the separator so the literal is valid JavaScript,
            // e.g. 0.35 becomes "0.35", never "0,35".
            var v = t.Volume.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            // Each push registers a new script carrying the level as a literal and only then drops
            // the previous one, so at most one version runs on later documents and none is missing
            // in between. The previous one is read after the await, as pushes can overlap across it.
            var added = await core.AddScriptToExecuteOnDocumentCreatedAsync(VolumeJs.Replace("__V__", v));
            var old = t.VolumeScript;
            t.VolumeScript = added;
            if (old != null) core.RemoveScriptToExecuteOnDocumentCreated(old);
            // Documents already loaded get the level now.
            await core.ExecuteScriptAsync($"window.__edgeosVolume && window.__edgeosVolume({v})");
        }
        catch (Exception e) { Log.Write("web tile volume: " + e.Message); }
    }

    public void Nav(string id, string action, string url)
    {
        // Navigation commands before Ready are dropped, since CoreWebView2 is not available yet.
        if (!_tiles.TryGetValue(id, out var t) || !t.Ready) return;
        var core = t.View.CoreWebView2;
        try
        {
            switch (action)
            {
                case "back": if (core.CanGoBack) core.GoBack(); break;
                case "forward": if (core.CanGoForward) core.GoForward(); break;
                case "reload": core.Reload(); break;
                case "home": Navigate(t, t.Home); break;
                case "go": if (IsHttp(url)) Navigate(t, url); break;
            }
        }
        catch (Exception e) { Log.Write("web tile nav: " + e.Message); }
    }

    private static bool IsHttp(string url) =>
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    private async Task Init(string id, Tile t)
    {
        Tile? c;
        try
        {
            var view = t.View;
            var env = await WebView.Environment();
            await view.EnsureCoreWebView2Async(env);
            // The await above lets Remove or Clear run and dispose this view; a tile id placed
            // again gets a new Tile, so comparing references keeps a stale Init from touching the
            // replacement.
            if (!_tiles.TryGetValue(id, out c) || c != t) return;           // torn down meanwhile
            var core = t.View.CoreWebView2;
            var s = core.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.AreDevToolsEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            // Popups are loaded in the same tile instead of a new window; NavigationStarting then
            // still rejects anything not http(s).
            core.NewWindowRequested += (_, e) => { e.Handled = true; try { core.Navigate(e.Uri); } catch {} };
            // Enforces the http(s)-only rule for links, redirects and history too, not just for
            // URLs passed in.
            core.NavigationStarting += (_, e) => { if (!IsHttp(e.Uri)) e.Cancel = true; };
            // Keeps t.Url at the page's actual address so redirects do not trigger a new
            // navigation from Place.
            core.SourceChanged += (_, _) => { try { t.Url = core.Source; } catch {} };
            core.IsDocumentPlayingAudioChanged += (_, _) => { try { t.Playing = core.IsDocumentPlayingAudio; } catch {} Report(id, t); };
            // The level script is registered before the first Navigate so the first document
            // already scales its media; awaiting it delays Ready until then.
            await PushVolume(t);       // the level, before any navigation plays
            // Checked again because PushVolume awaited; without it a removed tile would be marked
            // ready and navigated on a disposed view.
            if (!_tiles.TryGetValue(id, out c) || c != t) return;           // torn down meanwhile
            t.Ready = true;
            Apply(t);
            Navigate(t, t.Home);
            Report(id, t);
        }
        catch (Exception e) { Log.Write("web tile: " + e.Message); }
    }

    // t.Url tracks where the page claims to be, so a redirect does not look like a new navigation and
    // reload the same URL forever.
    private static void Navigate(Tile t, string url) { t.Url = url; try { t.View.CoreWebView2.Navigate(url); } catch (Exception e) { Log.Write("web tile navigate: " + e.Message); } }

    private void Apply(Tile t)
    {
        try
        {
            var r = t.View.ClientRectangle;
            if (t.Radius > 0 && r.Width > 0 && r.Height > 0)
            {
                // The corner diameter is capped by the shorter side, e.g. radius 40 on a
                // 60-pixel-high tile gives 60, so the arcs never overlap past the edges.
                var d = Math.Min(t.Radius * 2, Math.Min(r.Width, r.Height));
                using var path = new GraphicsPath();
                path.AddArc(r.X, r.Y, d, d, 180f, 90f);
                path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
                path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
                path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
                path.CloseFigure();
                t.View.Region = new Region(path);
            }
            else t.View.Region = null;
        }
        catch {}
        // Region is applied even before Ready; mute and zoom need the core, which only exists once
        // Init finishes.
        if (!t.Ready) return;
        // Hiding the host mutes every tile without touching t.Muted, so showing it again restores
        // each tile's own mute.
        try { t.View.CoreWebView2.IsMuted = t.Muted || _hidden; } catch {}
        // A zero or negative zoom falls back to 1.
        try { t.View.ZoomFactor = t.Zoom > 0 ? t.Zoom : 1; } catch {}
    }

    public void SetVisible(bool on)
    {
        _hidden = !on;
        foreach (var t in _tiles.Values)
        {
            try { t.View.Visible = on; }
            catch {}
            Apply(t);
        }
    }
}
