/*
 * Keeps the app's settings as one in-memory JSON document guarded by a lock, and persists it to
 * settings.json in the data directory. Load reads the file once, keeps a timestamped copy if the
 * file cannot be parsed, fills in defaults through Migrate and writes the result back. Readers use
 * the typed accessors, which fall back to defaults, or Snapshot for a detached copy. Writers go
 * through Update, which changes the document under the lock, runs Migrate again, saves and then
 * raises Changed. Migrate also repairs profiles: it keeps a "default" profile, fills in four grid
 * layouts per profile, drops tiles for retired widgets and repoints a dangling activeProfile.
 */
namespace EdgeOS.App;

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

/// Persisted user state (modes, appearance, widget layout).
internal static class Settings
{
    /// <summary>
    /// Save creates Log.DataDir before each write, so this folder need not exist yet.
    /// </summary>
    public static readonly string Path = System.IO.Path.Combine(Log.DataDir, "settings.json");
    public const string DefaultProfileId = "default";

    /// <summary>
    /// Gate guards every read and change of _doc, while SaveGate makes each save run alone; Save
    /// takes SaveGate and then Gate, and Update releases Gate before it calls Save.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly object SaveGate = new();
    /// <summary>
    /// Load replaces this object outright. Until Load runs, it is empty, so every accessor returns
    /// its fallback.
    /// </summary>
    private static JsonObject _doc = new();

    /// Fires after every committed change. Settings may be written from the HTTP or
    /// dashboard thread — subscribers that touch WinForms must marshal to the UI thread.
    public static event Action? Changed;

    /// Copy of the current document, for the API and the dashboard.
    public static JsonObject Snapshot()
    {
        // The deep clone lets callers read or change the copy without holding Gate and without
        // touching the live document.
        lock (Gate) return (JsonObject)_doc.DeepClone();
    }

    public static string ModePolicy => Str("modePolicy", "auto");
    public static string TaskbarMode => Str("edgeTaskbar", "swipe");
    /// <summary>
    /// A missing or null "autostart" counts as true, matching the default that Migrate writes.
    /// </summary>
    public static bool Autostart { get { lock (Gate) return _doc["autostart"]?.GetValue<bool>() ?? true; } }
    public static string LicenseKey => Str("licenseKey", "");
    public static string LicenseToken => Str("licenseToken", "");
    public static string ActiveProfile => Str("activeProfile", DefaultProfileId);

    private static string Str(string key, string fallback)
    {
        // The fallback is used only when the key is absent or holds JSON null.
        lock (Gate) return _doc[key]?.GetValue<string>() ?? fallback;
    }

    public static void Load()
    {
        lock (Gate)
        {
            try
            {
                // A missing file or a top-level value that is not an object leaves _doc unchanged,
                // so the first run starts from an empty document.
                if (File.Exists(Path) &&
                    JsonNode.Parse(File.ReadAllText(Path)) is JsonObject obj)
                    _doc = obj;
            }
            catch (Exception ex)
            {
                // The name carries the time down to the second. If the copy fails, for example
                // because no file exists to copy, the log says so instead.
                string backup = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!,
                    $"settings.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                try { File.Copy(Path, backup); }
                catch { backup = "(could not keep a copy)"; }
                Log.Write($"settings.json unreadable, starting fresh; the old file is kept as " +
                    $"{backup}: {ex.Message}");
            }
            // Migrate runs after a good parse and after a failed one alike, so the document always
            // ends up with its defaults.
            Migrate(_doc);
        }
        // Saving right away writes the migrated defaults to disk, which also creates the file on
        // the first run.
        Save();
    }

    public static void Save()
    {
        string json;
        // One save at a time, from its snapshot to its move, so an older snapshot never lands last
        // and two writers never share the temporary file.
        lock (SaveGate)
        {
            // Only the serialization holds Gate. The disk work that follows does not block
            // readers.
            lock (Gate) json = _doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            try
            {
                Directory.CreateDirectory(Log.DataDir);
                // Writing to ".tmp" first and then moving it over settings.json means the real
                // file is replaced in one step rather than rewritten in place.
                File.WriteAllText(Path + ".tmp", json);
                File.Move(Path + ".tmp", Path, overwrite: true);
            }
            catch (Exception ex) { Log.Write($"settings save failed: {ex.Message}"); }
        }
    }

    /// Mutate the document and persist. Callers re-read the values they use afterwards.
    public static void Update(Action<JsonObject> mutate)
    {
        lock (Gate)
        {
            // Migrate runs after every change. For example, a mutate that removes "appearance" or
            // deletes the default profile gets them rebuilt before the save.
            mutate(_doc);
            Migrate(_doc);
        }
        // Save and Changed run outside Gate, so subscribers can call the accessors. Changed fires
        // even if the save only logged a failure.
        Save();
        Changed?.Invoke();
    }

    public static void Set(string key, JsonNode value) => Update(d => d[key] = value);

    private static void Migrate(JsonObject d)
    {
        // The ??= operator fills only keys that are missing or null. A present value of another
        // type is kept, apart from layouts and profiles, which are checked by type below.
        d["version"] ??= 1;
        d["licenseKey"] ??= "";
        d["licenseToken"] ??= "";
        d["modePolicy"] ??= "auto";
        d["autostart"] ??= true;
        d["activeProfile"] ??= DefaultProfileId;
        d["appearance"] ??= new JsonObject
        {
            ["theme"] = "zinc", ["accent"] = "#8b5cf6", ["accentCustom"] = "", ["scale"] = 100,
        };
        d["widgets"] ??= new JsonObject();
        d["widgetStyle"] ??= new JsonObject();
        d["widgetTile"] ??= new JsonObject();
        d["virtualDeck"] ??= new JsonObject { ["enabled"] = false, ["name"] = "EdgeOS" };
        d["automation"] ??= new JsonObject { ["enabled"] = false, ["fallback"] = "" };
        // CPU/GPU/RAM guard. fullscreen and maximized follow the foreground window type;
        // appsAction applies while a listed app is the foreground.
        d["performance"] ??= new JsonObject
        {
            ["fullscreen"] = "run", ["maximized"] = "run",
            ["apps"] = new JsonArray(), ["appsAction"] = "pause",
            ["usage"] = new JsonObject
            {
                ["enabled"] = false, ["metric"] = "cpu", ["percent"] = 90,
                ["seconds"] = 10, ["action"] = "pause",
            },
            ["rate"] = 1, ["sleepApp"] = true,
        };
        if (d["layouts"] is not JsonArray) d["layouts"] = new JsonArray();

        var profiles = d["profiles"] as JsonArray;
        // A missing, non-array or empty profiles value is replaced by the five built-in profiles.
        if (profiles is null || profiles.Count == 0) d["profiles"] = DefaultProfiles();

        var profs = (JsonArray)d["profiles"]!;
        // The built-in profile can be renamed, but not removed or replaced by a
        // stale active-profile id.
        if (!profs.Any(p => p?["id"]?.GetValue<string>() == DefaultProfileId))
        {
            string current = d["activeProfile"]?.GetValue<string>() ?? "";
            // The new default profile copies the active profile, or else the first one. With
            // profiles [work, gaming] and activeProfile "gaming", gaming is cloned, renamed
            // "default" and put at index 0, and gaming itself stays.
            var seed = (JsonObject)(profs.FirstOrDefault(p => p?["id"]?.GetValue<string>() == current)
                ?? profs[0])!.DeepClone();
            seed["id"] = DefaultProfileId;
            seed["name"] = "Default";
            seed["icon"] = "home";
            seed["builtin"] = true;
            // The copy drops its "automation" entry.
            seed.Remove("automation");
            profs.Insert(0, seed);
        }
        foreach (var pn in (JsonArray)d["profiles"]!)
        {
            if (pn is not JsonObject pp) continue;
            // The portrait layouts swap the landscape grid's dimensions: desktop is 12×4 and
            // desktopPortrait is 4×12.
            EnsureLayout(pp, "desktop", 12, 4);
            EnsureLayout(pp, "widget", 6, 4);
            EnsureLayout(pp, "desktopPortrait", 4, 12);
            EnsureLayout(pp, "widgetPortrait", 4, 6);

            foreach (string key in new[] { "widget", "widgetPortrait" })
            {
                // This cast holds because EnsureLayout has just made sure both keys hold objects.
                var wd = (JsonObject)pp[key]!;
                wd["preset"] ??= "m";
            }

            // Built-in widgets that grew their own pinned launcher row have been
            // removed; drop any saved tile that still references one so it doesn't
            // linger as an unknown widget.
            foreach (string key in new[] { "desktop", "widget", "desktopPortrait", "widgetPortrait" })
                foreach (JsonObject view in Pages((JsonObject)pp[key]!))
                {
                    var items = (JsonArray)view["items"]!;
                    // The loop counts down so that RemoveAt does not shift an unvisited item into
                    // the current index.
                    for (int i = items.Count - 1; i >= 0; i--)
                    {
                        string? w = items[i]?["widget"]?.GetValue<string>();
                        if (w is "launchify" or "deckord" or "twitchify" or "gmail")
                            items.RemoveAt(i);
                    }
                }
        }

        // A profile deleted on a previous run may have left activeProfile dangling.
        var ids = ((JsonArray)d["profiles"]!)
            .Select(p => p?["id"]?.GetValue<string>())
            .Where(s => s is not null).ToList()!;
        // activeProfile is always set by this point, so the ! is backed. If the id is not among
        // the profiles, it falls back to the first profile that has an id.
        if (!ids.Contains(d["activeProfile"]!.GetValue<string>()))
            d["activeProfile"] = ids.FirstOrDefault() ?? DefaultProfileId;
    }

    // ---- layouts & profiles -------------------------------------------------------------

    private static void EnsureLayout(JsonObject profile, string key, int cols, int rows)
    {
        var layout = profile[key] as JsonObject;
        // A missing key, or a value that is not an object, gets a fresh layout with an empty items
        // list.
        if (layout is null) profile[key] = layout = new JsonObject { ["items"] = new JsonArray() };
        layout["cols"] ??= cols;
        layout["rows"] ??= rows;
        layout["snap"] ??= true;
        layout["items"] ??= new JsonArray();
        if (layout["pages"] is JsonArray pages)
        {
            for (int i = pages.Count - 1; i >= 0; i--)
            {
                // Entries that are not objects are dropped. Pages missing cols or rows take a
                // clone of the parent's value, because a JsonNode can belong to only one parent.
                if (pages[i] is not JsonObject page) { pages.RemoveAt(i); continue; }
                page["cols"] ??= layout["cols"]!.DeepClone();
                page["rows"] ??= layout["rows"]!.DeepClone();
                page["items"] ??= new JsonArray();
            }
            // An empty pages array and a non-array pages value are both removed, so "pages" is
            // either absent or a non-empty array of objects.
            if (pages.Count == 0) layout.Remove("pages");
        }
        else if (layout["pages"] is not null) layout.Remove("pages");
    }

    private static IEnumerable<JsonObject> Pages(JsonObject layout)
    {
        // The layout itself is yielded first and then each object page, so callers visit the root
        // grid and every page alike.
        yield return layout;
        if (layout["pages"] is JsonArray pages)
            foreach (var page in pages.OfType<JsonObject>()) yield return page;
    }

    private static JsonArray DefaultProfiles()
    {
        var a = new JsonArray();
        // These built-in profiles carry only the desktop (12×4) and widget (6×4) layouts. Migrate
        // adds the portrait layouts through EnsureLayout. Tiles fit within the columns; for
        // example, tasks at x 8 with width 4 ends at column 12.
        a.Add(Profile(DefaultProfileId, "Default", "home",
            new[] { W("clock", 0, 0, 3, 1), W("system", 0, 1, 3, 3), W("media", 3, 0, 5, 2),
                    W("tasks", 8, 0, 4, 4), W("weather", 3, 2, 2, 2), W("calendar", 5, 2, 3, 2) },
            new[] { W("clock", 0, 0, 3, 1), W("system", 0, 1, 3, 3), W("media", 3, 0, 3, 2),
                    W("weather", 3, 2, 3, 2) }));
        a.Add(Profile("gaming", "Gaming", "gamepad",
            new[] { W("clock", 0, 0, 3, 1), W("system", 0, 1, 3, 3), W("media", 3, 0, 5, 2),
                    W("tasks", 8, 0, 4, 4), W("weather", 3, 2, 2, 2), W("calendar", 5, 2, 3, 2) },
            new[] { W("clock", 0, 0, 3, 1), W("system", 0, 1, 3, 3), W("media", 3, 0, 3, 2),
                    W("weather", 3, 2, 3, 2) }));
        a.Add(Profile("work", "Work", "briefcase",
            new[] { W("clock", 0, 0, 3, 1), W("calendar", 0, 1, 3, 3), W("tasks", 3, 0, 4, 4),
                    W("weather", 7, 0, 2, 2), W("system", 9, 0, 3, 2), W("media", 7, 2, 5, 2) },
            new[] { W("clock", 0, 0, 2, 1), W("calendar", 0, 1, 2, 3), W("tasks", 2, 0, 4, 4) }));
        a.Add(Profile("streaming", "Streaming", "radio",
            new[] { W("media", 0, 0, 5, 2), W("system", 5, 0, 4, 2), W("clock", 9, 0, 3, 2),
                    W("tasks", 0, 2, 5, 2), W("calendar", 5, 2, 4, 2), W("weather", 9, 2, 3, 2) },
            new[] { W("media", 0, 0, 3, 2), W("system", 3, 0, 3, 2), W("clock", 0, 2, 3, 2),
                    W("tasks", 3, 2, 3, 2) }));
        a.Add(Profile("minimal", "Minimal", "minus",
            new[] { W("clock", 0, 0, 6, 4), W("media", 6, 0, 6, 4) },
            new[] { W("clock", 0, 0, 3, 4), W("media", 3, 0, 3, 4) }));
        return a;
    }

    private static JsonObject Profile(string id, string name, string icon,
        JsonObject[] desktop, JsonObject[] widget) => new()
    {
        ["id"] = id, ["name"] = name, ["icon"] = icon, ["builtin"] = true,
        ["desktop"] = new JsonObject { ["cols"] = 12, ["rows"] = 4, ["snap"] = true,
            ["items"] = new JsonArray(desktop) },
        ["widget"] = new JsonObject { ["cols"] = 6, ["rows"] = 4, ["snap"] = true,
            ["preset"] = "m", ["items"] = new JsonArray(widget) },
    };

    /// <summary>
    /// The tile id is the widget name, a dash and the first six hex digits of a new GUID, so the
    /// same widget can appear more than once on a grid.
    /// </summary>
    private static JsonObject W(string widget, int x, int y, int w, int h) => new()
    {
        ["id"] = widget + "-" + Guid.NewGuid().ToString("N")[..6],
        ["widget"] = widget, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h,
        ["options"] = new JsonObject(),
    };
}
