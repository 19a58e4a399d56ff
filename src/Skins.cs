/*
 * Lists, inspects, installs, applies, undoes, removes and exports skin zips. Inspect reads a file
 * whole and parks its bytes and parsed skin.json under a random token; Install takes that token,
 * copies pictures into the backgrounds folder, points the look's picture paths at their served
 * URLs, imports bundled widgets if asked, writes skin.json into the skin's folder and drops the
 * token. Apply merges an installed skin into settings and keeps the prior values in _undo for one
 * Undo. Export runs the other way, turning served picture URLs back into pictures/ paths inside a
 * new zip.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// Skins: whole-interface looks in .edgeskin files. A skin is a zip holding skin.json (its name,
/// the look — appearance and widget style — and optionally layouts for each kind of world) with
/// the pictures its look points to under pictures/ and any custom widgets it brings under
/// widgets/&lt;id&gt;/. Installed skins live under skins/&lt;id&gt; in the data folder.
/// </summary>
internal static class Skins
{
    /// <summary>
    /// Inspect refuses any file whose skin.json lacks this format value; Export writes it.
    /// </summary>
    private const string Format = "edgeos-skin";
    private const int Version = 1;
    private static readonly string Dir = Path.Combine(Log.DataDir, "skins");
    /// <summary>
    /// The four layout slots of a profile that Apply, Undo, Export and Holds move between skin and
    /// settings.
    /// </summary>
    private static readonly string[] LayoutKeys = { "desktop", "widget", "desktopPortrait", "widgetPortrait" };

    // Files opened for a look before anything is written, by token.
    private static readonly Dictionary<string, (byte[] Bytes, JsonObject Skin)> Opened = new();
    // What the last apply changed, so it can be taken back.
    private static JsonObject? _undo;

    /// <summary>
    /// Only subfolders whose name passes Get and holds a parseable skin.json object are listed,
    /// ordered case-insensitively.
    /// </summary>
    public static JsonObject List()
    {
        var skins = new JsonArray();
        if (Directory.Exists(Dir))
            foreach (var dir in Directory.GetDirectories(Dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                if (Get(Path.GetFileName(dir)) is { } s)
                    skins.Add(new JsonObject
                    {
                        ["id"] = Path.GetFileName(dir), ["name"] = s["name"]?.DeepClone(), ["author"] = s["author"]?.DeepClone(),
                        ["description"] = s["description"]?.DeepClone(), ["holds"] = Holds(s, null),
                    });
        return new JsonObject
        {
            ["skins"] = skins,
            ["current"] = Settings.Snapshot()["appearance"]?["skin"]?.DeepClone(),
            ["canUndo"] = _undo != null,
        };
    }

    public static JsonObject? Get(string id)
    {
        // Only ids that CustomWidgets.Slug leaves unchanged are looked up, so the folder name
        // follows the slug rules rather than raw input.
        if (id.Length == 0 || id != CustomWidgets.Slug(id)) return null;
        var file = Path.Combine(Dir, id, "skin.json");
        // A missing file, malformed JSON or a non-object top level all give null; other read
        // errors propagate.
        try { return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>Reads a skin file for a look at what it holds; nothing is written.</summary>
    public static JsonObject Inspect(string path)
    {
        // The whole file is kept in memory, since Install later works from these bytes rather than
        // the path.
        var bytes = File.ReadAllBytes(path);
        JsonObject? skin = null;
        List<string> entries;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes));
            entries = zip.Entries.Select(e => e.FullName).ToList();
            // Entries are listed before skin.json is read, so Holds can report the widgets folders
            // even for a skin with no layouts.
            if (zip.GetEntry("skin.json") is { } e)
                using (var r = new StreamReader(e.Open(), Encoding.UTF8)) skin = JsonNode.Parse(r.ReadToEnd()) as JsonObject;
        }
        catch (Exception e) when (e is InvalidDataException or JsonException) { skin = null; entries = new(); }
        // A broken zip, bad JSON, a missing skin.json or the wrong format value all end in this
        // one error.
        if (skin == null || Str(skin["format"]) != Format)
            throw new InvalidDataException("That is not an EdgeOS skin. Choose a file that EdgeOS exported (.edgeskin).");

        var token = Guid.NewGuid().ToString("N");
        // Each Inspect adds an entry that stays until Discard removes it; Install calls Discard
        // once it succeeds.
        lock (Opened) Opened[token] = (bytes, skin);
        var holds = Holds(skin, entries);
        return new JsonObject
        {
            ["token"] = token,
            ["name"] = Str(skin["name"]) ?? Path.GetFileNameWithoutExtension(path),
            ["author"] = Str(skin["author"]) ?? "",
            ["description"] = Str(skin["description"]) ?? "",
            ["holds"] = holds,
            // Widgets are web pages that run on this PC: the person decides whether they come along.
            ["risky"] = holds["widgets"]!.AsArray().Count > 0,
            ["premium"] = NeedsPremium(skin),
        };
    }

    public static void Discard(string token) { lock (Opened) Opened.Remove(token); }

    /// <summary>Writes an opened skin; its widgets only when the person keeps the risky parts.</summary>
    public static (string id, bool pairKeys) Install(string token, bool keepRisky)
    {
        (byte[] Bytes, JsonObject Skin) opened;
        // The lock only covers the lookup; Install works on a clone, so an install that throws
        // leaves the opened entry usable for another try.
        lock (Opened)
            if (!Opened.TryGetValue(token, out opened))
                throw new InvalidDataException("That skin is no longer open. Open the file again.");
        var skin = (JsonObject)opened.Skin.DeepClone();
        // The id comes from the skin's id, else its name, else "", with "skin" passed to Slug as
        // the fallback.
        var id = CustomWidgets.Slug(Str(skin["id"]) ?? Str(skin["name"]) ?? "", "skin");
        var pairKeys = false;
        using var zip = new ZipArchive(new MemoryStream(opened.Bytes));

        // Pictures go where the server serves backdrops from; the look is pointed at them there.
        Directory.CreateDirectory(Backgrounds.Dir);
        var moved = new Dictionary<string, string>();
        // Only entries under pictures/ whose lowercased extension is a known backdrop type are
        // copied; the file keeps only its last name segment.
        foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("pictures/") && Backgrounds.Types.Contains(Path.GetExtension(e.Name).ToLowerInvariant())))
        {
            var name = e.Name;
            var to = Path.Combine(Backgrounds.Dir, name);
            var read = new MemoryStream();
            using (var src = e.Open()) src.CopyTo(read);
            var bytes = read.ToArray();
            // Another skin's picture of the same name stays; this one is kept beside it.
            if (File.Exists(to) && !File.ReadAllBytes(to).SequenceEqual(bytes)) to = Path.Combine(Backgrounds.Dir, name = id + "-" + name);
            File.WriteAllBytes(to, bytes);
            // The URL escapes the file name, e.g. "my sky.png" becomes /backgrounds/my%20sky.png.
            moved["pictures/" + e.Name] = "/backgrounds/" + Uri.EscapeDataString(name);
        }
        // Only strings equal to a copied entry's pictures/ path are replaced; every other string
        // in the skin stays.
        Rewrite(skin, s => moved.TryGetValue(s, out var url) ? url : null);

        if (keepRisky)
            foreach (var wid in Widgets(zip.Entries.Select(e => e.FullName)))
            {
                // Each widget folder is packed again as the package CustomWidgets imports.
                // The package is named after the folder, which names the widget when no manifest does.
                var pack = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"edgeos-{Guid.NewGuid():N}")).FullName, wid + ".zip");
                try
                {
                    // Entries with an empty Name are folder entries and are skipped; the rest are
                    // stored relative to the widget folder.
                    using (var w = ZipFile.Open(pack, ZipArchiveMode.Create))
                        foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith($"widgets/{wid}/") && e.Name.Length > 0))
                            using (var src = e.Open())
                            using (var dst = w.CreateEntry(e.FullName.Substring($"widgets/{wid}/".Length)).Open())
                                src.CopyTo(dst);
                    // A failed import is logged and the loop moves on; pairKeys turns true once
                    // any widget imports.
                    var (ok, message, _) = CustomWidgets.Import(pack);
                    if (ok) pairKeys = true;
                    else Log.Write($"skin {id}: widget {wid}: {message}");
                }
                finally { Directory.Delete(Path.GetDirectoryName(pack)!, true); }
            }

        var dir = Path.Combine(Dir, id);
        Directory.CreateDirectory(dir);
        // skin.json is written after pictures and widgets, overwriting any earlier install of the
        // same id without clearing its folder.
        File.WriteAllText(Path.Combine(dir, "skin.json"), skin.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Discard(token);
        Log.Write($"skin installed: {id}" + (keepRisky ? " with its widgets" : ""));
        return (id, pairKeys);
    }

    /// <summary>Applies an installed skin's look and layouts to a profile, as far as the tier allows.</summary>
    public static (string error, bool pairKeys) Apply(string id, string profile, bool look, Tier tier)
    {
        if (Get(id) is not { } skin) return ("That skin is not installed.", false);
        var error = "";
        Settings.Update(d =>
        {
            // An unknown profile stops here, before _undo is touched.
            if (d["profiles"]?.AsArray().OfType<JsonObject>().FirstOrDefault(p => Str(p["id"]) == profile) is not { } prof)
            { error = "No such profile."; return; }
            // One level of undo: the previous appearance, widget style and the profile's four
            // layout slots; a later Apply overwrites it.
            _undo = new JsonObject
            {
                ["appearance"] = d["appearance"]?.DeepClone(), ["widgetStyle"] = d["widgetStyle"]?.DeepClone(),
                ["profile"] = profile, ["layouts"] = new JsonObject(LayoutKeys.Select(k => new KeyValuePair<string, JsonNode?>(k, prof[k]?.DeepClone()))),
            };
            if (look)
            {
                var patch = new JsonObject
                {
                    ["appearance"] = skin["appearance"]?.DeepClone() ?? new JsonObject(),
                    ["widgetStyle"] = skin["widgetStyle"]?.DeepClone() ?? new JsonObject(),
                };
                // KeepSet trims the patch to what the tier allows, measured against the current
                // settings d.
                PremiumMask.KeepSet(patch, d, tier);
                // Appearance is merged key by key, as SET does; the widget style is replaced.
                var app = d["appearance"] as JsonObject ?? new JsonObject();
                // Merge example: current {theme: dark, accent: blue} with skin {accent: red} gives
                // {theme: dark, accent: red}.
                foreach (var kv in (JsonObject)patch["appearance"]!) app[kv.Key] = kv.Value?.DeepClone();
                d["appearance"] = app;
                d["widgetStyle"] = patch["widgetStyle"]?.DeepClone();
            }
            // Layouts are applied whether or not look is set.
            if (skin["layouts"] is JsonObject layouts)
            {
                // Working on a clone lets KeepProfile compare the new slots with the untouched
                // profile.
                var next = (JsonObject)prof.DeepClone();
                foreach (var k in LayoutKeys)
                    if (layouts[k] is JsonObject L) next[k] = L.DeepClone();
                PremiumMask.KeepProfile(next, prof, tier);
                // A slot that comes out missing in next is stored as null on the profile.
                foreach (var k in LayoutKeys) prof[k] = next[k]?.DeepClone();
            }
            if (d["appearance"] is not JsonObject a) d["appearance"] = a = new JsonObject();
            // The skin id is recorded even when only layouts were applied.
            a["skin"] = id;
        });
        // error stays "" on success; the pairKeys part of the result is false here.
        return (error, false);
    }

    /// <summary>Takes the last apply back.</summary>
    public static string Undo()
    {
        // Taken into a local so the closure below reads the snapshot it checked.
        var undo = _undo;
        if (undo == null) return "Nothing to undo.";
        Settings.Update(d =>
        {
            // The whole appearance comes back, including the skin id it held before.
            d["appearance"] = undo["appearance"]?.DeepClone();
            d["widgetStyle"] = undo["widgetStyle"]?.DeepClone();
            // If the profile is gone by now, its layouts are skipped while appearance and widget
            // style are still restored.
            if (d["profiles"]?.AsArray().OfType<JsonObject>().FirstOrDefault(p => Str(p["id"]) == Str(undo["profile"])) is { } prof)
                foreach (var k in LayoutKeys)
                    if (undo["layouts"]![k] is { } L) prof[k] = L.DeepClone(); else prof.Remove(k);
        });
        // Cleared after use, so a second Undo reports nothing to undo.
        _undo = null;
        return "";
    }

    public static bool Remove(string id)
    {
        // Get's id check runs first, so only an installed skin's folder is deleted; its copied
        // pictures and imported widgets stay where they are.
        if (Get(id) == null) return false;
        Directory.Delete(Path.Combine(Dir, id), true);
        Log.Write("skin removed: " + id);
        return true;
    }

    /// <summary>
    /// Blank or whitespace names become "Skin"; others go through LayoutShare.SafeName.
    /// </summary>
    public static string SafeFileName(string name) => name.Trim().Length == 0 ? "Skin" : LayoutShare.SafeName(name);

    /// <summary>The current look (and, if asked, the active profile's layouts) as a skin file.</summary>
    public static JsonObject Export(string path, JsonObject opts, JsonObject settings)
    {
        var name = Str(opts["name"]) ?? "Skin";
        var appearance = settings["appearance"]?.DeepClone() as JsonObject ?? new JsonObject();
        // The applied skin's id is left out, so the file carries the look without naming an
        // installed skin.
        appearance.Remove("skin");
        var skin = new JsonObject
        {
            ["format"] = Format, ["version"] = Version, ["id"] = CustomWidgets.Slug(name, "skin"), ["name"] = name,
            ["author"] = Str(opts["author"]) ?? "", ["description"] = Str(opts["description"]) ?? "",
            ["appearance"] = appearance, ["widgetStyle"] = settings["widgetStyle"]?.DeepClone() ?? new JsonObject(),
        };
        // Layouts go in only when opts.layouts is JSON true and the active profile, or the default
        // id, exists; only slots holding objects are copied.
        if (opts["layouts"] is JsonValue inc && inc.TryGetValue(out bool withLayouts) && withLayouts
            && settings["profiles"]?.AsArray().OfType<JsonObject>()
                   .FirstOrDefault(p => Str(p["id"]) == (Str(settings["activeProfile"]) ?? Settings.DefaultProfileId)) is { } prof)
            skin["layouts"] = new JsonObject(LayoutKeys.Where(k => prof[k] is JsonObject)
                .Select(k => new KeyValuePair<string, JsonNode?>(k, prof[k]!.DeepClone())));

        // Pictures the look points to travel inside the file.
        var pictures = new SortedSet<string>(StringComparer.Ordinal);
        Rewrite(skin, s =>
        {
            // Only URLs that resolve to a flat file name present in the backgrounds folder are
            // packed and rewritten; other strings stay as they are.
            if (Backgrounds.FileOf(s) is not { } file || file.Contains('/') || !File.Exists(Path.Combine(Backgrounds.Dir, file))) return null;
            pictures.Add(file);
            return "pictures/" + file;
        });
        // Written to a .part file and then moved over path, so a failure part way leaves any
        // earlier file at path as it was.
        using (var zip = ZipFile.Open(path + ".part", ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("skin.json").Open(), new UTF8Encoding(false)))
                w.Write(skin.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // The SortedSet gives each picture once, in ordinal order.
            foreach (var p in pictures) zip.CreateEntryFromFile(Path.Combine(Backgrounds.Dir, p), "pictures/" + p);
            // The custom widgets the layouts show travel too, where Install looks for them.
            foreach (var wid in CustomTiles(skin["layouts"]).Distinct().Where(w => w == CustomWidgets.Slug(w)))
            {
                var dir = Path.Combine(CustomWidgets.Dir, wid);
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(f, $"widgets/{wid}/" + f.Substring(dir.Length + 1).Replace('\\', '/'));
            }
        }
        File.Move(path + ".part", path, overwrite: true);
        return new JsonObject
        {
            ["path"] = path, ["file"] = Path.GetFileName(path),
            ["pictures"] = new JsonArray(pictures.Select(p => (JsonNode)p).ToArray()),
        };
    }

    /// <summary>What a skin holds: a look, layouts by kind of world, pictures and widgets by name.</summary>
    private static JsonObject Holds(JsonObject skin, List<string>? entries)
    {
        // The rewrite runs on a clone and its function returns null, so nothing changes: it only
        // collects pictures, as pictures/ paths in a file or served URLs once installed.
        var pictures = new List<string>();
        Rewrite(skin.DeepClone(), s =>
        {
            if (s.StartsWith("pictures/")) pictures.Add(s.Substring("pictures/".Length));
            else if (Backgrounds.FileOf(s) is { } file) pictures.Add(file);
            return null;
        });
        return new JsonObject
        {
            ["look"] = skin["appearance"] is JsonObject { Count: > 0 } || skin["widgetStyle"] is JsonObject { Count: > 0 },
            ["layouts"] = new JsonArray(LayoutKeys.Where(k => skin["layouts"]?[k] is JsonObject).Select(k => (JsonNode)k).ToArray()),
            ["pictures"] = new JsonArray(pictures.Distinct().Select(p => (JsonNode)p).ToArray()),
            ["widgets"] = new JsonArray(Widgets(entries ?? new()).Select(w => (JsonNode)w).ToArray()),
        };
    }

    /// <summary>The ids of the custom widget tiles anywhere in the layouts.</summary>
    private static IEnumerable<string> CustomTiles(JsonNode? node) => node switch
    {
        JsonObject o when Str(o["widget"]) == "custom" => Str(o["options"]?["id"]) is { } id ? new[] { id } : Array.Empty<string>(),
        JsonObject o => o.SelectMany(kv => CustomTiles(kv.Value)),
        JsonArray a => a.SelectMany(CustomTiles),
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// The second path segment names the widget, e.g. widgets/clock/index.html gives clock.
    /// </summary>
    private static IEnumerable<string> Widgets(IEnumerable<string> entries) =>
        entries.Where(e => e.StartsWith("widgets/")).Select(e => e.Split('/')[1]).Where(w => w.Length > 0).Distinct();

    /// <summary>Whether Free would lose part of the skin's look or layouts, applied over Free's own look.</summary>
    private static bool NeedsPremium(JsonObject skin)
    {
        var patch = new JsonObject
        {
            ["appearance"] = skin["appearance"]?.DeepClone() ?? new JsonObject(),
            ["widgetStyle"] = skin["widgetStyle"]?.DeepClone() ?? new JsonObject(),
        };
        // A Free user's default appearance, the baseline the skin's look is laid over.
        var free = new JsonObject { ["theme"] = PremiumMask.DefaultTheme, ["accent"] = PremiumMask.DefaultAccent, ["accentCustom"] = "" };
        // KeepSet against that baseline strips what Free may not set; the merge below shows what
        // Free would end up with.
        PremiumMask.KeepSet(patch, new JsonObject { ["appearance"] = free.DeepClone() }, Tier.Free);
        foreach (var kv in (JsonObject)patch["appearance"]!) free[kv.Key] = kv.Value?.DeepClone();
        // Any key the skin sets that comes out different on Free means the skin needs Premium.
        if (skin["appearance"] is JsonObject wanted && wanted.Any(kv => !JsonNode.DeepEquals(kv.Value, free[kv.Key])))
            return true;
        if (!JsonNode.DeepEquals(patch["widgetStyle"], skin["widgetStyle"] ?? new JsonObject())) return true;
        if (skin["layouts"] is not JsonObject layouts) return false;
        var prof = (JsonObject)layouts.DeepClone();
        // Layouts are checked as a new profile with nothing before it, so any tile Free removes
        // shows as a difference.
        PremiumMask.KeepProfile(prof, new JsonObject(), Tier.Free);
        return !JsonNode.DeepEquals(prof, layouts);
    }

    /// <summary>Replaces every string in the tree for which the function answers something.</summary>
    private static void Rewrite(JsonNode? node, Func<string, string?> f)
    {
        if (node is JsonObject o)
            foreach (var k in o.Select(kv => kv.Key).ToList())
            {
                // Only string values reach f; numbers, booleans and nulls are left, and a null
                // answer leaves the string as it was.
                if (o[k] is JsonValue v && v.TryGetValue(out string? s)) { if (f(s) is { } r) o[k] = r; }
                else Rewrite(o[k], f);
            }
        else if (node is JsonArray a)
            for (var i = 0; i < a.Count; i++)
            {
                if (a[i] is JsonValue v && v.TryGetValue(out string? s)) { if (f(s) is { } r) a[i] = r; }
                else Rewrite(a[i], f);
            }
    }

    /// <summary>
    /// Empty strings count as missing, e.g. an empty name falls back to the file name in Inspect.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;
}
