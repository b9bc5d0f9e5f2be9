using System.Security;

namespace NorroNix.Engine.Storage;

/// <summary>Writes a file all-or-nothing: a temp file beside it, flushed, then moved into place.</summary>
public static class AtomicFile
{
    /// <summary>Writes <paramref name="content"/> to <paramref name="path"/>, creating the folder if need be; false if the disk or permissions refuse.</summary>
    public static bool TryWrite(string path, ReadOnlySpan<byte> content)
    {
        // An absolute direct parent: a bare relative path has none, and a shared parent is
        // needed to remove the temp file if the write fails mid-way.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (string.IsNullOrEmpty(folder)) return false;
        // A random name with CreateNew means two writers never share a temp file, and the leading
        // dot keeps it out of plain directory listings.
        var temp = Path.Combine(folder, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            Directory.CreateDirectory(folder);
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(content);
                // Flushing to disk before the move keeps a crash from leaving the target renamed
                // over unwritten data.
                file.Flush(flushToDisk: true);
            }
            // Overwrite is allowed; the move within one folder replaces the target in a single
            // step.
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Only the temp file is removed; the existing target is left untouched on failure.
            TryDelete(temp);
            return false;
        }
    }

    /// <summary>Removes a file, ignoring file-system failures that must not mask the write result.</summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
