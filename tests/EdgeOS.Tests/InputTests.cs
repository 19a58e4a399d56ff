/*
 * Checks the input the engine sends for a surface's commands: key combos, typed text, locking,
 * handing keyboard focus to the panel's window and back, and restarting the PC. Each test runs a
 * command through Logged and compares the lines the log gains, with the time stamp cut off.
 */
using EdgeOS.App;
using static EdgeOS.Tests.PanelTests;

namespace EdgeOS.Tests;

/// <summary>Keys, typing, locking, the keyboard for the panel, and the PC's power buttons.</summary>
[Collection("engine")]
public class InputTests
{
    /// <summary>What the stand-in log gains while the action runs.</summary>
    private static string[] Logged(Action action, string? until = null)
    {
        // Length before the action, so only lines the action adds are returned.
        var before = StandInLog().Length;
        action();
        // Some effects land after the command returns, so with until set this polls until that
        // text appears.
        if (until != null) Wait(() => StandInLog().Substring(before).Contains(until));
        // Each line's first 20 characters are dropped, so the expected lines begin after the
        // stamp.
        return StandInLog().Substring(before).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Substring(20)).ToArray();      // without the time stamp
    }

    [Fact]
    public void AComboIsPressedInOrderAndAnUnknownKeyIsNotPressedAtAll()
    {
        using var desk = Surface.Connect("desktop");
        // Keys go down left to right and come up in reverse order.
        Assert.Equal(new[]
        {
            "user32 SendInput key down CONTROL", "user32 SendInput key down SHIFT", "user32 SendInput key down ESCAPE",
            "user32 SendInput key up ESCAPE", "user32 SendInput key up SHIFT", "user32 SendInput key up CONTROL",
        }, Logged(() => Assert.True((bool)desk.Command("keys", new JsonObject { ["combo"] = "ctrl+shift+esc" })["ok"]!)));

        // One unknown key fails the whole combo before any key goes down, so the log gains
        // nothing.
        Assert.Empty(Logged(() =>
            Assert.Equal("Unknown key \"nosuchkey\".", (string?)desk.Command("keys", new JsonObject { ["combo"] = "ctrl+nosuchkey" })["message"])));
    }

    [Fact]
    public void TextIsTypedAsUnicodeAndThePcLocks()
    {
        using var desk = Surface.Connect("desktop");
        // Each character becomes a unicode down/up pair, so "é" is sent as U+00E9 rather than as a
        // key.
        Assert.Equal(new[]
        {
            "user32 SendInput unicode down U+0068", "user32 SendInput unicode up U+0068",
            "user32 SendInput unicode down U+00E9", "user32 SendInput unicode up U+00E9",
        }, Logged(() => desk.Command("typeText", new JsonObject { ["text"] = "hé" })));
        Assert.Equal(new[] { "user32 LockWorkStation" }, Logged(() => Assert.True((bool)desk.Command("lock")["ok"]!)));
    }

    [Fact]
    public void OnlyThePanelTakesTheKeyboardAndTheWidgetGivesItBack()
    {
        using var game = Program("game");
        using var icue = Program("iCUE");
        try
        {
            // The second monitor, starting at y 1080, is the panel: the game has the foreground on
            // the primary monitor and a Qt5QWindowIcon window covers the panel.
            World("monitor DEL40F2 0 0 1920 1080 primary", "monitor CRXED01 0 1080 2560 720",
                  $"window Game {game.Id} 0 0 1920 1080 foreground -- The Game",
                  $"window Qt5QWindowIcon {icue.Id} 0 1080 2560 720 -- iCUE");
            using var app = Surface.Connect("app");
            // The app surface is refused; only the widget surface may take the keyboard.
            Assert.Equal("Only the Edge needs this.", (string?)app.Command("keyboard", new JsonObject { ["on"] = true })["message"]);

            using var widget = Surface.Connect("widget");
            // The request is sent only once the engine reports widget mode.
            widget.Next(m => (string?)m["type"] == "STATE" && (string?)m["edge"]!["mode"] == "widget");
            // The wait ends on the window's "ok" line; before that, the log holds a refused
            // attempt and an AttachThreadInput call ending in "on".
            var took = Logged(() => widget.Command("keyboard", new JsonObject { ["on"] = true }), "Qt5QWindowIcon ok");
            Assert.Contains(took, l => l.EndsWith("Qt5QWindowIcon refused"));
            Assert.Contains(took, l => l.StartsWith("user32 AttachThreadInput") && l.EndsWith(" on"));
            // Giving the keyboard back puts the game's window in front again.
            var gave = Logged(() => widget.Command("keyboard", new JsonObject { ["on"] = false }), "Game ok");
            Assert.Contains(gave, l => l.StartsWith("user32 SetForegroundWindow") && l.EndsWith("Game ok"));
        }
        finally { game.Kill(); icue.Kill(); World(null); }
    }

    [Fact]
    public void ThePowerButtonsGoThroughWindowsOwnShutdown()
    {
        using var desk = Surface.Connect("desktop");
        // The first STATE already carries an uptime above zero.
        Assert.True((long)desk.Next("STATE")["pc"]!["uptime"]! > 0);
        Assert.Equal(new[] { "shutdown.exe /r /t 0" },
            Logged(() => Assert.True((bool)desk.Command("pc.restart")["ok"]!), "shutdown.exe"));
        // An unknown PC command is named in the reply and nothing is logged.
        Assert.Equal("Unknown PC command pc.reboot", (string?)desk.Command("pc.reboot")["message"]);
    }
}
