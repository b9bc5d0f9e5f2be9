using System.Globalization;
using System.Text;

namespace NorroNix.App;

/// Crashes and validation failures persist where the user can find them; this process otherwise
/// forgets everything when it exits. A crash the user can see text of but has nowhere to read
/// afterwards is no better than the stack trace that died with the process.
///
/// One file, capped hard. Past that the oldest parts go -- no trace that writing the trace itself
/// blew up, and no way a logger eats someone's disk.
internal static class ErrorLog
{
    public const long PartBytes = 1024 * 1024;
    public const int MaxParts = 10;

    private static readonly System.Threading.Lock Gate = new();

    /// <summary>
    /// Read on every write, so changing it redirects later entries. DoNotVerify gives the path even
    /// before the folder exists (a new account off Windows), instead of an empty one that would
    /// put the log in the working folder.
    /// </summary>
    public static string Folder { get; set; } =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData,
                         System.Environment.SpecialFolderOption.DoNotVerify),
                     "NorroNix", "logs");

    public static string CurrentPath => Path.Combine(Folder, "errors.log");

    public static void Write(string context, System.Exception error)
    {
        // The entry is built before taking the lock so formatting never holds other writers up.
        var entry = new StringBuilder()
            .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture))
            .Append("  NorroNix ").Append(AppInfo.Version)
            .Append("  ").Append(context).AppendLine()
            .AppendLine(error.ToString())
            .AppendLine()
            .ToString();

        // The lock serialises writers inside this process only, so rotation and append never
        // interleave between threads.
        using var _ = Gate.EnterScope();
        try
        {
            Directory.CreateDirectory(Folder);
            var info = new FileInfo(CurrentPath);
            // An entry larger than PartBytes still goes into a fresh or missing file whole;
            // rotation only happens when an existing file would pass the cap.
            if (info.Exists && info.Length + entry.Length > PartBytes)
                Rotate();
            File.AppendAllText(CurrentPath, entry, Encoding.UTF8);
        }
        catch (IOException) { }               // MaxParts * PartBytes is the promise; the write is not
        catch (UnauthorizedAccessException) { }
    }

    private static void Rotate()
    {
        // errors.9.log first: each rename lands on a name free a moment earlier, so nothing here overwrites a live part.
        var oldest = Path.Combine(Folder, $"errors.{MaxParts - 1}.log");
        if (File.Exists(oldest)) File.Delete(oldest);
        for (var i = MaxParts - 2; i >= 1; i--)
        {
            var from = Path.Combine(Folder, $"errors.{i}.log");
            if (File.Exists(from)) File.Move(from, Path.Combine(Folder, $"errors.{i + 1}.log"));
        }
        // The current file becomes part 1 and the append below creates a new one, so the current
        // file plus errors.1 to errors.9 makes MaxParts files.
        File.Move(CurrentPath, Path.Combine(Folder, "errors.1.log"));
    }
}
