// Stand-in for the widget marketplace: its catalog lists the widget packages in the marketplace
// folder beside this program (name and description from each one's manifest.json) at https
// addresses, as the real one does, and each package is zipped from its folder when it is asked for.
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace EdgeOS.Services;

internal static class Marketplace
{
    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "marketplace");
    public static int HttpsPort;

    public static void Map(WebApplication app)
    {
        app.MapGet("/marketplace", () =>
        {
            var widgets = new JsonArray();
            foreach (var dir in Directory.GetDirectories(Root).Order())
            {
                var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json")))!;
                var id = Path.GetFileName(dir);
                widgets.Add(new JsonObject
                {
                    ["id"] = id,
                    ["name"] = manifest["name"]?.GetValue<string>() ?? id,
                    ["description"] = manifest["description"]?.GetValue<string>() ?? "",
                    ["url"] = $"https://127.0.0.1:{HttpsPort}/marketplace/packages/{id}.zip",
                });
            }
            return Results.Text(new JsonObject { ["widgets"] = widgets }.ToJsonString(), "application/json");
        });
        app.MapGet("/marketplace/packages/{file}", (string file) =>
        {
            var dir = Path.Combine(Root, Path.GetFileNameWithoutExtension(file));
            if (!file.EndsWith(".zip") || !Directory.Exists(dir)) return Results.NotFound();
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var f in Directory.GetFiles(dir))
                    zip.CreateEntryFromFile(f, Path.GetFileName(f));
            return Results.File(ms.ToArray(), "application/zip", file);
        });
    }
}
