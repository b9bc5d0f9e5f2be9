// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdf_transformpage.h.</summary>
public static unsafe partial class fpdf_transformpage
{
    public static int FPDFPageGetCropBox(FpdfPageT page, ref float left, ref float bottom, ref float right, ref float top)
    {
        fixed (float* l = &left)
        fixed (float* b = &bottom)
        fixed (float* r = &right)
        fixed (float* t = &top)
            return Native.FPDFPage_GetCropBox(Handle.Of(page), l, b, r, t);
    }

    public static int FPDFPageGetMediaBox(FpdfPageT page, ref float left, ref float bottom, ref float right, ref float top)
    {
        fixed (float* l = &left)
        fixed (float* b = &bottom)
        fixed (float* r = &right)
        fixed (float* t = &top)
            return Native.FPDFPage_GetMediaBox(Handle.Of(page), l, b, r, t);
    }

    private static partial class Native
    {
        [LibraryImport("pdfium")]
        internal static partial int FPDFPage_GetCropBox(IntPtr page, float* left, float* bottom, float* right, float* top);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPage_GetMediaBox(IntPtr page, float* left, float* bottom, float* right, float* top);
    }
}
