namespace EdgeOS.Tests;

/// <summary>Updates: a copy the installer did not put here says so, and only the app window installs.</summary>
[Collection("engine")]
public class UpdateTests
{
    [Fact]
    public void AnUninstalledCopySaysItDoesNotUpdateAndOnlyTheWindowMayInstall()
    {
        using var app = Surface.Connect("app");
        var update = app.Next("HELLO")["update"]!;
        Assert.Equal("unavailable", (string?)update["state"]);
        Assert.Equal("1.0.0", (string?)update["current"]);
        var why = (string?)update["message"];
        Assert.StartsWith("Updates come with the installed EdgeOS.", why);

        Assert.Equal("unavailable", (string?)app.Request("UPDATE_CHECK")["update"]!["state"]);
        var apply = app.Request("UPDATE_APPLY");
        Assert.False((bool)apply["ok"]!);
        Assert.Equal(why, (string?)apply["message"]);

        using var desk = Surface.Connect("desktop");
        Assert.Equal("Only the EdgeOS window can install updates.", (string?)desk.Request("UPDATE_APPLY")["message"]);
    }
}
