using Microsoft.Win32;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EdgeOS.App;

// Wallpaper Engine (Steam, AppID 431960):
// (1) detection + control: the running engine is driven through its own
//     launcher (wallpaper64.exe -control openWallpaper -file <project>.json);
// (2) local playback: the engine's projects are listed and served from their
//     folders, web pages with a shim script, scene projects as rendered stills.
internal static class WallpaperEngine
{
    public const int AppId = 431960;
    private static readonly object Gate = new();
    private static string? _exe;
    private static List<string>? _libraries;

    public static string? Exe { get { Locate(); return _exe; } }
    public static bool Installed => Exe != null;
    public static bool Running =>
        Process.GetProcessesByName("wallpaper64").Length > 0 ||
        Process.GetProcessesByName("wallpaper32").Length > 0;

    public static JsonObject Status() => new()
    {
        ["installed"] = Installed,
        ["running"] = Running,
        ["exe"] = Exe,
    };

    private static void Locate()
    {
        lock (Gate)
        {
            // The search runs once per process: a finished search, even one that found nothing, is
            // never repeated, so an install made later is not seen until restart.
            if (_libraries != null) return;
            var libs = new List<string>();
            try
            {
                // home library + every path listed in libraryfolders.vdf
                using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                var steam = k?.GetValue("SteamPath") as string;
                if (!string.IsNullOrEmpty(steam))
                {
                    steam = Path.GetFullPath(steam.Replace('/', Path.DirectorySeparatorChar));
                    libs.Add(steam);
                    var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                    if (File.Exists(vdf))
                        foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                        {
                            // Paths in the vdf file are escaped with doubled backslashes, which
                            // are collapsed before normalising; duplicates are skipped
                            // case-insensitively.
                            var p = Path.GetFullPath(m.Groups[1].Value.Replace(@"\\", @"\"));
                            if (!libs.Contains(p, StringComparer.OrdinalIgnoreCase)) libs.Add(p);
                        }
                }
            }
            catch (Exception ex) { Log.Write("wallpaper engine: " + ex.Message); }
            _libraries = libs;
            foreach (var lib in libs)
                foreach (var name in new[] { "wallpaper64.exe", "wallpaper32.exe" })
                {
                    var p = Path.Combine(lib, "steamapps", "common", "wallpaper_engine", name);
                    // The first library holding the launcher wins, and wallpaper64.exe is
                    // preferred over wallpaper32.exe in each library.
                    if (File.Exists(p)) { _exe = p; return; }
                }
        }
    }

    // every directory that can hold engine projects: Workshop subscriptions and the
    // "myprojects" folder of the engine's installation.
    private static IEnumerable<string> ProjectRoots()
    {
        Locate();
        foreach (var lib in _libraries!)
        {
            yield return Path.Combine(lib, "steamapps", "workshop", "content", AppId.ToString());
            yield return Path.Combine(lib, "steamapps", "common", "wallpaper_engine", "projects", "myprojects");
        }
    }

    // local library = every folder that holds a project.json. "web" projects also
    // find their entry page here.
    public static JsonArray Library()
    {
        var items = new JsonArray();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in ProjectRoots())
        {
            if (!Directory.Exists(root)) continue;
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                var pj = Path.Combine(dir, "project.json");
                var id = Path.GetFileName(dir);
                // An id is listed once even if several roots hold a folder of that name; the first
                // root in ProjectRoots order wins, matching what Resolve serves.
                if (!File.Exists(pj) || !seen.Add(id)) continue;
                try
                {
                    if (JsonNode.Parse(File.ReadAllText(pj)) is not JsonObject j) continue;
                    var preview = j["preview"]?.GetValue<string>() ?? "";
                    var type = (j["type"]?.GetValue<string>() ?? "").ToLowerInvariant();
                    var file = j["file"]?.GetValue<string>() ?? "";
                    bool fileOk = file.Length > 0 && !file.Contains("..")
                        && File.Exists(Path.Combine(dir, file));
                    // Each path segment is URL-escaped separately so the '/' separators survive
                    // while spaces and other characters are encoded.
                    var rel = "/we/" + id + "/" + string.Join("/",
                        file.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
                    items.Add(new JsonObject
                    {
                        ["id"] = id,
                        ["title"] = j["title"]?.GetValue<string>() ?? id,
                        ["type"] = type,
                        ["file"] = file,
                        ["preview"] = preview.Length > 0 && File.Exists(Path.Combine(dir, preview))
                            ? "/we/" + id + "/" + preview : null,
                        ["video"] = type == "video" && fileOk ? rel : null,
                        ["web"] = type == "web" && fileOk && file.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? rel : null
                        // scene projects are shown as a rendered still (see Still)
                        , ["still"] = type == "scene" ? "/we-still/" + id : null,
                    });
                }
                catch { /* skip unreadable projects */ }
            }
        }
        return items;
    }

    // Resolve "<id>/<path>" to a file, enforcing that the id is a project folder
    // directly under a known root and the path stays inside it.
    public static string? Resolve(string rel)
    {
        // The id and path are split on the first '/' only; empty segments are dropped, so leading
        // slashes are ignored. Anything without both parts is refused.
        var parts = rel.Split('/', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || parts[0].Contains("..") || parts[1].Contains("..")) return null;
        foreach (var root in ProjectRoots())
        {
            var dir = Path.GetFullPath(Path.Combine(root, parts[0]));
            // A rooted id (a leading backslash, a drive) makes Combine drop the root, so the folder
            // has to sit right under it.
            if (!Directory.Exists(dir) || !string.Equals(Path.GetDirectoryName(dir), Path.GetFullPath(root),
                    StringComparison.OrdinalIgnoreCase)) continue;
            var full = Path.GetFullPath(Path.Combine(dir,
                parts[1].Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator in the prefix stops a sibling folder whose name merely starts
            // with the id from passing the containment check.
            if (full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && File.Exists(full)) return full;
        }
        return null;
    }

    public static string? ProjectFile(string id) => Resolve(id + "/project.json");

    // a project's user-adjustable settings: its own property table, with each
    // property's "value" overlaid by the live values the engine keeps in its
    // config.json (keyed by project path). Projects with no properties answer {}.
    public static JsonObject Properties(string id)
    {
        var props = new JsonObject();
        var pj = ProjectFile(id);
        if (pj == null) return props;
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(pj)) as JsonObject;
            if (root?["general"]?["properties"] is JsonObject src)
                props = (JsonObject)src.DeepClone();
            var file = root?["file"]?.GetValue<string>() ?? "";
            if (Exe == null || file.Length == 0) return props;
            var config = Path.Combine(Path.GetDirectoryName(Exe)!, "config.json");
            // Configs larger than 64 MiB (64L << 20 = 67,108,864 bytes) are not read, and the
            // project's own defaults are returned.
            if (!File.Exists(config) || new FileInfo(config).Length > 64L << 20) return props;
            var want = Path.GetFullPath(Path.GetDirectoryName(pj)!).TrimEnd('\\');
            if (JsonNode.Parse(File.ReadAllText(config)) is not JsonObject cfg) return props;
            foreach (var entry in cfg)
            {
                if (entry.Value is not JsonObject e) continue;
                var wprops = e["wproperties"] as JsonObject;
                // Config keys are full paths to a project file; a key matches when its folder
                // equals the project's folder, compared case-insensitively with any trailing
                // backslash dropped. Keys that are not valid paths just fail to match.
                var match = wprops?.FirstOrDefault(kv => {
                    try { return string.Equals(Path.GetDirectoryName(Path.GetFullPath(kv.Key))?.TrimEnd('\\'),
                       want, StringComparison.OrdinalIgnoreCase); } catch { return false; } });
                // Of the matching entry, the object value with the ordinally smallest key is
                // taken, so the same config always yields the same live values.
                var live = (match?.Value as JsonObject)?.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => kv.Value).OfType<JsonObject>().FirstOrDefault();
                if (live == null) continue;
                foreach (var kv in live)
                {
                    // A live value with no matching property still gets an entry holding only
                    // "value".
                    if (props[kv.Key] is not JsonObject prop) props[kv.Key] = prop = new JsonObject();
                    prop["value"] = kv.Value?.DeepClone();
                }
                // Only the first config entry that supplies live values is applied; later entries
                // are ignored.
                break;
            }
        }
        catch (Exception ex) { Log.Write($"wallpaper engine: settings of {id}: {ex.Message}"); }
        return props;
    }

    // the project's own entry page with one extra <script> injected, so the shim
    // loads before the page's own scripts. The page itself is untouched on disk.
    public static byte[] WebPage(string file)
    {
        var data = File.ReadAllBytes(file);
        var tag = "<script src=\"/dashboard/we-shim.js\"></script>";
        // insert as early as the file allows (after <head, <html or <!doctype, else
        // after a UTF-8 BOM). Tags are found in a Latin-1 view, where byte offsets
        // equal char indices.
        var text = Encoding.Latin1.GetString(data);
        int at = 0;
        foreach (var open in new[] { "<head", "<html", "<!doctype" })
        {
            // Search order matters: a match for <head wins even if <html appears earlier, so the
            // tag lands inside <head> when one exists; the first '>' after the match closes that
            // tag.
            int h = text.IndexOf(open, StringComparison.OrdinalIgnoreCase);
            if (h < 0) continue;
            int gt = text.IndexOf('>', h);
            if (gt > 0) { at = gt + 1; break; }
        }
        // Only when no tag was found; without this the tag would precede the BOM and the page
        // would lose its UTF-8 marker.
        if (at == 0 && data.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) at = 3;
        var ins = Encoding.ASCII.GetBytes(tag);          // tag is ASCII: bytes == UTF-8
        // The result is the file's bytes with the tag spliced in at byte offset "at"; nothing else
        // is re-encoded, so a page in any charset keeps its original bytes. With at = 0 the tag
        // goes first.
        return [.. data.Take(at), .. ins, .. data.Skip(at)];
    }

    // ---- scene stills -------------------------------------------------------
    // Scene wallpapers cannot play outside the engine, so they are rendered once to
    // a still, cached as "<id>-<hash>.jpg"; the hash covers the project's settings
    // and its scene files (size + time). A project that cannot be rendered is
    // remembered as "<id>-<hash>.none" and maps to its preview.
    private static readonly string StillDir = Path.Combine(Log.DataDir, "wallpapers");
    private static readonly SemaphoreSlim StillGate = new(1, 1);

    public static string? Still(string id)
    {
        if (id.Length == 0 || id.Contains("..") || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        var project = ProjectFile(id);
        if (project == null) return null;
        var dir = Path.GetDirectoryName(project)!;
        string? preview = null, entry = null;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(project)) is JsonObject pj)
            {
                var p = pj["preview"]?.GetValue<string>() ?? "";
                if (p.Length > 0) preview = Resolve(id + "/" + p);
                if (string.Equals(pj["type"]?.GetValue<string>(), "scene", StringComparison.OrdinalIgnoreCase))
                    entry = pj["file"]?.GetValue<string>() ?? "scene.json";
            }
        }
        catch { /* broken project.json: no preview, no scene */ }
        // Non-scene projects and entries containing ".." get only the preview, which may be null.
        if (entry == null || entry.Contains("..")) return preview;

        var props = Properties(id);
        // The "v1|" prefix is part of the hash, so changing it gives every project a new key and
        // forces a fresh render.
        string sig = "v1|" + props.ToJsonString();
        foreach (var name in new[] { "scene.pkg", entry })
        {
            var fi = new FileInfo(Path.Combine(dir, name));
            if (fi.Exists) sig += $"|{name}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        }
        // The first 12 hex digits (48 bits) of the SHA-256 of the signature name the cache files;
        // any change to settings or to scene.pkg or the entry file's size or write time gives a
        // new name.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sig)))[..12].ToLowerInvariant();
        var outFile = Path.Combine(StillDir, $"{id}-{key}.jpg");
        var miss = Path.ChangeExtension(outFile, ".none");
        if (File.Exists(outFile)) return outFile;
        if (File.Exists(miss)) return preview;
        // Renders run one at a time across all projects; callers block until the gate is free.
        StillGate.Wait();
        try
        {
            // Checked again under the gate: another caller may have finished the same render while
            // this one waited.
            if (File.Exists(outFile)) return outFile;
            if (File.Exists(miss)) return preview;
            Directory.CreateDirectory(StillDir);
            // Every older still or .none file of this project is removed before rendering, so at
            // most one cache entry per id is kept.
            foreach (var stale in Directory.EnumerateFiles(StillDir, id + "-*"))
                try { File.Delete(stale); } catch { /* in use: a later render replaces it */ }
            int bgWidth = 0;
            double sceneMean = 0;
            if (preview != null)
                try
                {
                    using var bg = Image.FromFile(preview);
                    bgWidth = bg.Width;
                    sceneMean = WeScene.Contrast(bg) * 0.35;
                }
                catch { /* unreadable preview: render without it */ }
            var assets = Exe == null ? null : Path.Combine(Path.GetDirectoryName(Exe)!, "assets");
            var sw = Stopwatch.StartNew();
            bool ok;
            // An IOException returns the preview without writing a .none marker, so the render is
            // tried again on the next call; any other failure or a false result is remembered as a
            // miss.
            try { ok = WeScene.Render(dir, entry, assets, props, bgWidth, sceneMean, outFile); }
            catch (IOException ex) { Log.Write($"wallpaper engine: still of {id}: {ex.Message}"); return preview; }
            catch (Exception ex) { Log.Write($"wallpaper engine: still of {id}: {ex.GetType().Name}: {ex.Message}"); ok = false; }
            if (!ok) { try { File.WriteAllText(miss, ""); } catch { } return preview; }
            Log.Write($"wallpaper engine: still of {id} in {sw.ElapsedMilliseconds} ms");
            return outFile;
        }
        finally { StillGate.Release(); }
    }

    // ---- control: the engine's own launcher -------------------------------

    public static bool Control(string args)
    {
        if (Exe == null) return false;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Exe, "-control " + args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(Exe)!,
            });
            // Success means the launcher process started; it does not wait for or check the
            // command's outcome.
            return p != null;
        }
        catch (Exception ex) { Log.Write("wallpaper engine: " + ex.Message); return false; }
    }

    /// <summary>
    /// A negative monitor index omits the argument.
    /// </summary>
    private static string Monitor(int index) => index >= 0 ? $" -monitor {index}" : "";
    public static bool Open(string projectFile, int monitor) =>
        Control($"""openWallpaper -file "{projectFile}"{Monitor(monitor)}""");
    public static bool Next(int monitor) => Control("nextWallpaper" + Monitor(monitor));
    public static bool Close(int monitor) => Control("closeWallpaper" + Monitor(monitor));
}
