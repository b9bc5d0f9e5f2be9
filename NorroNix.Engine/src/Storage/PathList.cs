using System.Security;
using System.Text.Json;

namespace NorroNix.Engine.Storage;

/// <summary>
/// A short list of paths kept in a JSON file, newest or oldest first as its owner keeps it. An
/// unreadable or invalid file reads as an empty list; the next change writes a good one.
/// </summary>
internal sealed class PathList(string storePath)
{
    /// <summary>Paths compare as the file system does: without regard to case on Windows only.</summary>
    public static StringComparer Comparer { get; } = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public List<string> Read()
    {
        try
        {
            if (!File.Exists(storePath)) return [];
            var stored = JsonSerializer.Deserialize<List<string?>>(File.ReadAllBytes(storePath)) ?? [];
            return stored.OfType<string>().Where(p => p.Length > 0).Distinct(Comparer).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException or JsonException)
        {
            return [];
        }
    }

    /// <summary>Stores the list; a list that can't be written is still the one returned to the caller.</summary>
    public IReadOnlyList<string> Write(List<string> paths)
    {
        AtomicFile.TryWrite(storePath, JsonSerializer.SerializeToUtf8Bytes(paths));
        return paths;
    }

    /// <summary>The folder NorroNix keeps its own files in, for this user on this machine.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "NorroNix");
}
