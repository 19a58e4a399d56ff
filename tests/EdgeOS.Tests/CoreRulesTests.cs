/*
 * Checks, without the engine, the rules that other code relies on. Malformed licence keys are
 * refused with distinct messages, and a first load writes the default settings. The Free view
 * masks premium look and options, and an overnight time window still belongs to the day it starts
 * on.
 */
using EdgeOS.App;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EdgeOS.Tests;

/// <summary>The licence, settings and tier rules every job rests on.</summary>
public class CoreRulesTests
{
    /// <summary>
    /// Base64url without padding, as the key format uses. For example, "ab+/==" becomes "ab-_".
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string B64Url(string s) => B64Url(System.Text.Encoding.UTF8.GetBytes(s));

    [Fact]
    public void LicenceKeysThatCannotBeGenuineAreRefusedEachWithItsOwnMessage()
    {
        // The payload is well-formed JSON, so each refusal below comes from framing or signature
        // rather than from content.
        var payload = B64Url("""{"iss":"ZalmeDor","sub":"a@b.c","tier":"pro","exp":0}""");
        // The framing is correct but the 64-byte signature is invented, so only the signature
        // check can refuse it.
        var unsigned = "EDGEOS-" + payload + "." + B64Url(new byte[64]);

        // Each malformed key below is refused at a different step: a wrong prefix, no dot before a
        // signature, a signature that fails, and characters that are not base64url.
        Assert.Equal("That is not an EdgeOS key.", Licensing.Verify("EDGEOSACT-" + payload + ".x").Message);
        Assert.Equal("The key is incomplete.", Licensing.Verify("EDGEOS-" + payload).Message);
        Assert.Equal("The key's signature does not check out.", Licensing.Verify(unsigned).Message);
        Assert.StartsWith("The key could not be read:", Licensing.Verify("EDGEOS-@@@.###").Message);

        // A key that fails verification falls back to the Free tier and keeps the verifier's
        // message.
        var checkedKey = Licensing.Check(unsigned, "EDGEOSACT-whatever");
        Assert.False(checkedKey.Valid);
        Assert.Equal(Tier.Free, checkedKey.Tier);
        Assert.Equal("The key's signature does not check out.", checkedKey.Message);
    }

    [Fact]
    public void AFreshLoadMigratesTheDefaultsAndADanglingProfileIsRepaired()
    {
        // Without the file, Load starts from the defaults and, as the later assertion shows,
        // writes the file back.
        File.Delete(Settings.Path);
        Settings.Load();
        var doc = Settings.Snapshot();
        Assert.Equal("auto", doc["modePolicy"]!.GetValue<string>());
        Assert.Equal("default", Settings.ActiveProfile);
        var def = doc["profiles"]!.AsArray().First(p => p!["id"]!.GetValue<string>() == "default")!;
        Assert.Equal(6, def["desktop"]!["items"]!.AsArray().Count);
        Assert.Equal(12, def["desktopPortrait"]!["rows"]!.GetValue<int>());
        Assert.True(File.Exists(Settings.Path));

        // An activeProfile naming a profile that does not exist reads back as "default".
        Settings.Update(d => d["activeProfile"] = "gone");
        Assert.Equal("default", Settings.ActiveProfile);
    }

    [Fact]
    public void TheFreeViewGoesBackToTheDefaultLookAndPremiumWidgetsLoseTheirOptions()
    {
        var doc = new JsonObject
        {
            ["appearance"] = new JsonObject { ["theme"] = "midnight", ["accent"] = "#ef4444", ["accentCustom"] = "#123456" },
            ["widgets"] = new JsonObject(),
            ["profiles"] = new JsonArray(new JsonObject
            {
                ["id"] = "default",
                ["desktop"] = new JsonObject { ["items"] = new JsonArray(
                    new JsonObject { ["widget"] = "button", ["options"] = new JsonObject { ["steps"] = 3 } },
                    new JsonObject { ["widget"] = "clock", ["options"] = new JsonObject { ["h24"] = true } }) },
            }),
        };
        // Each View gets its own deep copy, so the Pro check reads the unmasked values whatever
        // the Free view did to its copy.
        var free = PremiumMask.View((JsonObject)doc.DeepClone(), Tier.Free);
        Assert.Equal(PremiumMask.DefaultTheme, free["appearance"]!["theme"]!.GetValue<string>());
        Assert.Equal(PremiumMask.DefaultAccent, free["appearance"]!["accent"]!.GetValue<string>());
        Assert.Equal("", free["appearance"]!["accentCustom"]!.GetValue<string>());
        var items = free["profiles"]![0]!["desktop"]!["items"]!.AsArray();
        // The button's options are removed, but the clock's are kept, so only some widgets count
        // as premium here.
        Assert.Null(items[0]!["options"]);
        Assert.NotNull(items[1]!["options"]);

        var pro = PremiumMask.View((JsonObject)doc.DeepClone(), Tier.Pro);
        Assert.Equal("midnight", pro["appearance"]!["theme"]!.GetValue<string>());
    }

    [Fact]
    public void AnOvernightWindowMatchesAfterMidnightOnTheDayItBegan()
    {
        // 22:00–06:00 on Sundays only (day 0).
        var times = JsonNode.Parse("""[{"from":"22:00","to":"06:00","days":[0]}]""")!.AsArray();
        // 13 December 2026 falls on a Sunday, matching day 0.
        var sunday = new DateTime(2026, 12, 13);
        Assert.True(ProfileAutomation.MatchesTime(times, sunday.AddHours(23)));
        Assert.True(ProfileAutomation.MatchesTime(times, sunday.AddDays(1).AddHours(2)));     // Monday 02:00
        Assert.False(ProfileAutomation.MatchesTime(times, sunday.AddHours(2)));               // Sunday 02:00 began Saturday
        // Sunday noon is outside both the 22:00 part and the 00:00–06:00 part.
        Assert.False(ProfileAutomation.MatchesTime(times, sunday.AddHours(12)));
    }
}
