using System.Text.Json;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// Layouts as files (.edgelayout): the same JSON the app keeps for a shared layout, under a small
/// header naming the format and its version, so the file can be kept, moved or sent on.
/// </summary>
internal static class LayoutShare
{
    private const string Format = "edgeos-layout";
    private const int Version = 1;

    /// <summary>A file name the layout's name can be saved under on Windows.</summary>
    public static string SafeName(string name)
    {
        var s = new string(name.Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return s.Length > 0 ? s : "Layout";
    }

    /// <summary>Writes the file; answers what the layout points to that does not travel in it.</summary>
    public static JsonArray Write(string path, JsonObject share)
    {
        var file = new JsonObject { ["format"] = Format, ["version"] = Version };
        foreach (var kv in share) file[kv.Key] = kv.Value?.DeepClone();
        File.WriteAllText(path, file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        var left = new List<string>();
        Left(share["data"], left);
        return new JsonArray(left.Distinct().Select(x => (JsonNode)x).ToArray());
    }

    /// <summary>Pictures under /backgrounds/ and custom widgets stay on this PC.</summary>
    private static void Left(JsonNode? node, List<string> left)
    {
        switch (node)
        {
            case JsonObject o:
                if (o["widget"] is JsonValue w && w.TryGetValue(out string? kind) && kind == "custom"
                    && o["options"]?["id"] is JsonValue id && id.TryGetValue(out string? wid))
                    left.Add("widget " + wid);
                foreach (var kv in o) Left(kv.Value, left);
                break;
            case JsonArray a:
                foreach (var x in a) Left(x, left);
                break;
            case JsonValue v when v.TryGetValue(out string? s) && Backgrounds.FileOf(s) is { } picture:
                left.Add("picture " + picture);
                break;
        }
    }

    /// <summary>The share the file holds, or InvalidDataException saying why not.</summary>
    public static JsonObject Read(string path)
    {
        JsonObject? doc;
        try { doc = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
        catch (JsonException) { doc = null; }
        string? format = null;
        if (doc?["format"] is JsonValue f) f.TryGetValue(out format);
        if (doc == null || format != Format || doc["data"] is not JsonObject)
            throw new InvalidDataException("That is not an EdgeOS layout file. Choose a file that EdgeOS exported (.edgelayout).");
        doc.Remove("format");
        doc.Remove("version");
        return doc;
    }
}
