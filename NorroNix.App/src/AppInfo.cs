using System.Reflection;

namespace NorroNix.App;

/// Build description shown on the crash screen: app version and .NET runtime. Version comes from
/// `InformationalVersion`, stripped of its commit hash.
internal static class AppInfo
{
    /// <summary>
    /// Reports the runtime the process is running on, which can differ from the version it was
    /// built against.
    /// </summary>
    public static string Runtime => $".NET {System.Environment.Version}";

    /// 0.8.0+4fc13e3605 -> 0.8.0; a missing attribute gives an empty string.
    public static string Version { get; } = Strip(typeof(AppInfo).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "");

    private static string Strip(string version)
    {
        // Ordinal search, so culture can't affect the match; a version without '+' comes back
        // unchanged.
        var plus = version.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? version : version[..plus];
    }
}
