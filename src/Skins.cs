using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>Skins: whole-interface looks in .edgeskin files.</summary>
internal static class Skins
{
    public static JsonObject List() => new() { ["skins"] = new JsonArray() };
    public static JsonObject? Get(string id) => null;
    public static JsonObject Inspect(string path) => throw new InvalidDataException("That is not an EdgeOS skin.");
    public static void Discard(string token) { }
    public static (string id, bool pairKeys) Install(string token, bool keepRisky) => throw new InvalidDataException("That skin was not opened.");
    public static (string error, bool pairKeys) Apply(string id, string profile, bool look, Tier tier) => ("That skin is not installed.", false);
    public static string Undo() => "Nothing to undo.";
    public static bool Remove(string id) => false;
    public static string SafeFileName(string name) => name;
    public static JsonObject Export(string path, JsonObject opts, JsonObject settings) => throw new InvalidDataException("Not yet.");
}
