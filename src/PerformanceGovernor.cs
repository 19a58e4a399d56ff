using System.Diagnostics;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// Decides whether the panel's surfaces run, pause or stop: by hand, or by the rules in the
/// <c>performance</c> settings (a game full screen or maximized on another monitor, a listed app in
/// front, the PC busy for a while). Engine calls it under its own lock.
/// </summary>
internal sealed class PerformanceGovernor
{
    public string State { get; private set; } = "run";
    /// <summary>Why, in a few words, for the log and the page.</summary>
    public string Reason { get; private set; } = "";

    private string _manual = "";
    private DateTime _wokenUntil;
    private DateTime? _busySince;

    /// <summary>"pause" or "stop" hold until "run" clears them.</summary>
    public void SetManual(string manual) => _manual = manual is "pause" or "stop" ? manual : "";

    /// <summary>Holds "run" for a while; false when nothing is paused or stopped, or a wake runs already.</summary>
    public bool Wake(int seconds)
    {
        var now = DateTime.UtcNow;
        if (State == "run" || _wokenUntil > now) return false;
        _wokenUntil = now.AddSeconds(seconds);
        return true;
    }

    /// <summary>Applies the rules; true when the state changed.</summary>
    public bool Evaluate(JsonObject cfg, SystemStats stats, Native.RECT? panel)
    {
        var (state, reason) = Decide(cfg, stats, panel);
        var changed = state != State;
        State = state;
        Reason = reason;
        return changed;
    }

    private (string, string) Decide(JsonObject cfg, SystemStats stats, Native.RECT? panel)
    {
        var woken = _wokenUntil > DateTime.UtcNow;
        // The rules are followed even while a choice by hand holds, so the usage rule's clock keeps time.
        var (ruled, why) = Rules(cfg, stats, panel);
        if (_manual == "stop") return ("stop", "stopped by hand");
        if (woken) return ("run", "woken");
        if (_manual == "pause") return ("pause", "paused by hand");
        return (ruled, why);
    }

    private static int Rank(string action) => action switch { "stop" => 2, "pause" => 1, _ => 0 };

    private (string, string) Rules(JsonObject cfg, SystemStats stats, Native.RECT? panel)
    {
        var best = ("run", "");
        void Offer(string? action, string why)
        {
            if (action != null && Rank(action) > Rank(best.Item1)) best = (action, why);
        }

        var (fill, app) = Front(panel);
        if (fill == "fullscreen") Offer(Str(cfg["fullscreen"]), app + " is full screen");
        if (fill == "maximized") Offer(Str(cfg["maximized"]), app + " is maximized");
        if (app.Length > 0 && cfg["apps"] is JsonArray apps && apps.Any(a => SameApp(a, app)))
            Offer(Str(cfg["appsAction"]) ?? "pause", app + " is in front");

        if (cfg["usage"] is JsonObject u && (u["enabled"]?.GetValue<bool>() ?? false))
        {
            var metric = Str(u["metric"]) ?? "cpu";
            var value = metric switch { "gpu" => stats.Gpu, "ram" => stats.RamPct, _ => stats.Cpu };
            if (value >= Num(u["percent"], 90))
            {
                _busySince ??= DateTime.UtcNow;
                if ((DateTime.UtcNow - _busySince.Value).TotalSeconds >= Num(u["seconds"], 10))
                    Offer(Str(u["action"]) ?? "pause", $"{metric.ToUpperInvariant()} at {Math.Round(value)}%");
            }
            else _busySince = null;
        }
        else _busySince = null;
        return best;
    }

    /// <summary>Whether the window in front fills its monitor or is maximized there, and its
    /// program's name. A window on the panel itself never counts: that is EdgeOS's own place.</summary>
    private static (string fill, string app) Front(Native.RECT? panel)
    {
        var h = Native.GetForegroundWindow();
        if (h == 0 || !Native.GetWindowRect(h, out var r)) return ("", "");
        Native.GetWindowThreadProcessId(h, out var pid);
        var app = "";
        try { using var p = Process.GetProcessById((int)pid); app = p.ProcessName; } catch { }
        if (Native.ClassName(h) is "Progman" or "WorkerW") return ("", app);
        int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
        var mon = EdgeDetector.Monitors().FirstOrDefault(m =>
            cx >= m.Bounds.Left && cx < m.Bounds.Right && cy >= m.Bounds.Top && cy < m.Bounds.Bottom);
        if (mon == null || (panel is { } p2 && mon.Bounds.Equals(p2))) return ("", app);
        if (r.Intersect(mon.Bounds).Equals(mon.Bounds)) return ("fullscreen", app);
        return (Native.IsZoomed(h) ? "maximized" : "", app);
    }

    private static bool SameApp(JsonNode? entry, string app)
    {
        var name = entry is JsonObject o ? Str(o["name"]) ?? Path.GetFileNameWithoutExtension(Str(o["path"]) ?? "") : Str(entry) ?? "";
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return name.Length > 0 && name.Equals(app, StringComparison.OrdinalIgnoreCase);
    }

    private static string? Str(JsonNode? n) { try { return n?.GetValue<string>(); } catch { return null; } }
    private static double Num(JsonNode? n, double fallback) { try { return n?.GetValue<double>() ?? fallback; } catch { return fallback; } }

    public JsonObject ToJson() => new()
    {
        ["state"] = State,
        ["reason"] = Reason,
        ["manual"] = _manual,
        ["wokenUntil"] = _wokenUntil > DateTime.UtcNow ? _wokenUntil.ToString("o") : null,
    };
}
