/*
 * Reports whether OBS Studio is installed and running, reads its obs-websocket server settings,
 * and starts it on request. Detect and Launch both rely on Running, which checks process names,
 * and Exe, which searches install folders.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Win32;
namespace EdgeOS.App;

internal static class ObsStudio
{
    private static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "obs-studio", "plugin_config", "obs-websocket", "config.json");

    public static JsonObject Detect(bool withPassword)
    {
        // A running OBS process counts as installed even when no executable is found in the
        // searched folders.
        var inst = Exe() != null || Running();
        var o = new JsonObject { ["installed"] = inst, ["running"] = Running(), ["found"] = false };
        try
        {
            // Found becomes true only when the file exists and parses to a JSON object; missing
            // keys fall back to disabled, port 4455 and no auth.
            if (File.Exists(ConfigPath) && JsonNode.Parse(File.ReadAllText(ConfigPath)) is JsonObject cfg)
            {
                var auth = (bool?)cfg["auth_required"] ?? false;
                o["found"] = true; o["enabled"] = (bool?)cfg["server_enabled"] ?? false;
                o["port"] = (int?)cfg["server_port"] ?? 4455; o["authRequired"] = auth;
                if (withPassword && auth) o["password"] = (string?)cfg["server_password"] ?? "";
            }
        }
        catch (Exception ex) { Log.Write("OBS config: " + ex.Message); }
        // On any exception the message is logged and the object is returned as filled so far.
        return o;
    }

    public static bool Running()
    {
        foreach (var n in new[] { "obs64", "obs32", "obs" })
        {
            var p = Process.GetProcessesByName(n);
            var any = p.Length > 0;
            // Each Process handle is disposed before returning.
            foreach (var a in p) a.Dispose();
            if (any) return true;
        }
        return false;
    }

    private static string? Exe()
    {
        var dirs = new List<string>();
        // Folders are tried in order: both registry install paths, Program Files, then the Steam
        // library; the first containing bin\64bit\obs64.exe wins, and registry read failures are
        // skipped.
        foreach (var key in new[] { @"SOFTWARE\OBS Studio", @"SOFTWARE\WOW6432Node\OBS Studio" })
            try { using var k = Registry.LocalMachine.OpenSubKey(key); if (k?.GetValue(null) is string inst && inst.Length > 0) dirs.Add(inst); }
            catch { }
        dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "obs-studio"));
        try { using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"); if (k?.GetValue("SteamPath") is string steam)
                dirs.Add(Path.Combine(steam.Replace('/', '\\'), "steamapps", "common", "OBS Studio")); }
        catch { }
        foreach (var d in dirs) { var exe = Path.Combine(d, "bin", "64bit", "obs64.exe"); if (File.Exists(exe)) return exe; }
        return null;
    }

    /// <summary>Launches OBS Studio unless it is already running.</summary>
    public static (bool ok, string error) Launch()
    {
        if (Running()) return (true, "");
        var exe = Exe();
        if (exe == null) return (false, "OBS Studio is not installed.");
        // A start failure returns its message instead of throwing.
        try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = true })?.Dispose(); return (true, ""); }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
