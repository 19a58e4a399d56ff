using Microsoft.Win32;

namespace EdgeOS.App;

/// <summary>Snapshot of what the Edge monitor is currently doing.</summary>
internal sealed record EdgeStatus(
    EdgeDisplay? Display,
    EdgeMode Mode,
    bool IcueRunning,
    string Detail)
{
    /// <summary>
    /// When Display is null, SameAs treats two such snapshots as equal if mode and iCUE state
    /// match.
    /// </summary>
    public bool Found => Display is not null;

    /// <summary>True when the mode, the iCUE state and the display's handle
    /// and bounds all match the other snapshot.</summary>
    public bool SameAs(EdgeStatus o) =>
        Mode == o.Mode
        && IcueRunning == o.IcueRunning
        && Display?.Handle == o.Display?.Handle
        && Equals(Display?.Bounds, o.Display?.Bounds);
}
