using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoLaserGRBL.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Per-user data (settings, stores, license, trial, logs) goes to a fresh folder for each test
    /// run, set before any plug-in code asks for it. The folder must exist, or .NET reports no
    /// application-data folder at all.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "RhinoLaserGRBL.Tests." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }
}
