namespace NorroNix.Engine.Storage;

/// <summary>The PDFs opened or saved lately, newest first, for the start screen.</summary>
public sealed class RecentFiles(string storePath)
{
    /// <summary>How many are remembered.</summary>
    public const int MaxRecent = 10;

    /// <summary>Where the list is kept unless told otherwise.</summary>
    public static string DefaultStorePath => Path.Combine(PathList.Folder, "recent.json");

    private readonly PathList _store = new(storePath);

    /// <summary>The list as stored, newest first.</summary>
    public IReadOnlyList<string> Load() => _store.Read().Take(MaxRecent).ToList();

    /// <summary>Puts <paramref name="path"/> at the top (once only), keeps the newest ten, and gives the list.</summary>
    public IReadOnlyList<string> Add(string path)
    {
        var full = Full(path);
        var paths = _store.Read();
        paths.RemoveAll(p => PathList.Comparer.Equals(p, full));
        paths.Insert(0, full);
        return _store.Write(paths.Take(MaxRecent).ToList());
    }

    /// <summary>Takes <paramref name="path"/> off the list and gives what is left.</summary>
    public IReadOnlyList<string> Remove(string path)
    {
        var full = Full(path);
        var paths = _store.Read();
        return paths.RemoveAll(p => PathList.Comparer.Equals(p, full)) > 0 ? _store.Write(paths) : paths;
    }

    private static string Full(string path)
    {
        try { return Path.GetFullPath(path); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }
}
