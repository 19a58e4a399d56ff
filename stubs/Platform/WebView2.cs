// Stand-in for Microsoft.Web.WebView2 (the Edge WebView2 control), which needs Windows and its
// browser runtime. A plain control that draws the address it was sent to; navigation sets the
// core's Source and raises SourceChanged; nothing is rendered or run.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            // This stub only creates the user data folder and ignores browserExecutableFolder; the
            // real call looks for the WebView2 runtime and fails when none is installed.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public sealed class CoreWebView2
    {
        private readonly Control _view;
        private readonly Dictionary<string, string> _scripts = new();
        private readonly List<string> _history = new();
        private int _at = -1, _nextScript;

        internal CoreWebView2(Control view) { _view = view; }

        public CoreWebView2Settings Settings { get; } = new();
        public string Source => _at >= 0 ? _history[_at] : "about:blank";
        public bool IsMuted { get; set; }
        /// <summary>
        /// This stub always gives false here and never raises IsDocumentPlayingAudioChanged, where
        /// the real control reports, and signals changes in, whether the page is playing audio.
        /// </summary>
        public bool IsDocumentPlayingAudio => false;
        public bool IsSuspended { get; private set; }
        public bool CanGoBack => _at > 0;
        public bool CanGoForward => _at < _history.Count - 1;
        /// <summary>The stand-in runs no browser process; this process stands for it.</summary>
        public uint BrowserProcessId => (uint)System.Diagnostics.Process.GetCurrentProcess().Id;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public event EventHandler<object>? IsDocumentPlayingAudioChanged;

        /// <summary>
        /// This stub raises NavigationStarting and SourceChanged within this call, while the real
        /// Navigate returns at once and raises them later; no NavigationCompleted follows here.
        /// </summary>
        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            _history.RemoveRange(_at + 1, _history.Count - _at - 1);
            _history.Add(uri);
            _at = _history.Count - 1;
            Changed();
        }

        public void GoBack() { if (CanGoBack) { _at--; Changed(); } }
        public void GoForward() { if (CanGoForward) { _at++; Changed(); } }
        public void Reload() => _view.Invalidate();

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var id = "script-" + ++_nextScript;
            _scripts[id] = javaScript;
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id) => _scripts.Remove(id);

        /// <summary>No page runs here, so every script answers JSON null.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public Task<bool> TrySuspendAsync() { IsSuspended = true; return Task.FromResult(true); }
        public void Resume() => IsSuspended = false;

        private void Changed()
        {
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            _view.Invalidate();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Color _background = Color.White;

        public WebView2()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public double ZoomFactor { get; set; } = 1;

        public Color DefaultBackgroundColor
        {
            get => _background;
            set { _background = value; BackColor = value; Invalidate(); }
        }

        // Like the real control, the core comes later on the UI thread, never within the call.
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            await Task.Yield();
            CoreWebView2 ??= new CoreWebView2(this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var text = CoreWebView2?.Source ?? "";
            using var brush = new SolidBrush(_background.GetBrightness() > 0.5f ? Color.Black : Color.White);
            e.Graphics.DrawString(text, Font, brush, 8, 8);
        }
    }
}
