/*
 * Drives the mixer twice: once through a surface connected to the shared engine, where each change
 * is seen in a later AUDIO broadcast, and once on a fresh AudioMixer called directly, where its
 * Snapshot is read after each Set.
 */
using EdgeOS.App;

namespace EdgeOS.Tests;

/// <summary>The mixer: the PC's outputs, input and apps, their volume and mute.</summary>
[Collection("engine")]
public class AudioTests
{
    /// <summary>
    /// The output device that both tests set by id. The first test expects it in the engine's
    /// mixer, and the second expects it in a new AudioMixer.
    /// </summary>
    private const string Speakers = "{0.0.0.00000000}.{speakers}";

    /// <summary>
    /// Single throws when the id matches no device or more than one, so a missing or duplicated
    /// device fails the test here.
    /// </summary>
    private static JsonObject Device(JsonNode audio, string id) =>
        (JsonObject)audio["devices"]!.AsArray().Single(d => (string?)d!["id"] == id)!;

    [Fact]
    public void SurfacesSeeTheMixerAndSetAVolume()
    {
        using var desk = Surface.Connect("desktop");
        // An app's icon comes before the first figures that name it.
        var icon = desk.Next("AUDIO_ICON");
        Assert.StartsWith("data:image/png;base64,", (string?)icon["dataUri"]);
        var audio = desk.Next("AUDIO")["audio"]!;
        Assert.Equal(new[] { "output", "output", "input" }, audio["devices"]!.AsArray().Select(d => (string?)d!["kind"]));
        Assert.Contains((string?)icon["key"], audio["sessions"]!.AsArray().Select(s => (string?)s!["icon"]));
        var session = audio["sessions"]![0]!;

        Assert.True((bool)desk.Command("audio.set", new JsonObject { ["id"] = Speakers, ["volume"] = 35 })["ok"]!);
        // Command's RESULT can come before the broadcast, so this waits for an AUDIO message that
        // already shows 35 and drops the older ones.
        desk.Next(m => (string?)m["type"] == "AUDIO" && (int)Device(m["audio"]!, Speakers)["volume"]! == 35);
        Assert.True((bool)desk.Command("audio.set", new JsonObject { ["id"] = (string?)session["id"], ["volume"] = 20, ["mute"] = true })["ok"]!);
        var app = desk.Next(m => (string?)m["type"] == "AUDIO" && (bool)m["audio"]!["sessions"]![0]!["muted"]!)["audio"]!["sessions"]![0]!;
        Assert.Equal(20, (int)app["volume"]!);
        // Puts the session back to full volume and unmuted, so the shared engine does not keep
        // this test's change.
        desk.Command("audio.set", new JsonObject { ["id"] = (string?)session["id"], ["volume"] = 100, ["mute"] = false });
    }

    /// <summary>
    /// Volume is clamped, 150 to 100 and -5 to 0. "toggle" flips mute, while a null volume with ""
    /// mute changes neither. An unknown id gives ok false with a message for the user.
    /// </summary>
    [Fact]
    public void SetKeepsTheVolumeInRangeTogglesMuteAndNamesAnUnknownId()
    {
        var mixer = new AudioMixer();
        Assert.True(mixer.Set(Speakers, 150, "toggle").ok);
        var speakers = Device(mixer.Snapshot, Speakers);
        Assert.Equal(100, (int)speakers["volume"]!);
        var muted = (bool)speakers["muted"]!;
        Assert.True(mixer.Set(Speakers, -5, "toggle").ok);
        Assert.Equal(0, (int)Device(mixer.Snapshot, Speakers)["volume"]!);
        Assert.Equal(!muted, (bool)Device(mixer.Snapshot, Speakers)["muted"]!);
        Assert.True(mixer.Set(Speakers, null, "").ok);
        Assert.Equal(0, (int)Device(mixer.Snapshot, Speakers)["volume"]!);
        Assert.Equal(!muted, (bool)Device(mixer.Snapshot, Speakers)["muted"]!);
        // Two toggles brought mute back to its first value, and this sets it explicitly to that
        // value.
        mixer.Set(Speakers, 60, muted ? "true" : "false");
        Assert.Equal("That audio device or app is gone. It may have been unplugged or closed.", mixer.Set("nope", 50, "").message);
    }
}
