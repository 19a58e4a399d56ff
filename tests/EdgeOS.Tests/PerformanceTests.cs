/*
 * Checks pausing and stopping the panel by hand, by rule and from the tray, and what the engine
 * reports about its own cost. The injected EngineHost runs code on the UI thread through OnUi and
 * returns the result, which the tests need for counting open forms and clicking menu items. Rules
 * changed through SET are set back to "run" in finally for the tests that follow.
 */
using EdgeOS.App;
using static EdgeOS.Tests.PanelTests;

namespace EdgeOS.Tests;

/// <summary>Pausing and stopping the panel by hand and by rule, and what the interface costs.</summary>
[Collection("engine")]
public class PerformanceTests(EngineHost host)
{
    /// <summary>
    /// Counts the open DesktopWindow forms on the UI thread.
    /// </summary>
    private int DesktopWindows() => host.OnUi(() => Application.OpenForms.OfType<DesktopWindow>().Count());

    /// <summary>
    /// The panel's area in the world lines, 2560×720 at y 1080, given to Evaluate.
    /// </summary>
    private static readonly Native.RECT Panel = new() { Left = 0, Top = 1080, Right = 2560, Bottom = 1800 };

    private static JsonObject Rules(string json) => (JsonObject)JsonNode.Parse(json)!;

    internal static string EngineLog() => File.ReadAllText(Path.Combine(Log.DataDir, "edgeos.log"));

    [Fact]
    public void PauseWakeStopAndResumeByHand()
    {
        World(null);
        using var app = Surface.Connect("app");
        using var desk = Surface.Connect("desktop");
        desk.Next(m => (string?)m["type"] == "STATE" && (bool)m["edge"]!["found"]! && (bool)m["edge"]!["desktopWindow"]!);

        // The reply carries the new state, and a PERF message also reaches the app surface.
        Assert.Equal("pause", (string?)desk.Command("perf.pause")["perf"]!["state"]);
        app.Next(m => (string?)m["type"] == "PERF" && (string?)m["perf"]!["state"] == "pause");
        Assert.Contains("Performance: pause (paused by hand)", EngineLog());

        // Waking runs the panel again and sets a wokenUntil time.
        var woken = desk.Command("perf.wake")["perf"]!;
        Assert.Equal("run", (string?)woken["state"]);
        Assert.NotNull((string?)woken["wokenUntil"]);

        try
        {
            Assert.Equal("stop", (string?)desk.Command("perf.stop")["perf"]!["state"]);
            // Stopping closes the Desktop Mode window.
            Wait(() => DesktopWindows() == 0);
        }
        finally { Assert.Equal("run", (string?)app.Command("perf.resume")["perf"]!["state"]); }
        // Resuming, done in finally so it happens even on failure, opens the window again.
        Wait(() => DesktopWindows() == 1);
    }

    [Fact]
    public void AGameFullScreenOnAnotherMonitorPausesThePanel()
    {
        using var game = Program("game");
        using var app = Surface.Connect("app");
        try
        {
            // Full screen pauses and maximized runs; the game's window below fills the primary
            // monitor.
            app.Request("SET", new JsonObject { ["patch"] = Rules("""{"performance":{"fullscreen":"pause","maximized":"run","apps":[]}}""") });
            World("monitor DEL40F2 0 0 1920 1080 primary", "monitor CRXED01 0 1080 2560 720",
                  $"window Game {game.Id} 0 0 1920 1080 foreground -- The Game");
            var perf = app.Next(m => (string?)m["type"] == "PERF" && (string?)m["perf"]!["state"] == "pause")["perf"]!;
            // The reason names the program, here "game".
            Assert.Equal("game is full screen", (string?)perf["reason"]);
        }
        finally
        {
            app.Request("SET", new JsonObject { ["patch"] = Rules("""{"performance":{"fullscreen":"run","maximized":"run","apps":[]}}""") });
            game.Kill();
            World(null);
        }
    }

    [Fact]
    public void TheGovernorsRules()
    {
        using var game = Program("game");
        try
        {
            var stats = new SystemStats();
            var cfg = Rules("""{"fullscreen":"pause","maximized":"run","apps":[],"usage":{"enabled":false}}""");
            var gov = new PerformanceGovernor();

            // Full screen on the panel itself is EdgeOS's own window: it never counts.
            World("monitor DEL40F2 0 0 1920 1080 primary", "monitor CRXED01 0 1080 2560 720",
                  $"window Game {game.Id} 0 1080 2560 720 foreground -- The Game");
            // A full-screen window on the panel's own area doesn't count: nothing changes and the
            // state stays "run".
            Assert.False(gov.Evaluate(cfg, stats, Panel));
            Assert.Equal("run", gov.State);

            // The usage rule acts only once the figure has stayed up for its seconds.
            stats.Sample();
            // With percent 0, any RAM use exceeds the limit; a new governor starts the one-second
            // count afresh.
            cfg["usage"] = Rules("""{"enabled":true,"metric":"ram","percent":0,"seconds":1,"action":"stop"}""");
            gov = new PerformanceGovernor();
            Assert.False(gov.Evaluate(cfg, stats, Panel));
            Thread.Sleep(1100);
            // After 1.1 s the figure has stayed up past its second, so the state changes to
            // "stop".
            Assert.True(gov.Evaluate(cfg, stats, Panel));
            Assert.Equal("stop", gov.State);
            Assert.StartsWith("RAM at", gov.Reason);
        }
        finally { game.Kill(); World(null); }
    }

    [Fact]
    public void TheTrayMenuOpensPausesResumesAndQuits()
    {
        int shown = 0, quit = 0;
        var items = host.OnUi(() =>
        {
            var tray = new Tray(host.Engine, () => shown++, () => quit++);
            tray.Notify("EdgeOS", "Tray check.");
            // The private _icon field is read by reflection to reach the menu items, keyed by
            // their text.
            var icon = (NotifyIcon)typeof(Tray).GetField("_icon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(tray)!;
            return (tray, icon.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().ToDictionary(i => i.Text));
        });
        try
        {
            host.OnUi(() => { items.Item2["Pause"].PerformClick(); return 0; });
            Assert.Equal("pause", host.Engine.PerfState);
            // "Open EdgeOS" and "Quit" each call their callback once, which shows as (1, 1).
            host.OnUi(() => { items.Item2["Resume"].PerformClick(); items.Item2["Open EdgeOS"].PerformClick(); items.Item2["Quit"].PerformClick(); return 0; });
            Assert.Equal("run", host.Engine.PerfState);
            Assert.Equal((1, 1), (shown, quit));
            Assert.Contains("tray: EdgeOS — Tray check.", EngineLog());
        }
        finally { host.OnUi(() => { items.tray.Dispose(); return 0; }); }
    }

    [Fact]
    public void WhatTheInterfaceCostsAndGivingMemoryBack()
    {
        using var app = Surface.Connect("app");
        var usage = app.Request("PERF_STATS")["usage"]!;
        var engine = usage["processes"]!.AsArray().Single(p => (string?)p!["role"] == "engine")!;
        // The engine entry's pid is this test process, so the engine runs in the same process as
        // the tests.
        Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, (int)engine["pid"]!);
        Assert.True((double)engine["workingSetMb"]! > 0);

        // Giving memory back reports figures from before and after.
        var freed = app.Request("FREE_MEMORY");
        Assert.True((bool)freed["ok"]!);
        Assert.NotNull(freed["before"]);
        Assert.NotNull(freed["after"]);
    }
}
