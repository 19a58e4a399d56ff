/*
 * Checks panel detection, Desktop Mode, the taskbar, web tiles, the PC's numbers, running apps and
 * automation, and holds the helpers the other test classes import statically. World writes lines
 * that describe monitors and windows to a file and points EDGEOS_WORLD at it; tests that change
 * the world set it back with World(null) in finally. Program starts a real sleeping process, and
 * window lines name its id, so each window belongs to a program name. The tests wait for pushed
 * STATE messages until the engine reflects the new world.
 */
using System.Diagnostics;
using EdgeOS.App;

namespace EdgeOS.Tests;

/// <summary>The panel, Desktop Mode, the taskbar, the PC's numbers and the app in front, on the
/// stand-in's worlds.</summary>
[Collection("engine")]
public class PanelTests
{
    /// <summary>
    /// Grows by one "x" on each World call, so the files are world1.txt, world2.txt and so on, each
    /// with a new name.
    /// </summary>
    private static string _n = "";

    /// <summary>Points the Windows stand-in at a world of these lines; null for the default world.</summary>
    internal static void World(params string[]? lines)
    {
        // Null removes the variable, which means the default world.
        if (lines == null) { Environment.SetEnvironmentVariable("EDGEOS_WORLD", null); return; }
        var path = Path.Combine(TestEnv.Home, "world" + (_n += "x").Length + ".txt");
        File.WriteAllLines(path, lines);
        Environment.SetEnvironmentVariable("EDGEOS_WORLD", path);
    }

    /// <summary>
    /// Gives "" when no log exists yet, so callers can take its Length before anything has been
    /// written.
    /// </summary>
    internal static string StandInLog() =>
        File.Exists(Path.Combine(TestEnv.Home, "standin.log")) ? File.ReadAllText(Path.Combine(TestEnv.Home, "standin.log")) : "";

    /// <summary>A process with that name, for windows to belong to.</summary>
    internal static Process Program(string name)
    {
        var exe = Path.Combine(TestEnv.Home, name);
        // A copy of /bin/sleep under the given name, made once and reused; the chmod makes sure it
        // can run.
        if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
        Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        // The argument 300 keeps it alive for 300 seconds unless a test kills it first.
        return Process.Start(new ProcessStartInfo(exe, "300") { UseShellExecute = false })!;
    }

    /// <summary>
    /// Waits for a STATE whose edge part matches and returns that part.
    /// </summary>
    private static JsonObject EdgeWhen(Surface s, Func<JsonObject, bool> match) =>
        (JsonObject)s.Next(m => (string?)m["type"] == "STATE" && match((JsonObject)m["edge"]!))["edge"]!;

    [Fact]
    public void ThePanelIsFoundAndDesktopModeOpensOnIt()
    {
        World(null);
        using var desk = Surface.Connect("desktop");
        var edge = EdgeWhen(desk, e => (bool)e["found"]! && (bool)e["desktopWindow"]!);
        Assert.Equal("desktop", (string?)edge["mode"]);
        // The default world puts the panel at monitor index 1, 2560×720 at y 1080, the same layout
        // other tests write themselves.
        Assert.Equal(1, (int)edge["monitorIndex"]!);
        Assert.Equal("""{"x":0,"y":1080,"w":2560,"h":720}""", edge["bounds"]!.ToJsonString());
    }

    [Fact]
    public void AnIcueWindowOverThePanelIsWidgetModeAndNoPanelIsNotFound()
    {
        using var icue = Program("iCUE");
        try
        {
            World("monitor DEL40F2 0 0 1920 1080 primary", "monitor CRXED01 0 1080 2560 720",
                  $"window Qt5QWindowIcon {icue.Id} 0 1080 2560 720 -- iCUE");
            using var desk = Surface.Connect("desktop");
            // A window covering the panel's whole area puts the panel in widget mode.
            Assert.Equal("widget", (string?)EdgeWhen(desk, e => (string?)e["mode"] == "widget")["mode"]);

            // With only the primary monitor left, the next STATE reports the panel as not found.
            World("monitor DEL40F2 0 0 1920 1080 primary");
            var gone = EdgeWhen(desk, e => !(bool)e["found"]!);
            Assert.StartsWith("No XENEON EDGE display found", (string?)gone["detail"]);
            // The engine started without the panel: its first detection said so too.
            Assert.StartsWith("EDGE: NotFound — No XENEON EDGE display found",
                System.Text.RegularExpressions.Regex.Match(PerformanceTests.EngineLog(), "EDGE: .*").Value);
        }
        finally { icue.Kill(); World(null); }
    }

    [Fact]
    public void TheTaskbarOnThePanelIsHiddenAndGivenBack()
    {
        World(null);
        using var app = Surface.Connect("app");
        using var desk = Surface.Connect("desktop");
        EdgeWhen(desk, e => (bool)e["found"]! && (bool)e["desktopWindow"]!);
        app.Request("SET", new JsonObject { ["patch"] = new JsonObject { ["edgeTaskbar"] = "hide" } });
        // Hiding targets Shell_SecondaryTrayWnd, the tray window on the panel; showing again uses
        // SW_SHOWNA.
        Wait(() => StandInLog().Contains("ShowWindow 0x10020 Shell_SecondaryTrayWnd SW_HIDE"));
        app.Request("SET", new JsonObject { ["patch"] = new JsonObject { ["edgeTaskbar"] = "show" } });
        Wait(() => StandInLog().Contains("ShowWindow 0x10020 Shell_SecondaryTrayWnd SW_SHOWNA"));
        // The primary Shell_TrayWnd is never hidden.
        Assert.DoesNotContain("Shell_TrayWnd SW_HIDE", StandInLog());
    }

    [Fact]
    public void WebTilesAreHostedOnlyByTheDesktopModeWindow()
    {
        World(null);
        using var app = Surface.Connect("app");
        using var desk = Surface.Connect("desktop");
        EdgeWhen(desk, e => (bool)e["found"]! && (bool)e["desktopWindow"]!);
        var tile = new JsonObject { ["id"] = "ha", ["url"] = "http://127.0.0.1:57140/app/", ["x"] = 10, ["y"] = 10, ["w"] = 400, ["h"] = 300, ["volume"] = 35 };
        // A copy goes to the app surface, which refuses it, and the original goes to the desktop
        // surface.
        Assert.Equal("Web tiles only live in Desktop Mode.", (string?)app.Command("web.place", tile.DeepClone().AsObject())["message"]);
        Assert.True((bool)desk.Command("web.place", tile)["ok"]!);
        // Placing the tile pushes WEB_AUDIO with its id and the volume it was given.
        var audio = desk.Next("WEB_AUDIO");
        Assert.Equal("ha", (string?)audio["id"]);
        Assert.Equal(35, (int)audio["volume"]!);
        desk.Command("web.audio", new JsonObject { ["id"] = "ha", ["muted"] = true });
        // Muting pushes another WEB_AUDIO, this one with muted set to true.
        desk.Next(m => (string?)m["type"] == "WEB_AUDIO" && (bool)m["muted"]!);
        // Removed so the tile doesn't stay in Desktop Mode for later tests.
        desk.Command("web.remove", new JsonObject { ["id"] = "ha" });
    }

    /// <summary>
    /// Polls every 100 ms and fails with a message once ms (10 s by default) has passed.
    /// </summary>
    internal static void Wait(Func<bool> done, int ms = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done()) { Assert.True(DateTime.UtcNow < until, "It did not happen in time."); Thread.Sleep(100); }
    }

    [Fact]
    public void StateCarriesTheMachinesCpuAndRealMemory()
    {
        using var desk = Surface.Connect("desktop");
        var sys = desk.Next("STATE")["system"]!;
        var kb = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
        // ramTotal is in GiB: MemTotal in kB ÷ 1048576, to one decimal; for example 8000000 kB
        // gives 7.6.
        Assert.Equal(Math.Round(long.Parse(kb) / 1048576.0, 1), (double)sys["ramTotal"]!, 1);
        var cpu = new HashSet<double>();
        var until = DateTime.UtcNow.AddSeconds(20);
        while (cpu.Count < 2 && DateTime.UtcNow < until) cpu.Add((double)desk.Next("STATE")["system"]!["cpu"]!);
        Assert.True(cpu.Count >= 2, "The CPU figure never moved.");
    }

    [Fact]
    public void RunningAppsListsTheVisibleTitledWindowsByTheirPrograms()
    {
        using var editor = Program("notepad");
        try
        {
            // Of a titled visible window, a hidden one from the same process and an untitled
            // window, only the first is listed, named by its process.
            World("monitor DEL40F2 0 0 1920 1080 primary", $"window Notepad {editor.Id} 10 10 800 600 -- notes.txt - Notepad",
                  $"window Hidden {editor.Id} 10 10 80 60 hidden -- hidden one", "window Untitled 1 0 0 10 10");
            using var app = Surface.Connect("app");
            var apps = app.Request("RUNNING_APPS")["apps"]!.AsArray();
            var one = Assert.Single(apps);
            Assert.Equal("notepad", (string?)one!["name"]);
            Assert.Equal("notes.txt - Notepad", (string?)one["title"]);
        }
        finally { editor.Kill(); World(null); }
    }

    [Fact]
    public void AutomationFollowsTheAppInFrontOnlyBehindTheLicence()
    {
        using var game = Program("game");
        try
        {
            World("monitor DEL40F2 0 0 1920 1080 primary", $"window Game {game.Id} 0 0 1920 1080 foreground -- The Game");
            // Enables automation and gives the "gaming" profile the app "game.exe"; the running
            // process is named "game".
            Settings.Update(d =>
            {
                d["automation"] = JsonNode.Parse("""{"enabled":true,"fallback":""}""");
                d["profiles"]!.AsArray().OfType<JsonObject>().First(p => (string?)p["id"] == "gaming")["automation"] =
                    JsonNode.Parse("""{"apps":[{"name":"game.exe"}]}""");
            });
            var auto = new ProfileAutomation();
            // On the Free tier nothing is chosen, though the foreground program is already known.
            Assert.Null(auto.Evaluate(Tier.Free));
            Assert.Equal("game", auto.Foreground);
            Assert.Equal("gaming", auto.Evaluate(Tier.Pro));
            // A second Pro evaluation with nothing changed returns null.
            Assert.Null(auto.Evaluate(Tier.Pro));          // only a change is reported
        }
        finally
        {
            // Switches automation off again; the profile's app list is left as set.
            Settings.Update(d => d["automation"] = JsonNode.Parse("""{"enabled":false,"fallback":""}"""));
            game.Kill();
            World(null);
        }
    }
}
