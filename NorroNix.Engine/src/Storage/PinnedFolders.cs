namespace NorroNix.Engine.Storage;

/// <summary>Folders pinned to the start screen, in the order pinned, each showing its newest PDFs.</summary>
public sealed class PinnedFolders(string storePath)
{
    /// <summary>How many folders can be pinned.</summary>
    public const int MaxPinned = 8;

    /// <summary>Where the list is kept unless told otherwise.</summary>
    public static string DefaultStorePath => Path.Combine(PathList.Folder, "pinned.json");

    private readonly PathList _store = new(storePath);

    /// <summary>The pinned folders, in the order they were pinned.</summary>
    public IReadOnlyList<string> Load() => _store.Read().Take(MaxPinned).ToList();

    /// <summary>
    /// Pins <paramref name="folder"/> at the end and gives the list; one already pinned, or a full
    /// list, is given back unchanged.
    /// </summary>
    public IReadOnlyList<string> Pin(string folder)
    {
        var paths = Load().ToList();
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (paths.Count >= MaxPinned || paths.Contains(full, PathList.Comparer))
            return paths;
        paths.Add(full);
        return _store.Write(paths);
    }

    /// <summary>Unpins <paramref name="folder"/> and gives what is left.</summary>
    public IReadOnlyList<string> Unpin(string folder)
    {
        var paths = Load().ToList();
        return paths.RemoveAll(p => PathList.Comparer.Equals(p, folder)) > 0 ? _store.Write(paths) : paths;
    }

    /// <summary>
    /// The <paramref name="count"/> PDFs in <paramref name="folder"/> itself written most lately,
    /// newest first; none when the folder is gone or can't be read.
    /// </summary>
    public static IReadOnlyList<FolderFile> NewestPdfs(string folder, int count)
    {
        if (count <= 0) return [];
        try
        {
            var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true };
            return new DirectoryInfo(folder).EnumerateFiles("*.pdf", options)
                .Select(f => new FolderFile(f.FullName, Path.GetFileNameWithoutExtension(f.Name), f.LastWriteTime))
                .OrderByDescending(f => f.Modified)
                .Take(count)
                .ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            return [];
        }
    }
}
