/*
 * Checks how the engine drives outside programs and the shell. Some tests go through a Surface
 * connection, which sends requests and commands and reads the replies. Others call Steam,
 * WallpaperEngine, ObsStudio and WeScene directly. Effects that leave the process are checked in
 * StandInLog: each test records the log's length first, then uses Wait from PanelTests to search
 * only the text written after that point. The class is in the "engine" xUnit collection, so its
 * tests never run in parallel with the other classes in that collection.
 */
using System.Drawing;
using EdgeOS.App;
using static EdgeOS.Tests.PanelTests;

namespace EdgeOS.Tests;

/// <summary>Steam, Wallpaper Engine, OBS and the shell, on the stand-in installs.</summary>
[Collection("engine")]
public class HostTests
{
    /// <summary>
    /// Project id shared by two tests, so ProjectFile and Properties both resolve the same scene
    /// project.
    /// </summary>
    private const string Scene = "2871243191";

    [Fact]
    public void WallpaperEngineProjectsAreListedAndServed()
    {
        using var app = Surface.Connect("app");
        Assert.True((bool)app.Request("WE_STATUS")["installed"]!);
        var items = app.Request("WE_LIBRARY")["items"]!.AsArray();
        // The library lists exactly three items, in this order; the assertions below rely on it,
        // using index 0 for the still, 1 for the web page and 2 for the video.
        Assert.Equal(new[] { "scene", "web", "video" }, items.Select(i => (string?)i!["type"]));
        Assert.Equal("/we/neon-loop/loop.webm", (string?)items[2]!["video"]);
        // The library gives addresses as paths, so they are resolved against this base address.
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:57140") };
        // The served web project begins with a script tag that loads we-shim.js, ahead of whatever
        // the project itself holds.
        Assert.StartsWith("<!doctype html><script src=\"/dashboard/we-shim.js\"></script>",
            http.GetStringAsync((string)items[1]!["web"]!).Result);
        using var still = http.GetAsync((string)items[0]!["still"]!).Result;
        Assert.Equal("image/jpeg", still.Content.Headers.ContentType!.MediaType);
        using var jpeg = Image.FromStream(still.Content.ReadAsStreamAsync().Result);
        Assert.Equal(320, jpeg.Width);      // the preview's width
    }

    [Fact]
    public void TheIntegrationsArePremium()
    {
        using var app = Surface.Connect("app");
        Assert.Equal("Integrations are part of EdgeOS Premium.", (string?)app.Command("we.next")["message"]);
        Assert.Equal("The Steam Launcher is part of EdgeOS Premium.", (string?)app.Request("STEAM_LIBRARY")["message"]);
        Assert.Equal("Streaming widgets are part of EdgeOS Premium.", (string?)app.Request("OBS_DETECT")["message"]);
        Assert.Equal("The Virtual Stream Deck is part of EdgeOS Premium.", (string?)app.Command("deck.use", new JsonObject { ["name"] = "EdgeOS" })["message"]);
    }

    [Fact]
    public void BehindTheLicenceSteamWallpaperEngineAndObsAreDriven()
    {
        // Steam.Library("") yields five games in this fixed order; the last one is mid-download at
        // 0.375 and game 620 has a playtime of 2710.
        var games = Steam.Library("")["games"]!.AsArray();
        Assert.Equal(new[] { "413150", "620", "431960", "1145360", "892970" }, games.Select(g => (string?)g!["id"]));
        var valheim = games.Last()!;
        Assert.Equal("downloading", (string?)valheim["state"]);
        Assert.Equal(0.375, (double)valheim["progress"]!);
        Assert.Equal(2710, (long)games[1]!["playtime"]!);
        // Launching fails here with an error, yet Art still resolves the capsule image's cache
        // path, so looking up art doesn't depend on Steam opening.
        Assert.StartsWith("Could not open Steam: ", Steam.Launch("620").Error);
        Assert.EndsWith("librarycache/620/library_600x900.jpg", Steam.Art("620", "capsule").Result);

        // The log's length is taken before Open, so both Waits below match only lines this test
        // caused.
        var before = StandInLog().Length;
        var project = WallpaperEngine.ProjectFile(Scene)!;
        // Monitor 1 is passed through to the command line as "-monitor 1", together with the
        // project file's full path.
        Assert.True(WallpaperEngine.Open(project, 1));
        Wait(() => StandInLog().Substring(before).Contains($"wallpaper64.exe -control openWallpaper -file {project} -monitor 1"));

        // Only Detect(true) includes the password; Detect(false) leaves the key out entirely.
        var obs = ObsStudio.Detect(true);
        Assert.Equal(4455, (int)obs["port"]!);
        Assert.Equal("edge-standin-7Qm2", (string?)obs["password"]);
        Assert.False(ObsStudio.Detect(false).ContainsKey("password"));
        Assert.True(ObsStudio.Launch().ok);
        Wait(() => StandInLog().Substring(before).Contains("obs64.exe"));
    }

    [Fact]
    public void TheShellOpensOnlyWebLinksAndRevealsTheWidgetPackage()
    {
        using var app = Surface.Connect("app");
        var web = app.Command("openUrl", new JsonObject { ["url"] = "https://example.org" });
        Assert.False((bool)web["ok"]!);                         // Mono's shell runs programs only
        // A scheme other than http(s) is refused with this message rather than handed to the
        // shell.
        Assert.Equal("Only http(s) links can be opened.", (string?)app.Command("openUrl", new JsonObject { ["url"] = "file:///etc/passwd" })["message"]);
        // Launch checks that the file exists and names the missing path in its message.
        Assert.Equal("Not found: /no/such.exe", (string?)app.Command("launch", new JsonObject { ["path"] = "/no/such.exe" })["message"]);
        var before = StandInLog().Length;
        Assert.True((bool)app.Command("icue.revealWidget")["ok"]!);
        // Revealing selects the edgeos.icuewidget file that sits beside the test binaries, through
        // explorer.exe /select.
        Wait(() => StandInLog().Substring(before).Contains("explorer.exe /select," + Path.Combine(AppContext.BaseDirectory, "edgeos.icuewidget")));

        // A shell tile runs a program for EdgeOS's own pages; a custom widget, served from another
        // origin, can neither run nor launch one.
        Assert.True((bool)app.Command("shell", new JsonObject { ["path"] = "shutdown.exe", ["args"] = "/s /t 0" })["ok"]!);
        // The program's name and its arguments are both logged, as in "shutdown.exe /s /t 0".
        Wait(() => StandInLog().Substring(before).Contains("shutdown.exe /s /t 0"));
        using var widget = Surface.Connect("widget", "http://localhost:57140");
        foreach (var cmd in new[] { "shell", "launch" })
            Assert.Equal("Only EdgeOS's own pages can start programs.", (string?)widget.Command(cmd,
                new JsonObject { ["path"] = Path.Combine(TestEnv.Root, "stubs", "bin", "record"), ["args"] = "from a widget" })["message"]);
    }

    [Fact]
    public void ASceneStillDrawsItsPictureLayersAsItsSettingsSay()
    {
        // Folder that holds the scene's project file; Render reads scene.json from it.
        var dir = Path.GetDirectoryName(WallpaperEngine.ProjectFile(Scene))!;
        var props = WallpaperEngine.Properties(Scene);
        // Render writes showlogo into the shared props, so each call changes what later calls see.
        // The file name carries logo and mean so renders don't overwrite each other, and an empty
        // string comes back when WeScene.Render returns false.
        string Render(bool logo, double mean = 0)
        {
            props["showlogo"]!["value"] = logo;
            var file = Path.Combine(TestEnv.Home, $"still-{logo}-{mean}.jpg");
            return WeScene.Render(dir, "scene.json", null, props, 640, mean, file) ? file : "";
        }
        using var with = new Bitmap(Render(true));
        using var without = new Bitmap(Render(false));
        // Asking for width 640 halves a 1280-wide scene, giving 640 by 360.
        Assert.Equal(new Size(640, 360), with.Size);
        // The lighthouse stands at x 1000 of 1280, its foot 200 above the bottom; the sky is orange there.
        var at = with.GetPixel(500, 250);
        // Worked: x 1000 × 0.5 = 500, and the foot at 720 − 200 = 520 becomes 260, so (500, 250)
        // lies on the lighthouse just above its foot.
        Assert.True(at.R > 220 && at.G > 220 && at.B > 220, "The lighthouse is missing: " + at);
        // With the logo layer off, the same pixel shows the orange sky, whose blue stays below
        // 120.
        Assert.True(without.GetPixel(500, 250).B < 120, "The hidden lighthouse was drawn.");
        Assert.Equal("", Render(true, mean: 0.9));             // far flatter than its preview: no still

        using var flat = new Bitmap(10, 10);
        // A blank 10×10 bitmap has no spread of brightness, so its contrast is 0 to three
        // decimals.
        Assert.Equal(0, WeScene.Contrast(flat), 3);
        // Only the water layer, whose texture is the engine's own format: nothing to draw.
        File.WriteAllText(Path.Combine(TestEnv.Home, "bare.json"), """{"objects":[{"image":"models/water.json"}]}""");
        // When no layer can be drawn, Render returns false instead of writing an empty still.
        Assert.False(WeScene.Render(TestEnv.Home, "bare.json", dir, props, 0, 0, Path.Combine(TestEnv.Home, "bare.jpg")));
    }
}
