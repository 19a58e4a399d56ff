namespace EdgeOS.App;

/// <summary>
/// EdgeOS keeps a log, because a customer who cannot tell us why nothing started is
/// a customer we lose.
///
/// One file in the EdgeOS data folder. It never holds a licence key, or anything
/// else personal.
/// </summary>
static class Log
{
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EdgeOS");

    /// <summary>
    /// _path stays empty until Init. Writes before then fail and are silently dropped.
    /// </summary>
    private static string _path = "";
    private static readonly object Gate = new();

    public static void Init()
    {
        // The folder is created before any write, so appending never fails for a missing
        // directory.
        Directory.CreateDirectory(DataDir);
        _path = Path.Combine(DataDir, "edgeos.log");

        // One spare copy is enough for a support ticket, which is the only reader.
        try
        {
            // Rotation happens only at Init, once the file passes 1,048,576 bytes, and it replaces
            // any older spare copy.
            if (File.Exists(_path) && new FileInfo(_path).Length > 1024 * 1024)
                File.Move(_path, Path.Combine(DataDir, "edgeos.old.log"), overwrite: true);
        }
        catch { }
    }

    public static void Write(string message)
    {
        // Timestamps use local time.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        // The lock serialises threads in this process only.
        lock (Gate)
        {
            try { File.AppendAllText(_path, line + Environment.NewLine); }
            catch { }
        }
    }
}
