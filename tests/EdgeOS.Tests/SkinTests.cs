/*
 * Runs skin packages through Skins and the relay. Inspect opens a package and returns a summary
 * with a token, and Install takes that token and copies the pictures and, when allowed, the
 * widgets. SKIN_APPLY, SKIN_UNDO and SKIN_REMOVE then work on installed skins. Export goes the
 * other way, writing the current look, its pictures and the custom widgets the layout shows into a
 * zip. Each test removes what it installed, because the engine's data folder is shared across the
 * collection.
 */
using System.IO.Compression;
using EdgeOS.App;
using static EdgeOS.Tests.WidgetTests;

namespace EdgeOS.Tests;

/// <summary>Skins: export, open, install, apply, undo and remove, and what Free keeps.</summary>
[Collection("engine")]
public class SkinTests
{
    /// <summary>
    /// Dusk brings a look with a theme, an accent and a dashboard picture, plus a desktop layout.
    /// Inspect marks it premium, while the Tools skin further down, which has only a dashboard, is
    /// not.
    /// </summary>
    private const string Dusk = """
        {"format":"edgeos-skin","version":1,"id":"dusk","name":"Dusk","author":"Ann",
         "appearance":{"theme":"rose","accent":"#f43f5e","dashboard":{"bg":"#112233","image":"pictures/dusk.png"}},
         "layouts":{"desktop":{"cols":12,"rows":4,"items":[{"widget":"clock","x":0,"y":0,"w":4,"h":2}]}}}
        """;

    /// <summary>
    /// Returns the key's JSON text, or the string null when the key is absent, so a cleared key (as
    /// after SKIN_UNDO) compares equal to "null".
    /// </summary>
    private static string Appearance(string key) => Settings.Snapshot()["appearance"]![key]?.ToJsonString() ?? "null";

    [Fact]
    public void ASkinIsOpenedInstalledAppliedUndoneAndRemoved()
    {
        using var app = Surface.Connect("app");
        using var desk = Surface.Connect("desktop");
        var file = Package("dusk.edgeskin", ("skin.json", Dusk), ("pictures/dusk.png", "png"));
        var look = Skins.Inspect(file);
        Assert.Equal("Dusk", (string?)look["name"]);
        // Picture names appear without the pictures/ prefix, and widgets is empty because Dusk
        // carries none.
        Assert.Equal("""{"look":true,"layouts":["desktop"],"pictures":["dusk.png"],"widgets":[]}""", look["holds"]!.ToJsonString());
        Assert.True((bool)look["premium"]!);

        // Installing by token copies pictures/dusk.png into the backgrounds folder under its own
        // name.
        Assert.Equal("dusk", (string?)app.Request("SKIN_INSTALL", new JsonObject { ["token"] = (string?)look["token"] })["skin"]);
        Assert.Equal("png", File.ReadAllText(Path.Combine(Backgrounds.Dir, "dusk.png")));
        Assert.Contains(app.Request("SKINS")["skins"]!.AsArray(), s => (string?)s!["id"] == "dusk");

        var theme = Appearance("theme");
        Assert.True((bool)app.Request("SKIN_APPLY", new JsonObject { ["id"] = "dusk", ["profile"] = "default" })["ok"]!);
        // Waits for the CONFIG that carries the applied skin. There the package-relative image
        // path has been rewritten to a /backgrounds/ URL.
        var config = desk.Next(m => (string?)m["type"] == "CONFIG" && (string?)m["settings"]!["appearance"]!["skin"] == "dusk");
        Assert.Equal("/backgrounds/dusk.png", (string?)config["settings"]!["appearance"]!["dashboard"]!["image"]);
        Assert.Equal(theme, Appearance("theme"));                  // a Premium colour stays out on Free
        Assert.Equal("More profiles are part of EdgeOS Premium.",
            (string?)app.Request("SKIN_APPLY", new JsonObject { ["id"] = "dusk", ["profile"] = "gaming" })["message"]);

        // Undo clears appearance.skin, which Appearance reports as null. The first removal then
        // succeeds, and a second one finds nothing to remove.
        Assert.True((bool)app.Request("SKIN_UNDO")["ok"]!);
        Assert.Equal("null", Appearance("skin"));
        Assert.True((bool)app.Request("SKIN_REMOVE", new JsonObject { ["id"] = "dusk" })["ok"]!);
        Assert.Equal("That skin is not installed.", (string?)app.Request("SKIN_REMOVE", new JsonObject { ["id"] = "dusk" })["message"]);
    }

    [Fact]
    public void TheLookIsExportedWithItsPicturesAndATextFileIsNoSkin()
    {
        Directory.CreateDirectory(Backgrounds.Dir);
        File.WriteAllText(Path.Combine(Backgrounds.Dir, "night sky.jpg"), "jpg");
        // The dashboard URL is percent-encoded, and the export reports the picture under its
        // decoded file name, night sky.jpg.
        Settings.Update(d => d["appearance"]!["dashboard"] = JsonNode.Parse("""{"image":"/backgrounds/night%20sky.jpg"}"""));
        // The layout shows a custom widget: it travels with the skin.
        Assert.True(CustomWidgets.Import(Package("stopwatch.zip", ("index.html", "<p>stopwatch</p>"))).ok);
        // Keeps the first profile's desktop layout so that it can be put back at the end.
        var layout = Settings.Snapshot()["profiles"]![0]!["desktop"]!;
        Settings.Update(d => d["profiles"]![0]!["desktop"] = JsonNode.Parse("""{"cols":12,"rows":4,"items":[{"widget":"custom","options":{"id":"stopwatch"},"x":0,"y":0,"w":4,"h":2}]}"""));
        var path = Path.Combine(TestEnv.Home, "Night.edgeskin");
        var done = Skins.Export(path, new JsonObject { ["name"] = "Night", ["layouts"] = true }, Settings.Snapshot());
        Assert.Equal("""["night sky.jpg"]""", done["pictures"]!.ToJsonString());
        // Other .json entries are filtered out, so only skin.json, the picture and the widget's
        // page are checked, in that order.
        using (var zip = ZipFile.OpenRead(path))
            Assert.Equal(new[] { "skin.json", "pictures/night sky.jpg", "widgets/stopwatch/index.html" },
                zip.Entries.Select(e => e.FullName).Where(e => !e.EndsWith(".json") || e == "skin.json"));
        // The widget is removed before inspecting, so finding it listed after install shows that
        // the skin itself brought it back.
        CustomWidgets.Uninstall("stopwatch");
        var look = Skins.Inspect(path);
        Assert.Equal("Night", (string?)look["name"]);
        Assert.Contains("desktop", look["holds"]!["layouts"]!.AsArray().Select(k => (string?)k));
        Assert.Equal("""["stopwatch"]""", look["holds"]!["widgets"]!.ToJsonString());
        // The second argument lets Install bring widgets. With false they are left out, as the
        // last test shows.
        Skins.Install((string)look["token"]!, true);
        Assert.Contains(CustomWidgets.List(), w => (string?)w!["id"] == "stopwatch");
        Skins.Remove("night");
        CustomWidgets.Uninstall("stopwatch");
        Settings.Update(d => d["profiles"]![0]!["desktop"] = layout.DeepClone());

        var text = Path.Combine(TestEnv.Home, "skin.txt");
        File.WriteAllText(text, "not a zip");
        Assert.StartsWith("That is not an EdgeOS skin.", Assert.Throws<InvalidDataException>(() => Skins.Inspect(text)).Message);
        // The token from the Inspect above was already used by Install, so it no longer opens
        // anything.
        Assert.Equal("That skin is no longer open. Open the file again.",
            Assert.Throws<InvalidDataException>(() => Skins.Install((string)look["token"]!, false)).Message);
    }

    [Fact]
    public void WidgetsComeOnlyWithTheRiskyPartsAndEachSkinKeepsItsOwnPictures()
    {
        var file = Package("tools.edgeskin", ("skin.json", """{"format":"edgeos-skin","version":1,"id":"tools","name":"Tools","appearance":{"dashboard":{"bg":"#010101","image":"pictures/same.png"}}}"""),
                           ("widgets/timer/index.html", "<p>timer</p>"), ("pictures/same.png", "one"), ("pictures/page.html", "<script></script>"));
        var look = Skins.Inspect(file);
        // A package carrying a widget is reported risky, yet Tools is not premium.
        Assert.True((bool)look["risky"]!);
        Assert.False((bool)look["premium"]!);
        // Installed without permission, the widget stays out and pairKeys is false. page.html sits
        // under pictures/ but is not a picture, so it is not copied either.
        Assert.False(Skins.Install((string)look["token"]!, false).pairKeys);
        Assert.DoesNotContain(CustomWidgets.List(), w => (string?)w!["id"] == "timer");
        Assert.False(File.Exists(Path.Combine(Backgrounds.Dir, "page.html")));       // pictures/ carries pictures only
        // Inspects again to get a new token, then installs with permission: now the widget arrives
        // and pairKeys is true.
        Assert.True(Skins.Install((string)Skins.Inspect(file)["token"]!, true).pairKeys);
        Assert.Contains(CustomWidgets.List(), w => (string?)w!["id"] == "timer");

        // Dusk brings a picture of the same name and size: each skin keeps its own.
        Skins.Install((string)Skins.Inspect(Package("dusk.edgeskin", ("skin.json", Dusk.Replace("dusk.png", "same.png")), ("pictures/same.png", "two")))["token"]!, false);
        // Resolves a skin's stored dashboard image to its file in the backgrounds folder. Both
        // pictures are 3 bytes ("one" and "two") and share a name, so only separate files keep
        // them apart.
        string Picture(string id) => File.ReadAllText(Path.Combine(Backgrounds.Dir, Backgrounds.FileOf((string)Skins.Get(id)!["appearance"]!["dashboard"]!["image"]!)!));
        Assert.Equal(("one", "two"), (Picture("tools"), Picture("dusk")));
        Skins.Remove("tools");
        Skins.Remove("dusk");
        CustomWidgets.Uninstall("timer");
    }
}
