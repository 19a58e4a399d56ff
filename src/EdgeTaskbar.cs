using System.Runtime.InteropServices;

namespace EdgeOS.App;

/// <summary>
/// Keeps the taskbar off a display that is showing EdgeOS.
///
/// Frameless windows do not cover the taskbar: Windows sizes a maximized
/// window to the work area, which ends at the taskbar's edge. So EdgeOS
/// hides the Shell_TrayWnd for the duration of the show and gives it back
/// on the way out.
///
/// Windows sometimes re-shows it on its own. A WinEvent hook answers that the
/// moment it happens, so the taskbar never shows for longer than a frame.
/// </summary>
internal static class EdgeTaskbar
{
    const uint EVENT_OBJECT_SHOW = 0x8002;
    const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    const int OBJID_WINDOW = 0;
    const int SW_HIDE = 0;
    const int SW_SHOWNA = 8;

    delegate void WinEventProc(nint hook, uint ev, nint hWnd, int idObject, int idChild,
        uint thread, uint time);

    [DllImport("user32.dll")]
    static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc,
        uint pid, uint tid, uint flags);

    /// <summary>
    /// Only one taskbar is hidden at a time; Keep gives back the old one before it takes another.
    /// </summary>
    static nint _hidden; // the Shell_TrayWnd being kept hidden, 0 = none
    static nint _hook;
    /// <summary>
    /// The delegate is kept in a static field so the garbage collector cannot collect it while
    /// native code still calls it.
    /// </summary>
    static WinEventProc? _proc;

    /// <summary>The whole display, or its work area when the mode is "show".
    /// Falls back to the whole display when the work area can't be read or
    /// is empty.</summary>
    public static Native.RECT Area(EdgeDisplay d, string mode)
    {
        if (mode != "show") return d.Bounds;
        var mi = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
        if (!Native.GetMonitorInfoW(d.Handle, ref mi) || mi.rcWork.IsEmpty) return d.Bounds;
        return mi.rcWork;
    }

    /// <summary>Keep the taskbar that overlaps this area hidden. A taskbar
    /// hidden earlier that is not the one wanted now is given back.</summary>
    public static void Keep(Native.RECT? bounds, bool hide)
    {
        var want = hide && bounds != null
            ? Find(bounds.Value)
            : 0;
        // Also covers want == 0, so turning hiding off or losing the overlap gives back the
        // taskbar hidden before.
        if (want != _hidden) Restore();
        if (want == 0) return;

        _hidden = want;
        // The hook is installed once and stays in place; OnShow ignores events once _hidden is 0.
        if (_hook == 0)
        {
            _proc = OnShow;
            _hook = SetWinEventHook(EVENT_OBJECT_SHOW, EVENT_OBJECT_SHOW, 0, _proc, 0, 0,
                WINEVENT_OUTOFCONTEXT);
        }
        if (Native.IsWindowVisible(want)) Native.ShowWindow(want, SW_HIDE);

        // The marker is written on every call that keeps a taskbar hidden, so it exists for as
        // long as one is hidden.
        try { File.WriteAllText(Marker, ""); } catch { }
    }

    public static void Restore()
    {
        var h = _hidden;
        if (h == 0) return;
        // _hidden is cleared before the window is shown, so OnShow does not hide it again.
        _hidden = 0;
        // The handle may be stale if Explorer restarted, so IsWindow is checked before showing it.
        if (Native.IsWindow(h) && !Native.IsWindowVisible(h))
            Native.ShowWindow(h, SW_SHOWNA);
        try { File.Delete(Marker); } catch { }
    }

    /// <summary>
    /// A crash can end the process before the taskbar is given back, leaving
    /// it hidden. The marker outlives the process and the start-up that
    /// follows restores it.
    /// </summary>
    static readonly string Marker = Path.Combine(Log.DataDir, "taskbar-hidden");

    public static void RestoreAfterCrash()
    {
        if (!File.Exists(Marker)) return;
        // The handle from the last run is gone, so every primary and secondary taskbar that is
        // hidden is shown.
        foreach (var h in Bars())
            if (!Native.IsWindowVisible(h)) Native.ShowWindow(h, SW_SHOWNA);
        try { File.Delete(Marker); } catch { }
        Log.Write("taskbar: gave back a taskbar hidden by the last run");
    }

    static void OnShow(nint hook, uint ev, nint hWnd, int idObject, int idChild,
        uint thread, uint time)
    {
        // Out-of-context events arrive for every window showing anything; only the whole-window
        // show of the kept taskbar is acted on.
        if (hWnd != 0 && hWnd == _hidden && idObject == OBJID_WINDOW)
            Native.ShowWindow(hWnd, SW_HIDE);
    }

    static List<nint> Bars()
    {
        var bars = new List<nint>();
        Native.EnumWindows((h, _) =>
        {
            var c = Native.ClassName(h);
            if (c == "Shell_TrayWnd" || c == "Shell_SecondaryTrayWnd") bars.Add(h);
            return true;
        }, 0);
        return bars;
    }

    /// <summary>The first taskbar whose window overlaps the given area, 0 if none.</summary>
    static nint Find(Native.RECT bounds)
    {
        foreach (var h in Bars())
            if (Native.GetWindowRect(h, out var r) && !r.Intersect(bounds).IsEmpty)
                return h;
        return 0;
    }

}
