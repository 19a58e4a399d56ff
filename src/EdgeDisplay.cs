namespace EdgeOS.App;

/// <summary>A monitor found on the system. It counts as the Edge panel
/// when its hardware id starts with <c>CRXED</c>.</summary>
internal sealed record EdgeDisplay(
    nint Handle,
    string Device,
    Native.RECT Bounds,
    string HardwareId,
    bool Primary)
{
    /// <summary>
    /// Ordinal and case-insensitive, so lowercase ids match regardless of the current culture.
    /// </summary>
    public bool IsEdge => HardwareId.StartsWith("CRXED", StringComparison.OrdinalIgnoreCase);
}
