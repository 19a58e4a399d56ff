using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>Layouts as files.</summary>
internal static class LayoutShare
{
    public static string SafeName(string name) => name;
    public static JsonArray Write(string path, JsonObject share) => new();
    public static JsonObject Read(string path) => throw new InvalidDataException("Not yet.");
}
