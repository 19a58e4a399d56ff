using Microsoft.Win32;

namespace EdgeOS.App;

/// <summary>
/// The installer's entry in Apps &amp; features. Removing EdgeOS from there runs quietly (the
/// goodbye survey is the only window), and there is nothing to modify or repair.
/// </summary>
internal static class UninstallEntry
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EdgeOS";

    public static void Quiet()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Key, true);
            if (k?.GetValue("UninstallString") is not string uninstall || uninstall.Length == 0) return;
            k.SetValue("QuietUninstallString", uninstall + " --silent");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch (Exception ex) { Log.Write("uninstall entry: " + ex.Message); }
    }
}
