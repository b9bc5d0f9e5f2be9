namespace NorroNix.Engine.Storage;

/// <summary>
/// Folders the user pinned to the start screen, in the order they were pinned, kept in a small
/// file across restarts; and the newest PDFs in a folder, which the start screen lists under each.
/// </summary>
/// <param name="storePath">The JSON file the list is kept in.</param>
public sealed class PinnedFolders(string storePath)
{
    /// <summary>The most folders that can be pinned at once.</summary>
    public const int MaxPinned = 8;

    /// <summary>pinned-folders.json in the app's folder under the user's local application data.</summary>
    public static string DefaultStorePath => PathList.DefaultPath("pinned-folders.json");

    /// <summary>The pinned folders, oldest pin first; empty on first use or when the file can't be read.</summary>
    public IReadOnlyList<string> Load() => PathList.Read(storePath).Take(MaxPinned).ToList();

    /// <summary>
    /// Adds <paramref name="folder"/> at the end and returns the new list. A folder already pinned,
    /// or a list already holding <see cref="MaxPinned"/>, leaves the list unchanged.
    /// </summary>
    public IReadOnlyList<string> Pin(string folder)
    {
        var full = PathList.Full(folder);
        var folders = Load().ToList();
        if (folders.Count >= MaxPinned || folders.Contains(full, PathList.Comparer)) return folders;
        folders.Add(full);
        PathList.Write(storePath, folders);
        return folders;
    }

    /// <summary>Takes <paramref name="folder"/> off the list and returns the new list.</summary>
    public IReadOnlyList<string> Unpin(string folder)
    {
        var full = PathList.Full(folder);
        var folders = Load().ToList();
        if (folders.RemoveAll(f => PathList.Comparer.Equals(f, full)) > 0)
            PathList.Write(storePath, folders);
        return folders;
    }

    /// <summary>
    /// The <paramref name="count"/> most recently changed PDFs directly in <paramref name="folder"/>,
    /// newest first; empty when the folder is missing or can't be read.
    /// </summary>
    public static IReadOnlyList<FolderFile> NewestPdfs(string folder, int count)
    {
        if (count <= 0) return [];
        try
        {
            var options = new EnumerationOptions
            {
                MatchCasing = MatchCasing.CaseInsensitive,
                IgnoreInaccessible = true,
                RecurseSubdirectories = false,
            };
            return new DirectoryInfo(folder).EnumerateFiles("*.pdf", options)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(count)
                .Select(f => new FolderFile(f.FullName, Path.GetFileNameWithoutExtension(f.Name), f.LastWriteTime))
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or System.Security.SecurityException)
        {
            return [];
        }
    }
}
