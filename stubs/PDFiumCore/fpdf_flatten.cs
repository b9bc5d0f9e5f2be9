// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdf_flatten.h.</summary>
public static partial class fpdf_flatten
{
    /// <summary>Flattened for normal display (not for print).</summary>
    public const int FLAT_NORMALDISPLAY = 0;
    public const int FLATTEN_FAIL = 0;

    /// <summary>Draws the page's annotations and fields into its content: FLATTEN_FAIL, _SUCCESS or _NOTHINGTODO.</summary>
    public static int FPDFPageFlatten(FpdfPageT page, int flag) => Native.FPDFPage_Flatten(Handle.Of(page), flag);

    private static partial class Native
    {
        [LibraryImport("pdfium")]
        internal static partial int FPDFPage_Flatten(IntPtr page, int nFlag);
    }
}
