using System.Runtime.CompilerServices;

namespace EdgeOS.Tests;

/// <summary>Before anything reads the data folder, the tests get one of their own, so a run never
/// touches a real profile.</summary>
internal static class TestEnv
{
    /// <summary>The checkout: stubs/ and the stand-ins are found from here.</summary>
    public static string Root = "";

    public static readonly string Home = Path.Combine(Path.GetTempPath(), "edgeos-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("EDGEOS_STANDIN_LOG", Path.Combine(Home, "standin.log"));
        // The Windows programs the code runs by name are the stand-ins in stubs/bin, as stubs/start has them.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root != null && !Directory.Exists(Path.Combine(root.FullName, "stubs", "bin"))) root = root.Parent;
        Root = root?.FullName ?? "";
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("EDGEOS_MEDIA", Path.Combine(Root, "stubs", "media", "session.json"));
    }
}
