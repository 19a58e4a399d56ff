using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// Widgets people import: custom widget packages (a .zip with a page) and iCUE widgets
/// (.icuewidget). Each is unpacked into a folder of its own under Dir, named by its id, and the
/// engine serves it at /widgets/&lt;id&gt;/ so the dashboard can frame it.
/// </summary>
internal static class CustomWidgets
{
    public static readonly string Dir = Path.Combine(Log.DataDir, "widgets");

    /// <summary>The feature check. Engine points it at the licence.</summary>
    public static Func<string, bool> Can = _ => false;

    // What the import learned about a package, kept beside its files so List need not guess.
    private const string InfoFile = "edgeos-widget.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private static string CatalogUrl =>
        Environment.GetEnvironmentVariable("EDGEOS_MARKETPLACE") is { Length: > 0 } s
            ? s
            : "https://zalmedor.com/api/edgeos/marketplace";

    public static JsonArray List()
    {
        var list = new JsonArray();
        if (!Directory.Exists(Dir)) return list;
        // A folder starting with a dot is an import still unpacking.
        foreach (var dir in Directory.GetDirectories(Dir).Where(d => !Path.GetFileName(d).StartsWith("."))
                     .OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var info = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, InfoFile)))!;
                var id = Path.GetFileName(dir);
                list.Add(new JsonObject
                {
                    ["id"] = id,
                    ["name"] = info["name"]?.GetValue<string>() ?? id,
                    ["kind"] = info["kind"]?.GetValue<string>() ?? "custom",
                    ["url"] = $"http://localhost:{Engine.Port}/widgets/{id}/{info["entry"]?.GetValue<string>() ?? "index.html"}",
                });
            }
            catch { /* half-written or not ours */ }
        }
        return list;
    }

    /// <summary>Installs a package. The same id imported again replaces what was there.</summary>
    public static (bool ok, string message, string id) Import(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".zip" or ".icuewidget")) return (false, "A widget is a .zip or .icuewidget file.", "");
        if (!File.Exists(path)) return (false, "Not found: " + path, "");
        var kind = ext == ".icuewidget" ? "icue" : "custom";
        if (kind == "icue" && !Can("widgets.icueHost")) return (false, "iCUE widgets are part of EdgeOS Premium.", "");

        string? temp = null;
        try
        {
            using var zip = ZipFile.OpenRead(path);
            JsonObject? manifest = null;
            if (zip.GetEntry("manifest.json") is { } m)
                using (var r = new StreamReader(m.Open(), Encoding.UTF8))
                    try { manifest = JsonNode.Parse(r.ReadToEnd()) as JsonObject; } catch { }
            var entry = Str(manifest?["entry"]) ?? Str(manifest?["main"]) ?? "index.html";
            if (zip.GetEntry(entry) == null)
                return (false, $"That package has no page to show ({entry} is missing).", "");
            var name = Str(manifest?["name"]) ?? Path.GetFileNameWithoutExtension(path);
            var id = Slug(Str(manifest?["id"]) ?? name);

            // Unpacked beside the widgets first, so a bad package never leaves half a widget behind.
            Directory.CreateDirectory(Dir);
            temp = Path.Combine(Dir, "." + id + ".new");
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            var root = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;
            foreach (var e in zip.Entries)
            {
                var to = Path.GetFullPath(Path.Combine(temp, e.FullName));
                if (!to.StartsWith(root, StringComparison.Ordinal))
                    return (false, "That package tries to write outside its own folder, so it was not installed.", "");
                if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(to); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                e.ExtractToFile(to, true);
            }
            File.WriteAllText(Path.Combine(temp, InfoFile),
                new JsonObject { ["name"] = name, ["kind"] = kind, ["entry"] = entry }.ToJsonString());

            var dest = Path.Combine(Dir, id);
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.Move(temp, dest);
            temp = null;
            Log.Write($"widget imported: {id} ({kind})");
            return (true, "", id);
        }
        catch (InvalidDataException) { return (false, "That file is not a widget package (it is not a zip).", ""); }
        catch (Exception e)
        {
            Log.Write("widget import: " + e.Message);
            return (false, "Could not install that widget. " + e.Message, "");
        }
        finally
        {
            if (temp != null) try { Directory.Delete(temp, true); } catch { }
        }
    }

    public static bool Uninstall(string id)
    {
        if (id.Length == 0 || id != Slug(id)) return false;
        var dir = Path.Combine(Dir, id);
        if (!Directory.Exists(dir)) return false;
        Directory.Delete(dir, true);
        Log.Write("widget removed: " + id);
        return true;
    }

    /// <summary>Downloads a package from the marketplace and imports it.</summary>
    public static async Task<(bool ok, string message)> InstallFromUrl(string url)
    {
        var file = Path.Combine(Path.GetTempPath(), "edgeos-" + Guid.NewGuid().ToString("N") +
            (Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant() == ".icuewidget" ? ".icuewidget" : ".zip"));
        try
        {
            using (var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!res.IsSuccessStatusCode) return (false, $"The download failed (HTTP {(int)res.StatusCode}).");
                using var dst = File.Create(file);
                await res.Content.CopyToAsync(dst);
            }
            var (ok, message, _) = Import(file);
            return (ok, message);
        }
        catch (Exception e)
        {
            Log.Write("widget download: " + e.Message);
            return (false, "Could not download that widget: " + e.Message);
        }
        finally { try { File.Delete(file); } catch { } }
    }

    /// <summary>The marketplace's catalog, as it comes.</summary>
    public static async Task<string> FetchCatalog()
    {
        using var res = await Http.GetAsync(CatalogUrl);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsStringAsync();
    }

    /// <summary>An id that is also a safe folder name: lower case letters, digits and dashes.</summary>
    internal static string Slug(string s, string fallback = "widget")
    {
        var sb = new StringBuilder();
        foreach (var c in s.Trim().ToLowerInvariant())
            sb.Append(c is >= 'a' and <= 'z' or >= '0' and <= '9' ? c : '-');
        var id = string.Join("-", sb.ToString().Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries));
        return id.Length > 0 ? id : fallback;
    }

    private static string? Str(JsonNode? n) { try { return n?.GetValue<string>() is { Length: > 0 } s ? s : null; } catch { return null; } }
}
