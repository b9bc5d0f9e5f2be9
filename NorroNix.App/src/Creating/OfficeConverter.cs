using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NorroNix.App.Creating;

/// <summary>
/// Converts Office documents — Word, Excel, PowerPoint and the document-text
/// types — to PDF for Compare, Merge and Split. It uses whatever the computer
/// already has: Microsoft Office through COM on Windows, or LibreOffice's
/// headless converter from a standard install. Nothing is bundled or
/// downloaded, and Office is only driven on Windows, where its COM automation
/// exists.
/// </summary>
internal static class OfficeConverter
{
    /// <summary>
    /// Each pattern here must map to a branch of the extension switch in ConvertAsync. Anything
    /// unmatched is handled as a word-processing file.
    /// </summary>
    public static readonly string[] Patterns =
        [
        "*.docx", "*.doc", "*.rtf", "*.odt",  // Word & writing
        "*.xlsx", "*.xls", "*.ods", "*.csv",  // spreadsheets
        "*.pptx", "*.ppt", "*.odp",           // presentations
        "*.txt",                              // plain text
        ];

    /// <summary>A stuck conversion gives up rather than waiting forever — a
    /// document that opens a dialog, or LibreOffice hanging, mustn't freeze the app.</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Only Word's ProgID is checked here. A machine with another Office program but neither Word
    /// nor LibreOffice reports false.
    /// </summary>
    public static bool Available => OfficeApp("Word.Application")
        || LibreOffice() != null;

    /// <summary>
    /// Converts to a PDF at the given path: Word for word-processing files,
    /// Excel for spreadsheets, PowerPoint for presentations. Returns null on
    /// success, otherwise a sentence the person can act on. Prefers the Office
    /// program already on the machine, so what Compare looks at is the
    /// rendering they recognise, and falls back to LibreOffice. Slow on a big
    /// report, but off the interface thread, so NorroNix stays responsive and
    /// cancellable.
    /// </summary>
    public static async Task<string?> ConvertAsync(string source, string pdf, CancellationToken cancel)
    {
        // Any extension not listed, including .txt, .rtf and .odt, goes to Word.
        var kind = Path.GetExtension(source).ToLowerInvariant() switch
        {
            ".xlsx" or ".xls" or ".ods" or ".csv" => Kind.Sheets,
            ".pptx" or ".odp" or ".ppt" => Kind.Slides,
            _ => Kind.Words,
        };
        var progId = kind switch
        {
            Kind.Sheets => "Excel.Application",
            Kind.Slides => "PowerPoint.Application",
            _ => "Word.Application",
        };

        if (OperatingSystem.IsWindows() && OfficeApp(progId))
            // COM objects live on a single-threaded apartment, so the work runs
            // on its own STA thread, and the wait on it is bounded — a document
            // that opens a dialog must stall one conversion, not the whole app.
            return await OnStaThreadAsync(() => ConvertWithOffice(kind, progId, source, pdf), cancel);

        // This is reached on non-Windows systems and on Windows when the needed Office program
        // isn't registered.
        if (LibreOffice() is { } soffice)
            return await ConvertWithLibreOfficeAsync(soffice, source, pdf, cancel);

        return kind switch
        {
            Kind.Sheets => "Converting spreadsheets needs Microsoft Excel or LibreOffice "
                + "(free, libreoffice.org) on this computer.",
            Kind.Slides => "Converting presentations needs Microsoft PowerPoint or LibreOffice "
                + "(free, libreoffice.org) on this computer.",
            _ => "Converting documents needs Microsoft Word or LibreOffice "
                + "(free, libreoffice.org) on this computer.",
        };
    }

    private enum Kind { Words, Sheets, Slides }

    /// <summary>
    /// Office automation by ProgID — available wherever Office is installed,
    /// and never called on macOS/Linux, where COM doesn't exist. The COM
    /// objects are reached through `dynamic`.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? ConvertWithOffice(Kind kind, string progId, string source, string pdf)
    {
        dynamic? app = null;
        dynamic? document = null;
        // startedApp: the Office program had nothing open and wasn't on screen,
        // so it is ours to quiet and to quit afterwards.
        // documentClosed: the try closed the document itself, so the finally
        // block below only closes it after a failure.
        var startedApp = false;
        var documentClosed = false;
        try
        {
            // For Office this may hand back an instance the person already has running. That is
            // why startedApp is worked out before anything is changed or quit.
            app = Activator.CreateInstance(Type.GetTypeFromProgID(progId)!)!;
            switch (kind)
            {
                case Kind.Words:
                    // Word counts as ours only if it has no documents open and isn't visible. Only
                    // then are its alerts silenced and the program quit later.
                    startedApp = (int)app.Documents.Count == 0 && !(bool)app.Visible;
                    if (startedApp)
                        app.DisplayAlerts = 0; // wdAlertsNone
                    // Open read-only, out of the recent list and out of sight.
                    document = app.Documents.Open(source, false, true, false, Visible: false);
                    document.ExportAsFixedFormat(pdf, 17); // wdExportFormatPDF
                    document.Close(false);
                    documentClosed = true;
                    break;
                case Kind.Sheets:
                    startedApp = (int)app.Workbooks.Count == 0 && !(bool)app.Visible;
                    if (startedApp)
                        app.DisplayAlerts = false;
                    // Open read-only, without updating links.
                    document = app.Workbooks.Open(source, 0, true);
                    document.ExportAsFixedFormat(0, pdf); // xlTypePDF
                    document.Close(false);
                    documentClosed = true;
                    break;
                case Kind.Slides:
                    // For PowerPoint only the open-presentation count is checked, not visibility,
                    // and DisplayAlerts is left alone.
                    startedApp = (int)app.Presentations.Count == 0;
                    // Read-only, titled, without a window.
                    document = app.Presentations.Open(source, -1, 0, 0);
                    document.SaveAs(pdf, 32); // ppSaveAsPDF
                    document.Close();
                    documentClosed = true;
                    break;
            }
            // An export call can return without error and still leave no file, so the file's
            // presence is what counts as success.
            return File.Exists(pdf) ? null : "The office program didn't produce a PDF.";
        }
        catch (Exception error) when (error is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or System.Reflection.TargetInvocationException)
        {
            return "The office program couldn't convert this file ("
                + error.Message.Trim() + "). It may be damaged, password-protected, "
                + "or need repairing in that program first.";
        }
        finally
        {
            try
            {
                if (document is not null && !documentClosed)
                {
                    // PowerPoint's Close takes no arguments; Word and Excel get false so nothing
                    // is saved.
                    if (kind == Kind.Slides) document.Close();
                    else document.Close(false);
                }
            }
            catch (Exception error) when (error is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
            try
            {
                // Quit only the application this conversion started; one the
                // person already had open keeps running.
                if (startedApp && app is not null)
                    app.Quit();
            }
            catch (Exception error) when (error is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
            // Releasing every reference lets the Office process actually exit after Quit instead
            // of lingering in the background.
            if (document is not null) Marshal.FinalReleaseComObject(document);
            if (app is not null) Marshal.FinalReleaseComObject(app);
        }
    }

    /// <remarks>
    /// --headless --convert-to pdf --outdir, and read the PDF where promised.
    /// LibreOffice writes `"<outdir>/<stem>.pdf"`, so a private directory makes
    /// the result unambiguous — scanning the outdir instead would race with
    /// anything else writing to it.
    /// </remarks>
    private static async Task<string?> ConvertWithLibreOfficeAsync(
        string soffice, string source, string pdf, CancellationToken cancel)
    {
        // A fresh folder per conversion, so two conversions of same-named files never share an
        // output path.
        var folder = Directory.CreateTempSubdirectory("norronix-convert-").FullName;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(soffice)
            {
                // --norestore keeps a profile left over from a crash from popping up a recovery dialog.
                ArgumentList = { "--headless", "--norestore", "--convert-to", "pdf",
                    "--outdir", folder, source },
                UseShellExecute = false, CreateNoWindow = true,
            }) ?? throw new InvalidOperationException("LibreOffice didn't start.");
            // The linked source fires on either the caller's token or the time limit. The catch
            // below tells them apart by checking the caller's token alone.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(Limit);
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                // The converter can stall on a troublesome source. Kill the
                // whole process tree, then report the time limit as the Office
                // path does; a real cancellation from the caller still propagates.
                process.Kill(entireProcessTree: true);
                // Only a cancel from the caller rethrows; a timeout falls through to the
                // time-limit sentence.
                if (cancel.IsCancellationRequested) throw;
                return $"LibreOffice was still working after {Limit.TotalMinutes:0} minutes, so it was stopped.";
            }
            // The output is named from the source's stem, for example "q3.report.xlsx" becomes
            // "q3.report.pdf" in the private folder.
            var produced = Path.Combine(folder, Path.GetFileNameWithoutExtension(source) + ".pdf");
            if (!File.Exists(produced)) return "LibreOffice couldn't convert this file. It may be damaged or password-protected.";
            // Any existing file at the target path is replaced.
            File.Move(produced, pdf, overwrite: true);
            return null;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Start failures, a missing executable and move errors all end up as a sentence rather
            // than an exception.
            return "LibreOffice couldn't convert this file (" + error.Message.Trim() + ").";
        }
        finally { try { Directory.Delete(folder, recursive: true); } catch (IOException) { } }
    }

    /// <summary>
    /// Runs the Office conversion work on its own single-threaded-apartment
    /// thread and waits, bounded by <see cref="Limit"/>.
    /// </summary>
    private static Task<string?> OnStaThreadAsync(Func<string?> work, CancellationToken cancel)
    {
        // Continuations run asynchronously so the awaiting code never resumes on the Office STA
        // thread and holds it up.
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Every exception is caught and put on the task, so a fault on this thread can't bring
        // down the process.
        var thread = new Thread(() =>
        {
            try { done.TrySetResult(work()); }
            catch (Exception error) { done.TrySetException(error); }
        }) { IsBackground = true, Name = "Office conversion" };
        // Apartment state must be set before Start. The guard keeps the Windows-only call legal
        // for the platform analyzer.
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // WaitAsync ends the wait after Limit with a TimeoutException, or on the caller's cancel,
        // but it cannot stop the STA thread. That thread keeps running until Office returns, and
        // because it is a background thread it won't keep the app alive on exit.
        return done.Task.WaitAsync(Limit, cancel).ContinueWith(t =>
        {
            if (!t.IsCompletedSuccessfully)
            {
                // A cancel from the caller comes back as an exception rather than a sentence, so
                // callers can tell "stopped by the person" apart from a conversion failure.
                if (t.IsCanceled) throw new OperationCanceledException();
                // The WaitAsync timeout is the only failure that arrives as a TimeoutException.
                // Any other exception escaping ConvertWithOffice is reported through its innermost
                // message.
                return t.Exception?.InnerException is TimeoutException
                    ? $"The office program was still working after {Limit.TotalMinutes:0} minutes, " +
                        "so NorroNix stopped waiting."
                    : "The office program couldn't convert this file ("
                        + t.Exception?.GetBaseException().Message + ").";
            }
            // Failures come back as a sentence, not as exceptions, like the
            // other conversion paths.
            return t.Result;
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private static bool OfficeApp(string progId) =>
        OperatingSystem.IsWindows() && Type.GetTypeFromProgID(progId) is not null;

    /// <summary>
    /// The LibreOffice program in either Program Files folder — the installer
    /// doesn't put it on the PATH — or where a Linux package or the Mac app puts
    /// it. NorroNix doesn't bundle or download one.
    /// Null when nothing's there; the caller then returns a sentence the person
    /// can act on rather than failing silently.
    /// </summary>
    private static string? LibreOffice()
    {
        // Both Program Files folders, so a 32-bit install on 64-bit Windows is
        // found too; a folder this system doesn't have comes back empty and is skipped.
        foreach (var folder in new[] { System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86) })
        {
            var path = Path.Combine(folder, "LibreOffice", "program", "soffice.exe");
            // The empty-folder check comes before File.Exists, so a missing special folder never
            // produces a path to probe.
            if (folder.Length > 0 && File.Exists(path)) return path;
        }
        // Elsewhere a standard install puts it in one of these: a Linux package, or the Mac app.
        foreach (var path in new[] { "/usr/bin/soffice", "/usr/lib/libreoffice/program/soffice",
                     "/opt/libreoffice/program/soffice", "/Applications/LibreOffice.app/Contents/MacOS/soffice" })
        {
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
