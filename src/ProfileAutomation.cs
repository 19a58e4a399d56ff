/*
 * Picks the profile that automation should switch to. It samples the foreground window's process,
 * then checks each profile's app rules, then its time windows, then a configured fallback, and
 * reports a target only when it differs from the last one reported. Static helpers feed the rule
 * editor: RunningApps turns visible top-level windows into one entry per process name, and AppInfo
 * resolves a name or a path into the same shape. Both label apps by the executable's file
 * description and give icons as PNG data URLs cached per path. Evaluate should be called
 * repeatedly on one instance, because the foreground fields and the last target carry over between
 * calls.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// Profile Automation: maps the foreground application and the time of day to a
/// profile, and supplies the inputs for its rules (running apps, icons, foreground app).
/// </summary>
internal sealed class ProfileAutomation
{
    // --- icons / labels -----------------------------------------------

    private static readonly Dictionary<string, string> Icons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>An executable's description (FileDescription) as its friendly name, else the fallback.</summary>
    public static string LabelFor(string path, string fallback)
    {
        // An empty path skips the version lookup, and any exception while reading version info
        // falls through to the fallback.
        if (path.Length > 0)
        {
            try
            {
                var d = FileVersionInfo.GetVersionInfo(path).FileDescription;
                // A description longer than 44 characters after trimming is rejected, so a long
                // description also yields the fallback.
                if (!string.IsNullOrWhiteSpace(d) && d.Trim().Length <= 44)
                    return d.Trim();
            }
            catch { }
        }
        return fallback;
    }

    /// <summary>The app's own associated icon as a PNG data URL ("" when unavailable).</summary>
    public static string IconFor(string path)
    {
        if (path.Length == 0) return "";
        // The dictionary is both cache and lock, held only around lookup and store so extraction
        // runs outside it; two callers missing together may both extract, and the later store
        // wins.
        lock (Icons) if (Icons.TryGetValue(path, out var cached)) return cached;

        string data = "";
        try
        {
            Icon? ico = null;
            ico ??= Icon.ExtractAssociatedIcon(path);
            if (ico != null)
            {
                using (ico)
                using (var bmp = ico.ToBitmap())
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    // The PNG is embedded as base64 so the result can be used directly as an image
                    // source.
                    data = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
        }
        catch { }
        // Failures are cached as "" too, so a path whose icon can't be extracted is not retried.
        lock (Icons) Icons[path] = data;
        return data;
    }

    /// <summary>Visible applications for the app picker, with labels and icons.</summary>
    public static JsonArray RunningApps()
    {
        var seen = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder(256);
        // Every path through the callback returns true, so enumeration always continues through
        // all top-level windows, skipping those that fail a check.
        Native.EnumWindows((hWnd, _) =>
        {
            if (!Native.IsWindowVisible(hWnd)) return true;
            sb.Clear();
            // Titles longer than the 256-character buffer are cut; a window without title text is
            // skipped.
            if (Native.GetWindowTextW(hWnd, sb, sb.Capacity) <= 0) return true;
            var title = sb.ToString().Trim();
            if (title.Length == 0) return true;
            Native.GetWindowThreadProcessId(hWnd, out var pid);
            if (pid == 0) return true;
            string name, path = "";
            try
            {
                using var pr = Process.GetProcessById((int)pid);
                name = pr.ProcessName;
                path = PathOf(pr);
            }
            catch { return true; }
            // EdgeOS's own windows are excluded, and only the first window seen per process name
            // is kept, along with that window's title.
            if (name.Length == 0 || name.Equals("EdgeOS", StringComparison.OrdinalIgnoreCase)) return true;
            if (seen.ContainsKey(name)) return true;
            seen[name] = new JsonObject
            {
                ["name"] = name,
                ["label"] = LabelFor(path, name),
                ["path"] = path,
                ["title"] = title,
                ["icon"] = IconFor(path)
            };
            return true;
        }, 0);
        // Entries are sorted case-insensitively by label, using the process name when a label is
        // missing.
        return new JsonArray(seen.OrderBy(kv => kv.Value["label"]?.GetValue<string>() ?? kv.Key,
                                          StringComparer.OrdinalIgnoreCase)
                                 .Select(kv => (JsonNode)kv.Value).ToArray());
    }

    /// <summary>Resolve an application given only a name (e.g. from its rule) — used for icons.</summary>
    public static JsonObject AppInfo(string name, string path)
    {
        // A missing path is taken from the first running instance, found by name with any ".exe"
        // removed, whose path can be read; each Process is disposed inside the projection.
        if (path.Length == 0 && name.Length > 0)
        {
            // a running instance may carry the path we want for its icon
            try
            {
                path = Process.GetProcessesByName(Strip(name))
                              .Select(pr => { using (pr) return PathOf(pr); })
                              .FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
            }
            catch { }
        }
        // A known path supplies a missing name, e.g. "C:\Tools\app.exe" gives "app".
        if (name.Length == 0 && path.Length > 0) name = Path.GetFileNameWithoutExtension(path);
        return new JsonObject
        {
            ["name"] = name,
            ["label"] = LabelFor(path, name),
            ["path"] = path,
            ["icon"] = IconFor(path)
        };
    }

    // --- evaluation ---------------------------------------------------

    private string _lastTarget = "?";
    /// <summary>
    /// _foreground keeps the last focused process name that wasn't EdgeOS; the _fg fields cache the
    /// focused process so its name and path are re-read only when the pid changes.
    /// </summary>
    private string _foreground = "";
    private uint _fgPid;
    private string _fgName = "";
    private string _fgPath = "";

    public string Foreground => _foreground;

    /// <summary>Returns the profile id to apply, or null when no change is needed.</summary>
    public string? Evaluate(Tier tier)
    {
        var snap = Settings.Snapshot();
        var auto = snap["automation"] as JsonObject;
        // The foreground is sampled even when automation is off, keeping Foreground current. In
        // that case _lastTarget resets to "?", which forces the next resolved id to be reported
        // again.
        SampleForeground();
        // A missing or false "enabled" flag counts as disabled.
        if (tier < Tier.Pro || auto?["enabled"]?.GetValue<bool>() != true)
        {
            _lastTarget = "?";
            return null;
        }

        string? target = null;
        var profiles = snap["profiles"] as JsonArray ?? new JsonArray();

        // 1. application rule wins
        foreach (var node in profiles)
        {
            if (node is not JsonObject p) continue;
            if (p["automation"] is not JsonObject a) continue;
            // Profiles are checked in list order, and the first whose app rule matches wins over
            // every time rule.
            if (MatchesApp(a["apps"] as JsonArray))
            {
                target = p["id"]?.GetValue<string>();
                break;
            }
        }
        // 2. then time of day
        if (target == null)
        {
            foreach (var node in profiles)
            {
                if (node is not JsonObject p) continue;
                if (p["automation"] is not JsonObject a) continue;
                // Time rules use local time and are reached only when no app rule matched.
                if (MatchesTime(a["times"] as JsonArray, DateTime.Now))
                {
                    target = p["id"]?.GetValue<string>();
                    break;
                }
            }
        }
        // 3. fallback
        if (target == null)
        {
            var fb = auto?["fallback"]?.GetValue<string>();
            // An empty fallback id counts as no target.
            target = string.IsNullOrEmpty(fb) ? null : fb;
        }

        // A target equal to the last report yields null. A null target is stored as "", so the
        // next real id is reported.
        if (target == _lastTarget) return null;
        _lastTarget = target ?? "";
        return target;
    }

    private bool MatchesApp(JsonArray? apps)
    {
        // Until a non-EdgeOS app has been seen, no app rule can match.
        if (apps == null || _foreground.Length == 0) return false;
        foreach (var node in apps)
        {
            string name = "", path = "";
            if (node is JsonObject o)
            {
                name = o["name"]?.GetValue<string>() ?? "";
                path = o["path"]?.GetValue<string>() ?? "";
            }
            else
            {
                // older format: a bare EXE name string
                try { name = node?.GetValue<string>() ?? ""; } catch { }
            }
            // full path is unambiguous; otherwise match the executable name
            if (path.Length > 0 && _fgPath.Length > 0 && path.Equals(_fgPath, StringComparison.OrdinalIgnoreCase))
                return true;
            // A path-only entry whose path differs still matches by file name, e.g.
            // "D:\x\Code.exe" gives "Code", which matches a foreground process named "code".
            if (name.Length == 0 && path.Length > 0) name = Path.GetFileNameWithoutExtension(path);
            // Same trims, strips ".exe" and ignores case, so "Chrome.exe" and "chrome" match.
            if (!string.IsNullOrWhiteSpace(name) && Same(name, _foreground)) return true;
        }
        return false;
    }

    private static bool Same(string a, string b) =>
        Strip(a).Equals(Strip(b), StringComparison.OrdinalIgnoreCase);

    private static string Strip(string s)
    {
        s = s.Trim();
        return s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s[..^4] : s;
    }

    public static bool MatchesTime(JsonArray? times, DateTime now)
    {
        if (times == null) return false;
        // Minute of the day, from 0 to 1439.
        int nowMin = now.Hour * 60 + now.Minute;
        int day = (int)now.DayOfWeek;          // 0 = Sunday
        foreach (var node in times)
        {
            if (node is not JsonObject t) continue;
            int from = Minutes(t["from"]?.GetValue<string>(), 0);
            int to   = Minutes(t["to"]?.GetValue<string>(), 24 * 60);
            var days = t["days"] as JsonArray;
            // An end at or before the start wraps past midnight, e.g. 22:00 to 06:00 is 1320 to
            // 360. Equal times cover the whole day.
            bool overnight = to <= from;
            // The early-morning part of an overnight window belongs to the previous day: at 02:00
            // on Tuesday (day 2), 120 < 1320 gives d = (2+6)%7 = 1, so the rule must list Monday.
            int d = overnight && nowMin < from ? (day + 6) % 7 : day;
            if (days != null && days.Count > 0 &&
                !days.Any(x => (int?)x?.GetValue<double>() == d)) continue;
            // The start minute is inclusive and the end minute exclusive.
            if (overnight ? (nowMin >= from || nowMin < to) : (nowMin >= from && nowMin < to)) return true;
        }
        return false;
    }

    private static int Minutes(string? hhmm, int fallback)
    {
        if (hhmm == null) return fallback;
        var parts = hhmm.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m))
            return fallback;
        // Hours and minutes are clamped, so "25:70" gives 23*60+59 = 1439; text that isn't two
        // integers around one colon returns the fallback.
        return Math.Clamp(h, 0, 23) * 60 + Math.Clamp(m, 0, 59);
    }

    private void SampleForeground()
    {
        var hwnd = Native.GetForegroundWindow();
        // With no foreground window or pid, the previous values stay.
        if (hwnd == 0) return;
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0) return;
        if (pid != _fgPid)
        {
            // Name and path are cleared before reading, so a process that can't be opened leaves
            // them empty.
            _fgPid = pid;
            _fgName = "";
            _fgPath = "";
            try
            {
                using var p = Process.GetProcessById((int)pid);
                _fgName = p.ProcessName;
                _fgPath = PathOf(p);
            }
            catch { }
        }
        // An unreadable process also leaves _foreground unchanged.
        if (_fgName.Length == 0 || _fgName.Equals("EdgeOS", StringComparison.OrdinalIgnoreCase)) return;
        _foreground = _fgName;     // keep the last real app when focus moves to EdgeOS itself
    }

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint h, uint flags, StringBuilder buf, ref int size);

    internal static string PathOf(Process pr)
    {
        // Reading MainModule can throw or come back empty; the image-name query below is then used
        // instead.
        try { var p = pr.MainModule?.FileName; if (!string.IsNullOrEmpty(p)) return p; }
        catch { }
        var h = OpenProcess(0x1000, false, pr.Id);     // QUERY_LIMITED_INFORMATION
        // A zero handle means the process couldn't be opened, and the result is "".
        if (h == 0) return "";
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            // size goes in as the buffer capacity and comes back as the characters written, so the
            // string is cut to exactly that length; the handle is closed in finally on every path.
            return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString(0, size) : "";
        }
        finally { CloseHandle(h); }
    }
}
