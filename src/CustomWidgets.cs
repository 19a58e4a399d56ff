using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>Widgets people import: custom widget packages and iCUE widgets.</summary>
internal static class CustomWidgets
{
    public static readonly string Dir = Path.Combine(Log.DataDir, "widgets");
    public static Func<string, bool> Can = _ => false;
    public static JsonArray List() => new();
    public static (bool ok, string message, string id) Import(string path) => (false, "Not yet.", "");
    public static bool Uninstall(string id) => false;
    public static Task<(bool ok, string message)> InstallFromUrl(string url) => Task.FromResult((false, "Not yet."));
    public static Task<string> FetchCatalog() => Task.FromResult("{}");
}
