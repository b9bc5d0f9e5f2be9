using System.Runtime.CompilerServices;

namespace NorroNix.Tests;

internal static class TestData
{
    /// <summary>
    /// The app's per-user files (recent files, saved signatures, details, the trial record) go to a
    /// scratch folder for the whole run, not the person's own: LocalApplicationData follows
    /// XDG_DATA_HOME here.
    /// </summary>
    [ModuleInitializer]
    internal static void UseScratchUserFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("norronix-user").FullName);
}
