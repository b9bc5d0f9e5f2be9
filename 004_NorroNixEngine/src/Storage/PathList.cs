using System.Text.Json;

namespace NorroNix.Engine.Storage;

/// <summary>
/// A short list of file or folder paths kept in a small JSON file, shared by
/// <see cref="RecentFiles"/> and <see cref="PinnedFolders"/>. Reading never throws: a missing,
/// unreadable or damaged file reads as an empty list. Writes go through <see cref="AtomicFile"/>.
/// </summary>
internal static class PathList
{
    /// <summary>A store larger than this is not a list of paths this app wrote.</summary>
    private const long MaxBytes = 1 << 20;

    /// <summary>Paths are compared the way the file system compares them: ignoring case on Windows.</summary>
    public static StringComparer Comparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>%LOCALAPPDATA%\NorroNix\<paramref name="fileName"/> (~/.local/share/NorroNix off Windows).</summary>
    public static string DefaultPath(string fileName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorroNix", fileName);

    public static List<string> Read(string storePath)
    {
        try
        {
            var info = new FileInfo(storePath);
            if (!info.Exists || info.Length == 0 || info.Length > MaxBytes) return [];
            var paths = JsonSerializer.Deserialize<List<string?>>(File.ReadAllBytes(storePath)) ?? [];
            // Blank entries and repeats are dropped, so a hand-edited file still reads as a clean list.
            return paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!)
                .Distinct(Comparer).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or System.Security.SecurityException)
        {
            return [];
        }
    }

    /// <summary>False when the disk or permissions refuse; the old list is then left as it was.</summary>
    public static bool Write(string storePath, IReadOnlyList<string> paths) =>
        AtomicFile.TryWrite(storePath, JsonSerializer.SerializeToUtf8Bytes(paths));

    /// <summary>The full form of a path, so two spellings of one file are stored once.</summary>
    public static string Full(string path)
    {
        try { return Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }
}
