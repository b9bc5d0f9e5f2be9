namespace NorroNix.Engine.Storage;

/// <summary>
/// The PDFs opened most recently, newest first, kept in a small file so the start screen still
/// offers them after a restart.
/// </summary>
/// <param name="storePath">The JSON file the list is kept in.</param>
public sealed class RecentFiles(string storePath)
{
    /// <summary>How many files the list keeps; opening one more drops the oldest.</summary>
    public const int MaxFiles = 10;

    /// <summary>recent-files.json in the app's folder under the user's local application data.</summary>
    public static string DefaultStorePath => PathList.DefaultPath("recent-files.json");

    /// <summary>The stored list, newest first; empty on first use or when the file can't be read.</summary>
    public IReadOnlyList<string> Load() => PathList.Read(storePath).Take(MaxFiles).ToList();

    /// <summary>
    /// Puts <paramref name="path"/> at the top (moving it there if it is already listed) and
    /// returns the new list. When the list can't be saved, the returned list still shows the file
    /// for this session.
    /// </summary>
    public IReadOnlyList<string> Add(string path)
    {
        var full = PathList.Full(path);
        var paths = PathList.Read(storePath);
        paths.RemoveAll(p => PathList.Comparer.Equals(p, full));
        paths.Insert(0, full);
        var kept = paths.Take(MaxFiles).ToList();
        PathList.Write(storePath, kept);
        return kept;
    }

    /// <summary>Takes <paramref name="path"/> off the list, for a file that can no longer be found, and returns the new list.</summary>
    public IReadOnlyList<string> Remove(string path)
    {
        var full = PathList.Full(path);
        var paths = PathList.Read(storePath);
        if (paths.RemoveAll(p => PathList.Comparer.Equals(p, full)) > 0)
            PathList.Write(storePath, paths);
        return paths.Take(MaxFiles).ToList();
    }
}
