using EdgeOS.App;
using static EdgeOS.Tests.PanelTests;

namespace EdgeOS.Tests;

/// <summary>Twitch and the licence service, on their stand-ins.</summary>
[Collection("engine")]
public class TwitchTests
{
    [Fact]
    public void TheLicenceServiceRefusesAndTheLicenceStaysFree()
    {
        var answer = LicenseServer.Call("activate", "EDGEOS-anything").Result;
        Assert.True(answer.Reached);
        Assert.False(answer.Ok);
        Assert.Equal("invalid", answer.Error);

        using var app = Surface.Connect("app");
        var off = app.Request("SET_LICENSE", new JsonObject { ["key"] = "" });
        Assert.Equal("free", (string?)off["license"]!["tier"]);
        Assert.Equal("Streaming widgets are part of EdgeOS Premium.", (string?)app.Request("TWITCH_STATE")["message"]);
    }

    [Fact]
    public void BehindTheLicenceASignInIsApprovedAndTheChannelIsRunFromThePanel()
    {
        var twitch = new TwitchService();
        var sent = new List<JsonObject>();
        twitch.Send += m => { lock (sent) sent.Add(m); };
        twitch.Start();
        JsonObject Now() => twitch.Snapshot(false);

        var (ok, _, code) = twitch.SignIn().Result;
        Assert.True(ok);
        Assert.Equal("pending", (string?)Now()["status"]);
        using (var http = new HttpClient()) http.GetStringAsync((string)code!["code"]!["uri"]!).Wait();
        Wait(() => (string?)Now()["status"] == "ready", 15000);
        Assert.Equal("edgestreamer", (string?)Now()["user"]!["login"]);

        twitch.Lease();
        Wait(() => (bool)Now()["live"]! && (long)Now()["followers"]! == 1284, 15000);
        Assert.Equal("Title changed.", twitch.Action(new JsonObject { ["op"] = "title", ["text"] = "Panel night" }).Result.error);
        Wait(() => (string?)Now()["title"] == "Panel night", 15000);
        Assert.Equal("That category was not found.", twitch.Action(new JsonObject { ["op"] = "game", ["game"] = "Nope Game" }).Result.error);

        Wait(() => PerformanceTests.EngineLog().Contains("EventSub listening for 21 of 21"), 15000);
        Assert.True(twitch.Action(new JsonObject { ["op"] = "say", ["text"] = "hello chat" }).Result.ok);
        Wait(() => { lock (sent) return sent.Any(m => (string?)m["type"] == "TWITCH_CHAT" && (string?)m["msg"]!["frags"]![0]!["t"] == "hello chat"); });
        Assert.Equal("Who? That user was not found.", twitch.Action(new JsonObject { ["op"] = "ban" }).Result.error);

        twitch.SignOut().Wait();
        Assert.Equal("signedOut", (string?)Now()["status"]);
    }
}
