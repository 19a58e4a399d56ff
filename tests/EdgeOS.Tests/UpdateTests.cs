using System.Diagnostics;

namespace EdgeOS.Tests;

/// <summary>Updates: a copy the installer did not put here says so, and only the app window installs;
/// the uninstall survey's copy runs alone.</summary>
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

    [Fact]
    public void TheUninstallSurveysCopyRunsAloneInAnEmptyFolder()
    {
        // As Goodbye.Launch makes it: the exe copied alone; Windows' own libraries (here the
        // stand-ins beside the build) are found as they always are.
        var copy = Path.Combine(Directory.CreateDirectory(Path.Combine(TestEnv.Home, "alone")).FullName, "EdgeOS.exe");
        File.Copy(typeof(EdgeOS.App.Engine).Assembly.Location, copy, true);
        var start = new ProcessStartInfo("mono", $"\"{copy}\" --goodbye") { UseShellExecute = false, RedirectStandardError = true };
        start.EnvironmentVariables["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
        using var survey = Process.Start(start)!;
        try { if (survey.WaitForExit(8000)) Assert.Fail(survey.StandardError.ReadToEnd()); }
        finally { if (!survey.HasExited) survey.Kill(); }
    }
}
