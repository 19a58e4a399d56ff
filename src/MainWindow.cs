using Microsoft.Web.WebView2.WinForms;

namespace EdgeOS.App;

/// <summary>The EdgeOS app window: the interface's app page in a browser view that fills it.</summary>
internal sealed class MainWindow : Form
{
    private readonly WebView2 _view = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(9, 9, 11) };

    public MainWindow(string url)
    {
        Text = "EdgeOS";
        Icon = AppIcon.Get();
        BackColor = Color.FromArgb(9, 9, 11);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1280, 800);
        MinimumSize = new Size(800, 560);
        Controls.Add(_view);
        _ = WebView.Open(_view, url, "app window");
    }

    /// <summary>Shows the window, out of the taskbar if minimized, in front of everything.</summary>
    public void Reveal()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>A hidden or minimized window's page is suspended, and resumed when it is seen again.</summary>
    public void Rest(bool rest)
    {
        var core = _view.CoreWebView2;
        if (core == null) return;
        try
        {
            if (rest) _ = core.TrySuspendAsync();
            else if (core.IsSuspended) core.Resume();
        }
        catch (Exception e) { Log.Write("app window rest: " + e.Message); }
    }
}
