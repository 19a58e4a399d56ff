namespace EdgeOS.App;

/// <summary>
/// The panel widget runs inside iCUE's window, which Windows does not give the keyboard by
/// touching it. Taking the keyboard brings that window to the front; giving it back returns it to
/// whatever had it before.
/// </summary>
internal static class KeyboardGrant
{
    private static nint _previous;

    public static void Take(nint hwnd)
    {
        if (hwnd == 0) return;
        var front = Native.GetForegroundWindow();
        if (front == hwnd) return;
        _previous = front;
        Bring(hwnd);
    }

    public static void Give(nint hwnd)
    {
        if (hwnd == 0) return;
        var previous = _previous;
        _previous = 0;
        if (previous != 0 && previous != hwnd && Native.IsWindow(previous)) Bring(previous);
    }

    private static void Bring(nint hwnd)
    {
        if (Native.SetForegroundWindow(hwnd)) return;
        // Windows only lets the process in front hand the foreground on; joined to its input
        // queue for a moment, this process may.
        var me = Native.GetCurrentThreadId();
        var them = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out _);
        if (them == 0 || them == me || !Native.AttachThreadInput(me, them, true)) return;
        try { Native.SetForegroundWindow(hwnd); }
        finally { Native.AttachThreadInput(me, them, false); }
    }
}
