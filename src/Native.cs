/*
 * Declares the Win32 structures, callbacks and imports used to walk monitors and windows, read and
 * move focus, read class names, and sample CPU times and memory, plus a RECT value type with the
 * arithmetic callers need. Monitors are walked by handing a MonitorEnumProc to EnumDisplayMonitors
 * and filling a MONITORINFOEX for each handle through GetMonitorInfoW; top-level windows are
 * walked the same way with EnumWindows. The structs that open with a size field (cbSize, cb,
 * dwLength) must have it set to their marshalled size before the call that fills them.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace EdgeOS.App;

/// <summary>
/// The Win32 calls EdgeOS makes to find monitors and windows, hide the taskbar and read the
/// machine's load. The real user32/kernel32 signatures, so the same declarations work on Windows
/// and against any library that stands in for them.
/// </summary>
internal static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Field order matches the native RECT, so Sequential layout lets it pass by ref or out
        /// unchanged; Right and Bottom are the exclusive far edges.
        /// </summary>
        public int Left, Top, Right, Bottom;

        public RECT(int left, int top, int right, int bottom)
        { Left = left; Top = top; Right = right; Bottom = bottom; }

        public int Width => Right - Left;
        public int Height => Bottom - Top;
        /// <summary>Pixels covered; a long, since a big monitor's area passes what an int is safe for once multiplied.</summary>
        public long Area => IsEmpty ? 0 : (long)Width * Height;
        /// <summary>
        /// Zero or negative extent counts as empty, e.g. (10,10,10,50) is empty because Right
        /// equals Left.
        /// </summary>
        public bool IsEmpty => Right <= Left || Bottom <= Top;

        /// <summary>The overlap of the two; empty (all zeros) when they do not meet.</summary>
        public RECT Intersect(RECT o)
        {
            // Near edges take the larger value and far edges the smaller, e.g. (0,0,100,100) with
            // (50,50,200,200) gives (50,50,100,100); rectangles that miss come out inverted.
            var r = new RECT(Math.Max(Left, o.Left), Math.Max(Top, o.Top), Math.Min(Right, o.Right), Math.Min(Bottom, o.Bottom));
            // Folding every miss into default gives callers that compare results with Equals one
            // value for all misses, rather than whatever inverted edges came out.
            return r.IsEmpty ? default : r;
        }

        /// <summary>
        /// Origin then size, e.g. "-1920,0 1920x1080" for a monitor left of the primary one.
        /// </summary>
        public override string ToString() => $"{Left},{Top} {Width}x{Height}";
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        /// <summary>
        /// ByValTStr with the Unicode CharSet lays out an inline 32-character buffer, the native
        /// device-name field, read back up to its terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        /// <summary>
        /// dwMemoryLoad is the share of physical memory in use, 0 to 100.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Returning true keeps the enumeration going and false stops it early.
    /// </summary>
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);
    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfoW(nint hMonitor, ref MONITORINFOEX info);

    /// <summary>
    /// A null device enumerates display adapters by devNum; an adapter's name enumerates the
    /// monitors on it.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplayDevicesW(string? device, uint devNum, ref DISPLAY_DEVICE dd, uint flags);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsZoomed(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hWnd, int cmd);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hWnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Attaches the input state of two threads when on is true and detaches it when false, so each
    /// attach needs a matching detach.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);

    /// <summary>
    /// max counts characters including the terminator; the result is the number of characters
    /// copied, 0 when there is no text or the call fails.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextW(nint hWnd, StringBuilder text, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hWnd, StringBuilder name, int max);

    public static string ClassName(nint hWnd)
    {
        var sb = new StringBuilder(256);
        // 256 characters covers the longest window class name; a failed call yields "" rather than
        // whatever the buffer holds.
        return GetClassNameW(hWnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    /// <summary>
    /// Times come in 100-nanosecond units and kernel time includes idle, so busy share between two
    /// samples is 1 minus idle delta over kernel plus user delta: idle 600, kernel 800, user 200
    /// gives 1 - 600/1000 = 40%.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll")]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);
}
