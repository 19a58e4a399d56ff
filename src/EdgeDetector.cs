/*
 * Works out whether a display flagged IsEdge is attached and whether a window of a named process
 * covers it, and returns an EdgeStatus with mode NotFound, Widget or Desktop plus a message.
 * Detect lists monitors through Monitors. Only if that process is running does it scan top-level
 * windows through IcueWindow for one covering at least 80% of the display's bounds. Lookups from
 * process ID to name share a dictionary cache that is guarded by a lock, and ForgetProcessCache
 * empties it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EdgeOS.App;

internal static class EdgeDetector
{
    public static EdgeStatus Detect()
    {
        var monitors = Monitors();
        var edge = monitors.FirstOrDefault(m => m.IsEdge);
        // A process-name match; when none is running, the short-circuit below skips the window
        // scan entirely.
        var icue = Process.GetProcessesByName("iCUE").Length > 0;

        if (edge is null)
            return new EdgeStatus(null, EdgeMode.NotFound, icue,
                monitors.Count == 0 ? "No displays enumerated." : $"No XENEON EDGE display found ({string.Join(", ", monitors.Select(m => m.HardwareId))}).");

        var covered = icue && IcueCovers(edge.Bounds);
        return covered
            ? new EdgeStatus(edge, EdgeMode.Widget, true, "iCUE is drawing on the EDGE — widget mode.")
            : new EdgeStatus(edge, EdgeMode.Desktop, icue, icue
                ? "iCUE is running but not drawing on the EDGE — Windows monitor mode."
                : "iCUE is not running — Windows monitor mode.");
    }

    /// <summary>All monitors, whether or not the EDGE is among them.</summary>
    public static List<EdgeDisplay> Monitors()
    {
        var list = new List<EdgeDisplay>();
        Native.EnumDisplayMonitors(0, 0, (nint h, nint hdc, ref Native.RECT r, nint d) =>
        {
            try
            {
                var info = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
                // A monitor whose info cannot be read is skipped; returning true keeps enumeration
                // going.
                if (!Native.GetMonitorInfoW(h, ref info)) return true;
                var dev = new Native.DISPLAY_DEVICE { cb = Marshal.SizeOf<Native.DISPLAY_DEVICE>() };
                string hwid = "";
                // Flag 1 asks for the device interface path, whose '#'-separated second segment is
                // kept as the hardware ID; if the call fails, the ID stays empty.
                if (Native.EnumDisplayDevicesW(info.szDevice, 0, ref dev, 1))
                {
                    var parts = dev.DeviceID.Split('#');
                    hwid = parts.Length > 1 ? parts[1] : dev.DeviceID;
                }
                // Bit 1 of dwFlags marks the primary monitor.
                list.Add(new EdgeDisplay(h, info.szDevice, info.rcMonitor, hwid, (info.dwFlags & 1) != 0));
            }
            catch { }
            return true;
        }, 0);
        return list;
    }

    /// <summary>
    /// A visible top-level window covering ≥80% of the EDGE whose process is iCUE.
    /// </summary>
    private static bool IcueCovers(Native.RECT edge) => IcueWindow(edge) != 0;

    private static readonly Dictionary<uint, string> ProcNames = new();

    public static nint IcueWindow(Native.RECT edge)
    {
        nint found = 0;
        var edgeArea = edge.Area;
        // A zero or negative display area means no window can qualify.
        if (edgeArea <= 0) return 0;
        Native.EnumWindows((hWnd, _) =>
        {
            if (!Native.IsWindowVisible(hWnd) || Native.IsIconic(hWnd)) return true;
            if (!Native.GetWindowRect(hWnd, out var r)) return true;
            var inter = r.Intersect(edge);
            // The overlap must reach 80% of the display area, so a 1000x500 display needs at least
            // 400,000 pixels covered.
            if (inter.IsEmpty || inter.Area < edgeArea * 0.8) return true;
            Native.GetWindowThreadProcessId(hWnd, out var pid);
            if (ProcessName(pid).Equals("iCUE", StringComparison.OrdinalIgnoreCase))
            {
                found = hWnd;
                // Returning false stops EnumWindows at the first matching window.
                return false;
            }
            return true;
        }, 0);
        return found;
    }

    private static string ProcessName(uint pid)
    {
        lock (ProcNames)
        {
            if (ProcNames.TryGetValue(pid, out var cached)) return cached;
            string name = "";
            // A failed lookup is cached as an empty name, which never matches.
            try { name = Process.GetProcessById((int)pid).ProcessName; } catch { }
            // Rather than evicting single entries, the whole cache is dropped once it holds more
            // than 512.
            if (ProcNames.Count > 512) ProcNames.Clear();   // PIDs churn; don't accrete forever
            ProcNames[pid] = name;
            return name;
        }
    }

    /// <summary>Call when iCUE (re)starts so its new PIDs are noticed promptly.</summary>
    public static void ForgetProcessCache()
    {
        lock (ProcNames) ProcNames.Clear();
    }
}
