using System.Runtime.InteropServices;
using NorroNix.Engine;

namespace NorroNix.App.Printing;

/// <summary>The printer a print goes to: its name and the driver settings chosen for it (a DEVMODE, as bytes).</summary>
internal sealed record PrintSettings(string PrinterName, byte[]? DevMode);

/// <summary>What the print dialog said: the pages to print (from 0, in order) and where to.</summary>
internal sealed record PrintChoice(IReadOnlyList<int> Pages, PrintSettings Settings);

/// <summary>
/// Printing through Windows: the system's print dialog (comdlg32's PrintDlgEx), then one GDI print
/// job (gdi32) into which PDFium draws each page. Where Windows isn't there (or its printing
/// libraries can't be loaded) there is nothing to print to: <see cref="Ask"/> shows nothing, and off
/// Windows it offers every page so that <see cref="PrintAsync"/> says why nothing was sent.
/// </summary>
internal static class WindowsPrinter
{
    /// <summary>
    /// Shows the print dialog over <paramref name="owner"/> (a window handle), offering all pages,
    /// the current one (<paramref name="currentPage"/>, from 0) or page ranges. Null when the
    /// person cancels, or where the dialog can't be shown on Windows; every page off Windows.
    /// </summary>
    public static PrintChoice? Ask(nint owner, int pageCount, int currentPage)
    {
        if (!OperatingSystem.IsWindows() && pageCount > 0)
            return new PrintChoice(Enumerable.Range(0, pageCount).ToList(), new PrintSettings("", null));
        if (!OperatingSystem.IsWindows() || owner == nint.Zero || pageCount <= 0) return null;
        var ranges = Marshal.AllocHGlobal(Marshal.SizeOf<PrintPageRange>() * MaxPageRanges);
        var dialog = new PrintDlgEx
        {
            lStructSize = (uint)Marshal.SizeOf<PrintDlgEx>(),
            hwndOwner = owner,
            Flags = PD_NOSELECTION | PD_USEDEVMODECOPIESANDCOLLATE,
            nMaxPageRanges = MaxPageRanges,
            lpPageRanges = ranges,
            nMinPage = 1,
            nMaxPage = (uint)pageCount,
            nCopies = 1,
            nStartPage = START_PAGE_GENERAL,
        };
        try
        {
            if (PrintDlgExW(ref dialog) != 0 || dialog.dwResultAction != PD_RESULT_PRINT) return null;
            var name = PrinterName(dialog.hDevNames);
            if (string.IsNullOrEmpty(name)) return null;

            var pages = new List<int>();
            if ((dialog.Flags & PD_PAGENUMS) != 0)
            {
                // Ranges are one-based and inclusive, in the order typed: "5-6, 1" prints 5, 6, then 1.
                for (var i = 0; i < dialog.nPageRanges && i < MaxPageRanges; i++)
                {
                    var range = Marshal.PtrToStructure<PrintPageRange>(ranges + i * Marshal.SizeOf<PrintPageRange>());
                    var from = (int)Math.Clamp(range.nFromPage, 1, (uint)pageCount);
                    var to = (int)Math.Clamp(range.nToPage, 1, (uint)pageCount);
                    for (var page = from; page <= to; page++) pages.Add(page - 1);
                }
            }
            else if ((dialog.Flags & PD_CURRENTPAGE) != 0)
                pages.Add(Math.Clamp(currentPage, 0, pageCount - 1));
            else
                pages.AddRange(Enumerable.Range(0, pageCount));
            return pages.Count == 0 ? null : new PrintChoice(pages, new PrintSettings(name, DevModeBytes(dialog.hDevMode)));
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(ranges);
            if (dialog.hDevMode != nint.Zero) GlobalFree(dialog.hDevMode);
            if (dialog.hDevNames != nint.Zero) GlobalFree(dialog.hDevNames);
        }
    }

    /// <summary>
    /// Sends the chosen pages to the printer as one job named <paramref name="documentName"/>, each
    /// page turned to suit the paper and made as large as the printable area allows. Reports the
    /// number of pages sent after each one. Cancelling stops before the next page and ends the job
    /// with the pages already sent. Gives the pages sent, and a sentence for the person when
    /// something went wrong (null when nothing did).
    /// </summary>
    public static Task<(int Sent, string? Error)> PrintAsync(PdfDocument document, PrintChoice choice,
        string documentName, IProgress<int> progress, CancellationToken cancel) =>
        Task.Run(() => Print(document, choice, documentName, progress, cancel));

    private static (int Sent, string? Error) Print(PdfDocument document, PrintChoice choice, string documentName,
        IProgress<int> progress, CancellationToken cancel)
    {
        if (!OperatingSystem.IsWindows())
            return (0, "Printing goes through Windows, so NorroNix can't print on this computer.");
        var printer = choice.Settings.PrinterName;
        var devMode = choice.Settings.DevMode is { } bytes ? GCHandle.Alloc(bytes, GCHandleType.Pinned) : default;
        nint dc = nint.Zero;
        var sent = 0;
        try
        {
            dc = CreateDCW(null, printer, null, devMode.IsAllocated ? devMode.AddrOfPinnedObject() : nint.Zero);
            if (dc == nint.Zero) return (0, $"NorroNix couldn't reach the printer {printer}.");
            var info = new DocInfo { cbSize = Marshal.SizeOf<DocInfo>(), lpszDocName = documentName };
            if (StartDocW(dc, ref info) <= 0) return (0, $"{printer} didn't accept the print job.");

            // The printable area, in the printer's own dots; the page is placed inside it.
            int areaWidth = GetDeviceCaps(dc, HORZRES), areaHeight = GetDeviceCaps(dc, VERTRES);
            string? error = null;
            foreach (var pageIndex in choice.Pages)
            {
                if (cancel.IsCancellationRequested) break;
                if (document.GetPageSize(pageIndex) is not { } size)
                {
                    error = $"Page {pageIndex + 1} couldn't be read, so printing stopped there.";
                    break;
                }
                var (width, height) = size;
                // A landscape page on portrait paper, or the other way round, is turned a quarter
                // so it fills the sheet.
                var turn = width > height != areaWidth > areaHeight;
                if (turn) (width, height) = (height, width);
                var scale = Math.Min(areaWidth / width, areaHeight / height);
                int shownWidth = (int)(width * scale), shownHeight = (int)(height * scale);
                if (StartPage(dc) <= 0
                    || !document.PrintPage(pageIndex, dc, (areaWidth - shownWidth) / 2, (areaHeight - shownHeight) / 2,
                        shownWidth, shownHeight, turn ? 1 : 0)
                    || EndPage(dc) <= 0)
                {
                    error = $"{printer} stopped at page {pageIndex + 1}.";
                    break;
                }
                sent++;
                progress.Report(sent);
            }
            // A failed job is thrown away; a finished or cancelled one prints what was sent.
            if (error != null) AbortDoc(dc);
            else if (EndDoc(dc) <= 0) error = $"{printer} didn't finish the print job.";
            return (sent, error);
        }
        catch (ObjectDisposedException)
        {
            if (dc != nint.Zero) AbortDoc(dc);
            return (sent, "The PDF was closed while it was printing.");
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return (sent, "Windows printing isn't available on this computer, so nothing was printed.");
        }
        finally
        {
            if (dc != nint.Zero) DeleteDC(dc);
            if (devMode.IsAllocated) devMode.Free();
        }
    }

    /// <summary>The printer's name from a DEVNAMES block: offsets, in characters, to the strings after it.</summary>
    private static string? PrinterName(nint devNames)
    {
        if (devNames == nint.Zero) return null;
        var names = GlobalLock(devNames);
        if (names == nint.Zero) return null;
        try
        {
            var deviceOffset = (ushort)Marshal.ReadInt16(names, 2);
            return Marshal.PtrToStringUni(names + deviceOffset * 2);
        }
        finally { GlobalUnlock(devNames); }
    }

    /// <summary>A copy of a DEVMODE block: its public part (dmSize) and the driver's own part (dmDriverExtra).</summary>
    private static byte[]? DevModeBytes(nint devMode)
    {
        if (devMode == nint.Zero) return null;
        var mode = GlobalLock(devMode);
        if (mode == nint.Zero) return null;
        try
        {
            // dmSize and dmDriverExtra follow the 32-character device name and two version words.
            var size = (ushort)Marshal.ReadInt16(mode, 68) + (ushort)Marshal.ReadInt16(mode, 70);
            var bytes = new byte[size];
            Marshal.Copy(mode, bytes, 0, size);
            return bytes;
        }
        finally { GlobalUnlock(devMode); }
    }

    private const int MaxPageRanges = 32;
    private const uint PD_PAGENUMS = 0x2, PD_NOSELECTION = 0x4, PD_USEDEVMODECOPIESANDCOLLATE = 0x40000,
        PD_CURRENTPAGE = 0x400000, START_PAGE_GENERAL = 0xFFFFFFFF, PD_RESULT_PRINT = 1;
    private const int HORZRES = 8, VERTRES = 10;

    [StructLayout(LayoutKind.Sequential)]
    private struct PrintPageRange
    {
        public uint nFromPage;
        public uint nToPage;
    }

    /// <summary>PRINTDLGEXW, laid out as on 64-bit Windows.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrintDlgEx
    {
        public uint lStructSize;
        public nint hwndOwner;
        public nint hDevMode;
        public nint hDevNames;
        public nint hDC;
        public uint Flags;
        public uint Flags2;
        public uint ExclusionFlags;
        public uint nPageRanges;
        public uint nMaxPageRanges;
        public nint lpPageRanges;
        public uint nMinPage;
        public uint nMaxPage;
        public uint nCopies;
        public nint hInstance;
        public nint lpPrintTemplateName;
        public nint lpCallback;
        public uint nPropertyPages;
        public nint lphPropertyPages;
        public uint nStartPage;
        public uint dwResultAction;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public int cbSize;
        public string? lpszDocName;
        public string? lpszOutput;
        public string? lpszDatatype;
        public uint fwType;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    private static extern int PrintDlgExW(ref PrintDlgEx dialog);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateDCW(string? driver, string device, string? output, nint devMode);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(nint dc, int index);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int StartDocW(nint dc, ref DocInfo info);

    [DllImport("gdi32.dll")]
    private static extern int StartPage(nint dc);

    [DllImport("gdi32.dll")]
    private static extern int EndPage(nint dc);

    [DllImport("gdi32.dll")]
    private static extern int EndDoc(nint dc);

    [DllImport("gdi32.dll")]
    private static extern int AbortDoc(nint dc);
}
