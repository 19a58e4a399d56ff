/*
 * Puts an icon in the notification area whose menu opens the window, switches the engine's panel
 * between pause, stop and run, or quits, and whose balloon tips carry notices. The owner supplies
 * the show and quit actions and disposes the tray to remove the icon.
 */
namespace EdgeOS.App;

/// <summary>The notification-area icon: open the window, pause or stop the panel, quit.</summary>
internal sealed class Tray : IDisposable
{
    private readonly NotifyIcon _icon;

    public Tray(Engine engine, Action show, Action quit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open EdgeOS", null, (_, _) => show());
        menu.Items.Add(new ToolStripSeparator());
        // The three commands use the same strings that PerfState reports, so the Opening handler
        // can tick whichever one matches.
        var pause = new ToolStripMenuItem("Pause", null, (_, _) => engine.PerfCommand("pause"));
        var stop = new ToolStripMenuItem("Stop", null, (_, _) => engine.PerfCommand("stop"));
        var resume = new ToolStripMenuItem("Resume", null, (_, _) => engine.PerfCommand("run"));
        menu.Items.AddRange(new ToolStripItem[] { pause, stop, resume, new ToolStripSeparator() });
        menu.Items.Add("Quit", null, (_, _) => quit());
        // The check marks follow the engine each time the menu opens.
        menu.Opening += (_, _) =>
        {
            var state = engine.PerfState;
            pause.Checked = state == "pause";
            stop.Checked = state == "stop";
            resume.Checked = state == "run";
        };

        _icon = new NotifyIcon { Icon = AppIcon.Get(), Text = "EdgeOS", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => show();
    }

    public void Notify(string title, string body)
    {
        Log.Write($"tray: {title} — {body}");
        // A balloon that fails to show is only logged, because the notice is already in the log
        // above.
        try { _icon.ShowBalloonTip(5000, title, body, ToolTipIcon.Info); }
        catch (Exception e) { Log.Write("tray: " + e.Message); }
    }

    public void Dispose()
    {
        _icon.Visible = false;
        // The menu is disposed with the icon, since the icon does not own it.
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
