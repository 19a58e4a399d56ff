using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>Stills of Wallpaper Engine scenes.</summary>
internal static class WeScene
{
    public static double Contrast(Image image) => 0;
    public static bool Render(string dir, string entry, string? assets, JsonObject props, int bgWidth, double sceneMean, string outFile) => false;
}
