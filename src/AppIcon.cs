namespace EdgeOS.App;

/// <summary>The app's icon, from the .ico embedded in the program, for the windows and the tray.</summary>
internal static class AppIcon
{
    private static Icon? _icon;

    public static Icon Get()
    {
        if (_icon != null) return _icon;
        using var s = typeof(AppIcon).Assembly.GetManifestResourceStream("EdgeOS.ico");
        return _icon = s != null ? new Icon(s) : SystemIcons.Application;
    }
}
