namespace EdgeOS.App;

/// <summary>Pictures and videos picked as backdrops, copied where the local server serves them
/// from as <c>/backgrounds/&lt;file&gt;</c>.</summary>
internal static class Backgrounds
{
    public static readonly string Dir = Path.Combine(Log.DataDir, "backgrounds");
}
