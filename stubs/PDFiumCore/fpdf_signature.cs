// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdf_signature.h. Each getter returns the bytes (or ints) needed and copies
/// only when the buffer is large enough.</summary>
public static unsafe partial class fpdf_signature
{
    public static int FPDF_GetSignatureCount(FpdfDocumentT document) => Native.FPDF_GetSignatureCount(Handle.Of(document));

    public static FpdfSignatureT? FPDF_GetSignatureObject(FpdfDocumentT document, int index) =>
        FpdfSignatureT.FromPointer(Native.FPDF_GetSignatureObject(Handle.Of(document), index));

    /// <summary>The /ByteRange integers; <paramref name="length"/> counts ints, not bytes.</summary>
    public static ulong FPDFSignatureObjGetByteRange(FpdfSignatureT signature, ref int buffer, ulong length)
    {
        fixed (int* p = &buffer)
            return Native.FPDFSignatureObj_GetByteRange(Handle.Of(signature), p, new CULong((nuint)length)).Value;
    }

    /// <summary>The /SubFilter name, ASCII with a terminator.</summary>
    public static ulong FPDFSignatureObjGetSubFilter(FpdfSignatureT signature, sbyte* buffer, ulong length) =>
        Native.FPDFSignatureObj_GetSubFilter(Handle.Of(signature), buffer, new CULong((nuint)length)).Value;

    /// <summary>The /M time, ASCII with a terminator.</summary>
    public static ulong FPDFSignatureObjGetTime(FpdfSignatureT signature, sbyte* buffer, ulong length) =>
        Native.FPDFSignatureObj_GetTime(Handle.Of(signature), buffer, new CULong((nuint)length)).Value;

    /// <summary>The /Reason, UTF-16 with a terminator.</summary>
    public static ulong FPDFSignatureObjGetReason(FpdfSignatureT signature, IntPtr buffer, ulong length) =>
        Native.FPDFSignatureObj_GetReason(Handle.Of(signature), buffer, new CULong((nuint)length)).Value;

    public static ulong FPDFSignatureObjGetContents(FpdfSignatureT signature, IntPtr buffer, ulong length) =>
        Native.FPDFSignatureObj_GetContents(Handle.Of(signature), buffer, new CULong((nuint)length)).Value;

    private static partial class Native
    {
        [LibraryImport("pdfium")]
        internal static partial CULong FPDFSignatureObj_GetContents(IntPtr signature, IntPtr buffer, CULong length);

        [LibraryImport("pdfium")]
        internal static partial int FPDF_GetSignatureCount(IntPtr document);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDF_GetSignatureObject(IntPtr document, int index);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFSignatureObj_GetByteRange(IntPtr signature, int* buffer, CULong length);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFSignatureObj_GetSubFilter(IntPtr signature, sbyte* buffer, CULong length);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFSignatureObj_GetTime(IntPtr signature, sbyte* buffer, CULong length);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFSignatureObj_GetReason(IntPtr signature, IntPtr buffer, CULong length);
    }
}
