using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>The PC's audio: output and input devices and the apps playing, their volume and mute.</summary>
internal sealed class AudioMixer
{
    public event Action<JsonNode>? Changed;
    public event Action<string, string>? IconReady;

    public JsonNode Snapshot { get; private set; } = new JsonObject { ["devices"] = new JsonArray(), ["sessions"] = new JsonArray() };
    public IEnumerable<KeyValuePair<string, string>> Icons => Array.Empty<KeyValuePair<string, string>>();

    public void Start(Func<bool> live) { }
    public void Stop() { }
    public void Sample() { }
    public (bool ok, string message) Set(string id, double? volume, string mute) => (false, "No such audio device or app.");
}
