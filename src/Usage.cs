using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>What the interface costs: the memory and CPU time of EdgeOS and its browser processes.</summary>
internal static class Usage
{
    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(nint process);

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    private static double Mb(long bytes) => Math.Round(bytes / 1048576.0, 1);

    /// <summary>This process and the given ones, each with its memory and CPU time.</summary>
    public static JsonObject Measure(int[] pids)
    {
        var self = Process.GetCurrentProcess().Id;
        var list = new JsonArray();
        long total = 0;
        foreach (var pid in new[] { self }.Concat(pids).Distinct())
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                total += p.WorkingSet64;
                list.Add(new JsonObject
                {
                    ["pid"] = pid,
                    ["name"] = p.ProcessName,
                    ["role"] = pid == self ? "engine" : "browser",
                    ["workingSetMb"] = Mb(p.WorkingSet64),
                    ["privateMb"] = Mb(p.PrivateMemorySize64),
                    ["cpuSeconds"] = Math.Round(p.TotalProcessorTime.TotalSeconds, 1),
                });
            }
            catch { /* gone meanwhile */ }
        }
        return new JsonObject { ["processes"] = list, ["totalMb"] = Mb(total) };
    }

    /// <summary>The given processes' working sets together, in MB.</summary>
    public static double MemoryMb(int[] pids)
    {
        long total = 0;
        foreach (var pid in pids.Distinct())
            try { using var p = Process.GetProcessById(pid); total += p.WorkingSet64; } catch { }
        return Mb(total);
    }

    /// <summary>Asks Windows to trim the given processes' working sets; what is really used comes back on demand.</summary>
    public static void Trim(int[] pids)
    {
        foreach (var pid in pids.Distinct())
        {
            // PROCESS_SET_QUOTA | PROCESS_QUERY_LIMITED_INFORMATION
            var h = OpenProcess(0x0100 | 0x1000, false, pid);
            if (h == 0) continue;
            try { EmptyWorkingSet(h); }
            finally { CloseHandle(h); }
        }
    }
}
