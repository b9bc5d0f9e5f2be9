// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdf_text.h.</summary>
public static unsafe partial class fpdf_text
{
    public static FpdfTextpageT? FPDFTextLoadPage(FpdfPageT page) =>
        FpdfTextpageT.FromPointer(Native.FPDFText_LoadPage(Handle.Of(page)));

    public static void FPDFTextClosePage(FpdfTextpageT textPage) => Native.FPDFText_ClosePage(Handle.Of(textPage));

    public static int FPDFTextCountChars(FpdfTextpageT textPage) => Native.FPDFText_CountChars(Handle.Of(textPage));

    public static uint FPDFTextGetUnicode(FpdfTextpageT textPage, int index) =>
        Native.FPDFText_GetUnicode(Handle.Of(textPage), index);

    public static int FPDFTextGetLooseCharBox(FpdfTextpageT textPage, int index, FS_RECTF_ rect)
    {
        int result = Native.FPDFText_GetLooseCharBox(Handle.Of(textPage), index, rect.Pointer);
        GC.KeepAlive(rect);
        return result;
    }

    /// <summary>The text inside a rectangle as UTF-16; with a zero length, the units needed.</summary>
    public static int FPDFTextGetBoundedText(FpdfTextpageT textPage, double left, double top, double right, double bottom,
        ref ushort buffer, int length)
    {
        fixed (ushort* p = &buffer)
            return Native.FPDFText_GetBoundedText(Handle.Of(textPage), left, top, right, bottom, length == 0 ? null : p, length);
    }

    private static partial class Native
    {
        [LibraryImport("pdfium")]
        internal static partial int FPDFText_GetBoundedText(IntPtr text_page, double left, double top, double right,
            double bottom, ushort* buffer, int buflen);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFText_LoadPage(IntPtr page);

        [LibraryImport("pdfium")]
        internal static partial void FPDFText_ClosePage(IntPtr text_page);

        [LibraryImport("pdfium")]
        internal static partial int FPDFText_CountChars(IntPtr text_page);

        [LibraryImport("pdfium")]
        internal static partial uint FPDFText_GetUnicode(IntPtr text_page, int index);

        [LibraryImport("pdfium")]
        internal static partial int FPDFText_GetLooseCharBox(IntPtr text_page, int index, IntPtr rect);
    }
}
