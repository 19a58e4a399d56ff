using System.Threading;
using Microsoft.Web.WebView2.Core;
using Velopack;

namespace EdgeOS.App;

internal static class Program
{
    private const string MutexName = "EdgeOS.App";
    private const string OpenEventName = "EdgeOS.OpenWindow";

    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack install/update/uninstall lifecycle. Hooks run before anything else:
        // after install an enabled autostart entry is registered again.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ =>
            {
                if (Autostart.IsEnabled()) Autostart.Set(true);
                UninstallEntry.Quiet();
            })
            .OnBeforeUninstallFastCallback(_ =>
            {
                // Runs while EdgeOS is still installed; the goodbye UI is delegated to a
                // detached process.
                Autostart.Set(false);
                Protocol.Unregister();
                EdgeTaskbar.RestoreAfterCrash();
                Goodbye.Launch();
            })
            .Run();

        // The goodbye process exits here, before logging and the single-instance check, so it can
        // run beside the uninstaller.
        if (args.Contains(Goodbye.Arg)) { Goodbye.Run(); return; }

        Log.Init();

        // The using keeps the mutex referenced and owned until Main returns.
        using var mutex = new Mutex(initiallyOwned: false, MutexName);
        bool first;
        // A zero timeout never blocks; an abandoned mutex means the previous owner died, and
        // ownership passes to this instance.
        try { first = mutex.WaitOne(TimeSpan.Zero); }
        catch (AbandonedMutexException) { first = true; }

        if (!first)
        {
            try
            {
                // A later instance only signals the running one and exits.
                using var ev = EventWaitHandle.OpenExisting(OpenEventName);
                ev.Set();                                  // ask the running instance to show
            }
            catch { /* it will show itself */ }
            return;
        }

        Log.Write($"EdgeOS {Engine.Version} starting" + (args.Length > 0 ? " (" + string.Join(" ", args) + ")" : ""));
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Log.Write("UI exception: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("Fatal: " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Write("Task exception: " + e.Exception); e.SetObserved(); };

        Settings.Load();
        Protocol.Register();                               // edgeos:// deep links
        UninstallEntry.Quiet();
        // With --no-autostart, the autostart entry is left as it is.
        if (!args.Contains("--no-autostart")) Autostart.Set(Settings.Autostart);

        // The event is created only by the instance that owns the mutex; AutoReset means each Set
        // shows the window once.
        var openEvent = new EventWaitHandle(false, EventResetMode.AutoReset, OpenEventName);
        try
        {
            // Autostart launches, background launches and launch deep links start without a
            // window.
            bool startHidden = args.Contains("--startup") || args.Contains("--background") ||
                               args.Any(a => a.StartsWith("edgeos://launch"));

            Application.Run(new EdgeOSContext(openEvent, startHidden));
            Log.Write("EdgeOS stopped");
        }
        finally { openEvent.Dispose(); }
    }
}

/// <summary>
/// Owns the lifetime of the EdgeOS shell: engine, tray, and the app window.
/// </summary>
internal sealed class EdgeOSContext : ApplicationContext
{
    private readonly Engine _engine;
    private readonly Tray _tray;
    private MainWindow? _window;

    public EdgeOSContext(EventWaitHandle openEvent, bool startHidden)
    {
        // The UI context is installed before the Engine is created, so the engine and later posts
        // can run on this thread.
        var ui = new WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(ui);

        _engine = new Engine(ui) { OpenAppWindow = ShowWindow, QuitApp = Quit };
        _engine.Start();
        _tray = new Tray(_engine, ShowWindow, Quit);

        // The last announced version is remembered, so each ready update raises one balloon.
        string told = "";
        _engine.Updates.Changed += () => ui.Post(_ =>
        {
            var j = _engine.Updates.ToJson();
            var latest = j["latest"]?.GetValue<string>() ?? "";
            if (j["state"]?.GetValue<string>() != "ready" || latest == told) return;
            told = latest;
            _tray.Notify("EdgeOS update ready", $"EdgeOS {latest} is downloaded. Restart it from Settings, or it installs the next time EdgeOS starts.");
        }, null);

        // The wait is infinite and is not once-only, so every signal from another instance
        // reopens the window.
        ThreadPool.RegisterWaitForSingleObject(openEvent, (_, _) =>
            ui.Post(_ => ShowWindow(), null), null, Timeout.Infinite, false);

        if (startHidden)
        {
            // Autostart launch: come up in the background; the first detection gets a balloon.
            _engine.EdgeChanged += FirstDetectionBalloon;
        }
        else
        {
            ShowWindow();
        }
    }

    private void FirstDetectionBalloon()
    {
        // The handler unsubscribes first, so only the first detection raises a balloon.
        _engine.EdgeChanged -= FirstDetectionBalloon;
        var e = _engine.Edge;
        _tray.Notify("EdgeOS",
            e.Found ? $"XENEON EDGE found — {(e.Mode == EdgeMode.Widget ? "Widget" : "Desktop")} Mode."
                    : "No XENEON EDGE display found.");
    }

    private void ShowWindow()
    {
        // A closed window is disposed, so it is created again on the next show.
        if (_window == null || _window.IsDisposed)
        {
            _window = new MainWindow($"http://127.0.0.1:{Engine.Port}/app/?surface=app");
            var w = _window;
            // Tell the engine whether the window is on screen; rest it while hidden when allowed.
            EventHandler state = (_, _) =>
            {
                bool visible = w.Visible && w.WindowState != FormWindowState.Minimized;
                _engine.SetAppVisible(visible);
                // The window rests only while hidden or minimized, and only when the engine allows
                // it.
                w.Rest(!visible && _engine.RestAppWindow);
            };
            w.VisibleChanged += state;
            w.Resize += state;
        }
        _window.Reveal();
    }

    private void Quit()
    {
        // The engine stops before the tray and window go away, and the message loop ends last.
        _engine.Stop();
        _tray.Dispose();
        _window?.Dispose();
        ExitThread();
    }
}
