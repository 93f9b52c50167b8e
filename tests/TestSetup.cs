using System.Runtime.CompilerServices;

namespace ObviRo.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points the app-data folder (settings file, debug log) at a fresh temporary folder, so the
    /// tests never touch the user's own settings.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var folder = Path.Combine(Path.GetTempPath(), "obviro-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        Environment.SetEnvironmentVariable("APPDATA", folder);
    }
}
