using System.Diagnostics;

namespace NorroNix.App.Assistant;

/// <summary>
/// Hands a question about the open PDF to MakoBot, the AI assistant, which is a program of its
/// own. NorroNix doesn't answer anything itself: it words the question with the file and page,
/// and either starts MakoBot with it or leaves it on the clipboard for any assistant.
/// </summary>
internal static class AskAssistant
{
    /// <summary>
    /// The questions offered as one-click chips in the Ask dialog: the short label on the chip,
    /// and the full question it puts in the box.
    /// </summary>
    public static readonly IReadOnlyList<(string Label, string Question)> Suggestions =
    [
        ("Summarize it", "Summarize this PDF in a few sentences."),
        ("What must I do?", "What does this PDF ask me to do, and by when?"),
        ("Dates and amounts", "List the dates, deadlines and amounts of money in this PDF."),
        ("Explain this page", "Explain the page I'm on in plain words."),
        ("Help me fill it in", "Help me fill in this form: which fields must I fill, and what goes in each?"),
    ];

    /// <summary>
    /// The MakoBot program on this computer: on the PATH, or in its usual install folder. Null
    /// when it isn't installed.
    /// </summary>
    public static string? FindMakoBot()
    {
        var names = OperatingSystem.IsWindows() ? new[] { "MakoBot.exe" } : ["makobot", "MakoBot"];
        var folders = new List<string>();
        // The PATH comes first, so a copy the person put there wins over an older install.
        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (OperatingSystem.IsWindows())
        {
            // Per-user installs go under LocalAppData\Programs; per-machine ones under Program
            // Files. A special folder this system doesn't have comes back empty and is skipped.
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var root in new[]
                     {
                         local.Length > 0 ? Path.Combine(local, "Programs") : "",
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     })
            {
                if (root.Length > 0) folders.Add(Path.Combine(root, "MakoBot"));
            }
        }
        else
        {
            folders.Add("/opt/makobot");
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin"));
        }

        foreach (var folder in folders)
        {
            foreach (var name in names)
            {
                try
                {
                    var path = Path.Combine(folder, name);
                    if (File.Exists(path)) return Path.GetFullPath(path);
                }
                // A malformed PATH entry is skipped rather than ending the search.
                catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { }
            }
        }
        return null;
    }

    /// <summary>
    /// The text handed over: which file, where it is and which page is showing, then the
    /// question. <paramref name="page"/> is one-based, as pages are shown.
    /// </summary>
    public static string Compose(string path, int page, int pageCount, string question) =>
        $"About the PDF \"{Path.GetFileName(path)}\" at {path} "
        + $"(I'm looking at page {page} of {pageCount}):{Environment.NewLine}{question.Trim()}";

    /// <summary>
    /// Starts MakoBot with the question as its argument, which brings it to the front. False when
    /// it couldn't be started (moved, removed, or not allowed to run).
    /// </summary>
    public static bool OpenMakoBot(string makoBot, string message)
    {
        try
        {
            var start = new ProcessStartInfo(makoBot) { UseShellExecute = false };
            start.ArgumentList.Add(message);
            using var process = Process.Start(start);
            return process != null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
            or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
