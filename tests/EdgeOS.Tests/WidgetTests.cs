/*
 * Covers custom widget packages from import to removal: packages are built on the fly as zips,
 * imported through the relay or CustomWidgets, listed in HELLO, served over HTTP and uninstalled.
 * Further tests check what a package must contain, that its entries can't escape its folder, what
 * Free refuses, and how a layout file names what it can't carry. Package is also used by the skin
 * tests.
 */
using System.IO.Compression;
using EdgeOS.App;

namespace EdgeOS.Tests;

/// <summary>Imported widgets, layout files and saved layouts.</summary>
[Collection("engine")]
public class WidgetTests
{
    /// <summary>A package in the test's folder, made of these entries.</summary>
    internal static string Package(string file, params (string name, string text)[] entries)
    {
        // ZipArchiveMode.Create throws when the file already exists, and tests reuse file names,
        // so any old package is deleted first. File.Delete does nothing when the file is missing.
        var path = Path.Combine(TestEnv.Home, file);
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        return path;
    }

    [Fact]
    public void AnImportedWidgetIsListedServedAndRemoved()
    {
        using var app = Surface.Connect("app");
        using var desk = Surface.Connect("desktop");
        // Reads the desktop's first HELLO so that the next one it gets is the one sent after the
        // import.
        desk.Next("HELLO");
        var zip = Package("clock.zip", ("manifest.json", """{"name":"Big Clock"}"""), ("index.html", "<p>tick</p>"));
        var import = app.Request("IMPORT_WIDGET", new JsonObject { ["path"] = zip });
        Assert.True((bool)import["ok"]!, (string?)import["message"]);
        // The id comes from the manifest name: Big Clock becomes big-clock.
        Assert.Equal("big-clock", (string?)import["id"]);
        var listed = desk.Next("HELLO")["customWidgets"]!.AsArray().Single(w => (string?)w!["id"] == "big-clock")!;
        Assert.Equal("Big Clock", (string?)listed["name"]);
        Assert.Equal("custom", (string?)listed["kind"]);
        using (var http = new HttpClient())
            Assert.Equal("<p>tick</p>", http.GetStringAsync((string)listed["url"]!).Result);

        Assert.Equal("Removed.", (string?)app.Request("UNINSTALL_WIDGET", new JsonObject { ["id"] = "big-clock" })["message"]);
        // After removal the next HELLO lists no custom widgets, and removing again finds nothing
        // to remove.
        Assert.Empty(desk.Next("HELLO")["customWidgets"]!.AsArray());
        Assert.Equal("That widget is not installed.", (string?)app.Request("UNINSTALL_WIDGET", new JsonObject { ["id"] = "big-clock" })["message"]);
    }

    [Fact]
    public void BehindTheLicenceAMarketplaceWidgetIsDownloadedOverHttpsAndInstalled()
    {
        // The catalog's download URL must be https before anything is installed.
        var catalog = JsonNode.Parse(CustomWidgets.FetchCatalog().Result)!["widgets"]!.AsArray();
        var url = (string)catalog.Single(w => (string?)w!["id"] == "countdown")!["url"]!;
        Assert.StartsWith("https://", url);
        Assert.Equal((true, ""), CustomWidgets.InstallFromUrl(url).Result);
        // Uninstalled in finally so that a failed check doesn't leave countdown behind in the
        // shared data folder.
        try
        {
            using var app = Surface.Connect("app");
            var listed = app.Next("HELLO")["customWidgets"]!.AsArray().Single(w => (string?)w!["id"] == "countdown")!;
            Assert.Equal("Countdown", (string?)listed["name"]);
            using var http = new HttpClient();
            Assert.Contains("<title>Countdown</title>", http.GetStringAsync((string)listed["url"]!).Result);
        }
        finally { CustomWidgets.Uninstall("countdown"); }
    }

    [Fact]
    public void PackagesNeedAPageStayInTheirFolderAndReplaceTheirOldSelves()
    {
        // Without a manifest the page is index.html. A manifest entry can name another page, here
        // start.html, and then index.html alone no longer counts.
        Assert.Equal("That package has no page to show (index.html is missing).",
            CustomWidgets.Import(Package("empty.zip", ("readme.txt", "hi"))).message);
        Assert.Equal("That package has no page to show (start.html is missing).",
            CustomWidgets.Import(Package("named.zip", ("manifest.json", """{"entry":"start.html"}"""), ("index.html", ""))).message);

        // An entry named ../../escaped.txt makes the whole import fail: nothing is written above
        // the data folder and no evil widget is listed.
        var evil = CustomWidgets.Import(Package("evil.zip", ("index.html", "x"), ("../../escaped.txt", "x")));
        Assert.False(evil.ok);
        Assert.Equal("That package tries to write outside its own folder, so it was not installed.", evil.message);
        Assert.False(File.Exists(Path.Combine(Log.DataDir, "escaped.txt")));
        Assert.DoesNotContain(CustomWidgets.List(), w => (string?)w!["id"] == "evil");

        // Without a manifest the id comes from the file name, so twice.zip gives twice. Importing
        // again replaces the folder whole: the new index.html is in place and old.js is gone.
        CustomWidgets.Import(Package("twice.zip", ("index.html", "one"), ("old.js", "")));
        Assert.True(CustomWidgets.Import(Package("twice.zip", ("index.html", "two"))).ok);
        Assert.Equal("two", File.ReadAllText(Path.Combine(CustomWidgets.Dir, "twice", "index.html")));
        Assert.False(File.Exists(Path.Combine(CustomWidgets.Dir, "twice", "old.js")));
        CustomWidgets.Uninstall("twice");
    }

    [Fact]
    public void IcueWidgetsAndTheMarketplaceArePremium()
    {
        using var app = Surface.Connect("app");
        var icue = app.Request("IMPORT_WIDGET", new JsonObject { ["path"] = Package("w.icuewidget", ("index.html", "")) });
        Assert.Equal("iCUE widgets are part of EdgeOS Premium.", (string?)icue["message"]);
        Assert.Equal("Marketplace widgets are part of EdgeOS Premium.", (string?)app.Request("MARKETPLACE")["message"]);
        Assert.Equal("Marketplace widgets are an EdgeOS Premium feature.",
            (string?)app.Request("INSTALL_WIDGET", new JsonObject { ["url"] = "https://example.org/w.zip" })["message"]);
    }

    [Fact]
    public void ALayoutFileKeepsTheLayoutAndNamesWhatStaysBehind()
    {
        var share = (JsonObject)JsonNode.Parse("""
            {"name":"Stream: night","key":"desktop","data":{"cols":12,"rows":4,"background":"http://127.0.0.1:57140/backgrounds/My%20sky.jpg",
             "items":[{"widget":"clock","x":0,"y":0,"w":3,"h":2},{"widget":"custom","options":{"id":"big-clock"},"x":3,"y":0,"w":3,"h":2}]}}
            """)!;
        // SafeName turns the colon into an underscore. It falls back to Layout when nothing usable
        // is left, as with " ... ".
        Assert.Equal("Stream_ night", LayoutShare.SafeName((string)share["name"]!));
        Assert.Equal("Layout", LayoutShare.SafeName(" ... "));
        var path = Path.Combine(TestEnv.Home, "night.edgelayout");
        // Write returns what the file can't carry: the background picture by its decoded file name
        // and the custom widget by its id. The built-in clock needs nothing.
        Assert.Equal(new[] { "picture My sky.jpg", "widget big-clock" }, LayoutShare.Write(path, share).Select(x => (string?)x));
        // Read gives back exactly the JSON that was written.
        Assert.True(JsonNode.DeepEquals(share, LayoutShare.Read(path)));

        var text = Path.Combine(TestEnv.Home, "notes.txt");
        File.WriteAllText(text, "just words");
        Assert.StartsWith("That is not an EdgeOS layout file.", Assert.Throws<InvalidDataException>(() => LayoutShare.Read(text)).Message);
    }

    [Fact]
    public void SavedLayoutsArePremiumAndCanBeDeleted()
    {
        using var app = Surface.Connect("app");
        var layout = JsonNode.Parse("""{"id":"l1","key":"desktop","name":"Mine","data":{"items":[]}}""");
        // On Free, saving and applying are refused, but a layout already in the settings can still
        // be deleted.
        Assert.Equal("Saved layouts are an EdgeOS Premium feature.", (string?)app.Request("SAVE_LAYOUT", new JsonObject { ["layout"] = layout })["message"]);
        Assert.Equal("Saved layouts are an EdgeOS Premium feature.", (string?)app.Request("APPLY_LAYOUT", new JsonObject { ["id"] = "l1" })["message"]);
        Settings.Update(d => d["layouts"]!.AsArray().Add(layout!.DeepClone()));
        Assert.True((bool)app.Request("DELETE_LAYOUT", new JsonObject { ["id"] = "l1" })["ok"]!);
        Assert.Empty(Settings.Snapshot()["layouts"]!.AsArray());
    }
}
