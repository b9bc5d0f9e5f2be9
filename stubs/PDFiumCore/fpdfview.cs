// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdfview.h. <c>unsigned long</c> (FPDF_DWORD) is 64-bit on Linux and
/// 32-bit on Windows, so it crosses as <see cref="CULong"/> and is given to callers as ulong.</summary>
public static unsafe partial class fpdfview
{
    public const int FPDF_ERR_FILE = 2;
    public const int FPDF_ERR_PASSWORD = 4;
    public const int FPDF_ERR_SECURITY = 5;

    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_LCD_TEXT = 0x02;

    public const int FPDFBitmap_BGRA = 4;

    public static FpdfDocumentT? FPDF_LoadMemDocument64(IntPtr dataBuf, ulong size, string? password) =>
        FpdfDocumentT.FromPointer(Native.FPDF_LoadMemDocument64(dataBuf, (nuint)size, password));

    public static ulong FPDF_GetLastError() => Native.FPDF_GetLastError().Value;

    public static ulong FPDF_GetDocPermissions(FpdfDocumentT document) =>
        Native.FPDF_GetDocPermissions(Handle.Of(document)).Value;

    public static int FPDF_GetSecurityHandlerRevision(FpdfDocumentT document) =>
        Native.FPDF_GetSecurityHandlerRevision(Handle.Of(document));

    public static int FPDF_GetPageCount(FpdfDocumentT document) => Native.FPDF_GetPageCount(Handle.Of(document));

    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT document, int pageIndex) =>
        FpdfPageT.FromPointer(Native.FPDF_LoadPage(Handle.Of(document), pageIndex));

    public static float FPDF_GetPageWidthF(FpdfPageT page) => Native.FPDF_GetPageWidthF(Handle.Of(page));

    public static float FPDF_GetPageHeightF(FpdfPageT page) => Native.FPDF_GetPageHeightF(Handle.Of(page));

    public static void FPDF_ClosePage(FpdfPageT page) => Native.FPDF_ClosePage(Handle.Of(page));

    public static void FPDF_CloseDocument(FpdfDocumentT document) => Native.FPDF_CloseDocument(Handle.Of(document));

    public static FpdfBitmapT? FPDFBitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride) =>
        FpdfBitmapT.FromPointer(Native.FPDFBitmap_CreateEx(width, height, format, firstScan, stride));

    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color) =>
        Native.FPDFBitmap_FillRect(Handle.Of(bitmap), left, top, width, height, new CULong(color));

    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => Native.FPDFBitmap_Destroy(Handle.Of(bitmap));

    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags) =>
        Native.FPDF_RenderPageBitmap(Handle.Of(bitmap), Handle.Of(page), startX, startY, sizeX, sizeY, rotate, flags);

    public static int FPDF_PageToDevice(FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate,
        double pageX, double pageY, ref int deviceX, ref int deviceY)
    {
        fixed (int* x = &deviceX)
        fixed (int* y = &deviceY)
            return Native.FPDF_PageToDevice(Handle.Of(page), startX, startY, sizeX, sizeY, rotate, pageX, pageY, x, y);
    }

    public static void FPDF_InitLibrary() => Native.FPDF_InitLibrary();

    public static int FPDF_DeviceToPage(FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate,
        int deviceX, int deviceY, ref double pageX, ref double pageY)
    {
        fixed (double* x = &pageX, y = &pageY)
            return Native.FPDF_DeviceToPage(Handle.Of(page), startX, startY, sizeX, sizeY, rotate, deviceX, deviceY, x, y);
    }

    public static int FPDF_GetPageBoundingBox(FpdfPageT page, FS_RECTF_ rect) =>
        Native.FPDF_GetPageBoundingBox(Handle.Of(page), rect.Pointer);

    private static partial class Native
    {
        [LibraryImport("pdfium")]
        internal static partial void FPDF_InitLibrary();

        [LibraryImport("pdfium")]
        internal static partial int FPDF_DeviceToPage(IntPtr page, int start_x, int start_y, int size_x, int size_y,
            int rotate, int device_x, int device_y, double* page_x, double* page_y);

        [LibraryImport("pdfium")]
        internal static partial int FPDF_GetPageBoundingBox(IntPtr page, IntPtr rect);

        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial IntPtr FPDF_LoadMemDocument64(IntPtr data_buf, nuint size, string? password);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDF_GetLastError();

        [LibraryImport("pdfium")]
        internal static partial CULong FPDF_GetDocPermissions(IntPtr document);

        [LibraryImport("pdfium")]
        internal static partial int FPDF_GetSecurityHandlerRevision(IntPtr document);

        [LibraryImport("pdfium")]
        internal static partial int FPDF_GetPageCount(IntPtr document);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDF_LoadPage(IntPtr document, int page_index);

        [LibraryImport("pdfium")]
        internal static partial float FPDF_GetPageWidthF(IntPtr page);

        [LibraryImport("pdfium")]
        internal static partial float FPDF_GetPageHeightF(IntPtr page);

        [LibraryImport("pdfium")]
        internal static partial void FPDF_ClosePage(IntPtr page);

        [LibraryImport("pdfium")]
        internal static partial void FPDF_CloseDocument(IntPtr document);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr first_scan, int stride);

        [LibraryImport("pdfium")]
        internal static partial int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, CULong color);

        [LibraryImport("pdfium")]
        internal static partial void FPDFBitmap_Destroy(IntPtr bitmap);

        [LibraryImport("pdfium")]
        internal static partial void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page,
            int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

        [LibraryImport("pdfium")]
        internal static partial int FPDF_PageToDevice(IntPtr page, int start_x, int start_y, int size_x, int size_y,
            int rotate, double page_x, double page_y, int* device_x, int* device_y);
    }
}
