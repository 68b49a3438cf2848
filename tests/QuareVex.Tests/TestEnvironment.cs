using System.Runtime.CompilerServices;

namespace QuareVex.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// LocalApplicationData is XDG_DATA_HOME on Linux, so state, settings and the device id land in
    /// a fresh folder instead of the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("quarevex-tests-").FullName);
}
