// A stand-in for the Windows Runtime API Windows.Storage (StorageFolder, StorageFile): plain folders and files on
// disk, holding only what the NorroNix app calls. The stand-in's ImageScanner (SANE's scanimage) writes its pages
// into a StorageFolder and hands back StorageFiles.
using Windows.Foundation;

namespace Windows.Storage;

/// <summary>A folder on disk.</summary>
public sealed class StorageFolder
{
    StorageFolder(string path) => FolderPath = path;

    /// <summary>The folder's full path.</summary>
    internal string FolderPath { get; }

    /// <summary>The folder at a full path. The operation fails with <see cref="ArgumentException"/> for a relative
    /// path and <see cref="FileNotFoundException"/> when there is no such folder.</summary>
    public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return TaskOperation<StorageFolder>.Run(() =>
        {
            if (!System.IO.Path.IsPathFullyQualified(path))
                throw new ArgumentException("The folder's path must be a full path: " + path, nameof(path));
            if (!Directory.Exists(path))
                throw new FileNotFoundException("There is no folder " + path + ".", path);
            return new StorageFolder(System.IO.Path.GetFullPath(path));
        });
    }
}

/// <summary>A file on disk.</summary>
public sealed class StorageFile
{
    internal StorageFile(string path) => Path = path;

    /// <summary>The file's full path.</summary>
    public string Path { get; }
}
