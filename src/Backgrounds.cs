namespace EdgeOS.App;

/// <summary>Pictures and videos picked as backdrops, copied where the local server serves them
/// from as <c>/backgrounds/&lt;file&gt;</c>.</summary>
internal static class Backgrounds
{
    public static readonly string Dir = Path.Combine(Log.DataDir, "backgrounds");

    /// <summary>The kinds of file PICK_MEDIA offers: pictures, videos and GIFs.</summary>
    public static readonly string[] Types = { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".svg", ".avif", ".mp4", ".webm", ".m4v", ".mov", ".ogv", ".mkv" };

    /// <summary>The picture a look's address points to under /backgrounds/, by its file name; null
    /// for any other address.</summary>
    public static string? FileOf(string url) =>
        url.IndexOf("/backgrounds/", StringComparison.Ordinal) is var i and >= 0
            ? Uri.UnescapeDataString(url.Substring(i + "/backgrounds/".Length))
            : null;
}
