// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdf_ppo.h: copying pages between documents.</summary>
public static unsafe partial class fpdf_ppo
{
    /// <summary>Imports the pages named by <paramref name="pageRange"/> ("1,3,5-7"; null for all) at <paramref name="index"/>.</summary>
    public static int FPDF_ImportPages(FpdfDocumentT destination, FpdfDocumentT source, string? pageRange, int index) =>
        Native.FPDF_ImportPages(Handle.Of(destination), Handle.Of(source), pageRange, index);

    public static int FPDF_ImportPagesByIndex(FpdfDocumentT destination, FpdfDocumentT source, ref int pageIndices, ulong length, int index)
    {
        fixed (int* p = &pageIndices)
            return Native.FPDF_ImportPagesByIndex(Handle.Of(destination), Handle.Of(source), p, new CULong((nuint)length), index);
    }

    private static partial class Native
    {
        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial int FPDF_ImportPages(IntPtr dest_doc, IntPtr src_doc, string? pagerange, int index);

        [LibraryImport("pdfium")]
        internal static partial int FPDF_ImportPagesByIndex(IntPtr dest_doc, IntPtr src_doc, int* page_indices, CULong length, int index);
    }
}
