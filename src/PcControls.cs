/*
 * Samples uptime and battery into a JSON snapshot and runs the PC power commands. Sample builds a
 * fresh object and swaps it in under _gate; Snapshot deep-copies under the same lock, so no caller
 * shares a node with the sampler. Command maps a command name to a suspend on the thread pool or a
 * shutdown.exe run, logs the outcome and hands back an already-completed task.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>The PC tile: how long the PC has been up, its battery, and its power buttons.</summary>
internal sealed class PcControls
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        /// <summary>
        /// Byte fields in native order; BatteryLifePercent is 255 when unknown, which the 100 limit
        /// in Sample turns into no battery.
        /// </summary>
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    [DllImport("powrprof.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SetSuspendState([MarshalAs(UnmanagedType.U1)] bool hibernate,
        [MarshalAs(UnmanagedType.U1)] bool force, [MarshalAs(UnmanagedType.U1)] bool disableWakeEvent);

    private readonly object _gate = new();
    /// <summary>
    /// Lets Snapshot answer before the first Sample, with uptime 0 and no battery.
    /// </summary>
    private JsonObject _snapshot = new() { ["uptime"] = 0, ["battery"] = null };

    /// <summary>Each live tick: the figures a PC tile shows.</summary>
    public void Sample()
    {
        var o = new JsonObject();
        // Milliseconds since boot cut to whole seconds, e.g. 3,725,400 ms gives 3725.
        try { o["uptime"] = (long)(GetTickCount64() / 1000); } catch { o["uptime"] = 0; }
        try
        {
            // 128 is "no system battery", 255 "unknown".
            if (GetSystemPowerStatus(out var s) && s.BatteryFlag != 128 && s.BatteryFlag != 255 && s.BatteryLifePercent <= 100)
                o["battery"] = new JsonObject { ["percent"] = (int)s.BatteryLifePercent, ["charging"] = s.ACLineStatus == 1 };
            else o["battery"] = null;
        }
        catch { o["battery"] = null; }
        // The whole object is replaced, never edited, so a reader's copy is of one complete
        // sample.
        lock (_gate) _snapshot = o;
    }

    public JsonObject Snapshot()
    {
        lock (_gate) return (JsonObject)_snapshot.DeepClone();
    }

    /// <summary>The power buttons, through Windows' own shutdown.exe and the suspend call.</summary>
    public Task<(bool ok, string message, JsonObject? extra)> Command(string cmd, JsonObject msg)
    {
        (bool, string, JsonObject?) result = cmd switch
        {
            "pc.sleep" => Suspend(false),
            "pc.hibernate" => Suspend(true),
            "pc.restart" => Shutdown("/r /t 0"),
            "pc.shutdown" => Shutdown("/s /t 0"),
            "pc.signout" => Shutdown("/l"),
            _ => (false, "Unknown PC command " + cmd, null),
        };
        // Item1 is the ok flag; Item2 carries the failure text.
        Log.Write($"pc: {cmd} {(result.Item1 ? "sent" : "failed: " + result.Item2)}");
        return Task.FromResult(result);
    }

    private static (bool, string, JsonObject?) Suspend(bool hibernate)
    {
        // On the pool: the call returns only once the PC wakes up again.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // hibernate picks hibernate over sleep; force and disableWakeEvent are false, so wake
            // events stay enabled. A refusal only reaches the log, since the caller has already
            // been told it worked.
            try { if (!SetSuspendState(hibernate, false, false)) Log.Write("pc: Windows refused to " + (hibernate ? "hibernate" : "sleep")); }
            catch (Exception e) { Log.Write("pc: " + e.Message); }
        });
        // Success means the request was queued, not that the PC went to sleep.
        return (true, "", null);
    }

    private static (bool, string, JsonObject?) Shutdown(string args)
    {
        try
        {
            // /r restarts, /s shuts down, /t 0 means no delay, /l signs out; the process is not
            // awaited, so success only means shutdown.exe started.
            using var p = Process.Start(new ProcessStartInfo("shutdown.exe", args) { UseShellExecute = false, CreateNoWindow = true });
            return (true, "", null);
        }
        catch (Exception e) { return (false, "Windows could not do that: " + e.Message, null); }
    }

    public void Stop() { }
}
