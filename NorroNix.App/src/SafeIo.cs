using System.Security;

namespace NorroNix.App;

/// <summary>
/// File writes that either replace the target whole or leave it as it was, and report failure as
/// false instead of throwing.
/// </summary>
internal static class SafeIo
{
    /// <summary>
    /// Lets <paramref name="write"/> write a temporary file beside <paramref name="path"/>, then
    /// moves it over the target in one step. False, with the target untouched and the temporary
    /// file removed, when the folder is read-only or full or the write fails.
    /// </summary>
    public static bool WriteSafely(string path, Action<string> write)
    {
        string temp;
        try
        {
            var full = Path.GetFullPath(path);
            var folder = Path.GetDirectoryName(full);
            if (string.IsNullOrEmpty(folder)) return false;
            // A random name, hidden by its leading dot, so two writes never share a temporary file.
            temp = Path.Combine(folder, $".{Path.GetFileName(full)}.{Guid.NewGuid():N}.tmp");
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException
            or SecurityException)
        {
            return false;
        }

        try
        {
            write(temp);
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            try { File.Delete(temp); }
            catch (Exception again) when (again is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }
}
