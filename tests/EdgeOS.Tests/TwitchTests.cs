using EdgeOS.App;
using static EdgeOS.Tests.PanelTests;

namespace EdgeOS.Tests;

/// <summary>Twitch on its stand-in, and a licence key refused.</summary>
[Collection("engine")]
public class TwitchTests
{
    [Fact]
    public void AKeyIsRefusedAndTheLicenceStaysFree()
    {
        using var app = Surface.Connect("app");
        var refused = app.Request("SET_LICENSE", new JsonObject { ["key"] = "EDGEOS-anything" });
        Assert.False((bool)refused["ok"]!);
        Assert.Equal("free", (string?)refused["license"]!["tier"]);
        Assert.Equal("free", (string?)app.Request("SET_LICENSE", new JsonObject { ["key"] = "" })["license"]!["tier"]);
    }

    [Fact]
    public void BehindTheLicenceASignInIsApprovedAndTheChannelIsRunFromThePanel()
    {
        var twitch = new TwitchService();
        var sent = new List<JsonObject>();
        // Messages arrive from the service's own threads, hence the lock around the list.
        twitch.Send += m => { lock (sent) sent.Add(m); };
        twitch.Start();
        JsonObject Now() => twitch.Snapshot(false);

        var (ok, _, code) = twitch.SignIn().Result;
        Assert.True(ok);
        Assert.Equal("pending", (string?)Now()["status"]);
        // Fetching the sign-in code's URI approves the sign-in, after which the status moves from
        // pending to ready.
        using (var http = new HttpClient()) http.GetStringAsync((string)code!["code"]!["uri"]!).Wait();
        Wait(() => (string?)Now()["status"] == "ready", 15000);
        Assert.Equal("edgestreamer", (string?)Now()["user"]!["login"]);

        // Once leased, the status updates show the channel live with 3 followers.
        twitch.Lease();
        Wait(() => (bool)Now()["live"]! && (long)Now()["followers"]! == 3, 15000);
        // Both the success text and the not-found text come back in the action result's error
        // field.
        Assert.Equal("Title changed.", twitch.Action(new JsonObject { ["op"] = "title", ["text"] = "Panel night" }).Result.error);
        Wait(() => (string?)Now()["title"] == "Panel night", 15000);
        Assert.Equal("That category was not found.", twitch.Action(new JsonObject { ["op"] = "game", ["game"] = "Nope Game" }).Result.error);

        // Chat is tried only after the engine log reports every EventSub subscription listening.
        Wait(() => PerformanceTests.EngineLog().Contains("EventSub listening for 21 of 21"), 15000);
        Assert.True(twitch.Action(new JsonObject { ["op"] = "say", ["text"] = "hello chat" }).Result.ok);
        Wait(() => { lock (sent) return sent.Any(m => (string?)m["type"] == "TWITCH_CHAT" && (string?)m["msg"]!["frags"]![0]!["t"] == "hello chat"); });
        Assert.Equal("Who? That user was not found.", twitch.Action(new JsonObject { ["op"] = "ban", ["login"] = "nobody123" }).Result.error);

        twitch.SignOut().Wait();
        Assert.Equal("signedOut", (string?)Now()["status"]);
    }
}
