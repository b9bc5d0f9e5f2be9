// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdf_doc.h: the outline (bookmarks), actions and destinations.</summary>
public static partial class fpdf_doc
{
    /// <summary>The first child of <paramref name="bookmark"/>, or of the outline's root when it is null.</summary>
    public static FpdfBookmarkT? FPDFBookmarkGetFirstChild(FpdfDocumentT document, FpdfBookmarkT? bookmark) =>
        FpdfBookmarkT.FromPointer(Native.FPDFBookmark_GetFirstChild(Handle.Of(document), Handle.Of(bookmark)));

    public static FpdfBookmarkT? FPDFBookmarkGetNextSibling(FpdfDocumentT document, FpdfBookmarkT bookmark) =>
        FpdfBookmarkT.FromPointer(Native.FPDFBookmark_GetNextSibling(Handle.Of(document), Handle.Of(bookmark)));

    /// <summary>The title as UTF-16 with a terminator; returns the bytes needed, and copies only
    /// when <paramref name="buflen"/> (bytes) is enough.</summary>
    public static ulong FPDFBookmarkGetTitle(FpdfBookmarkT bookmark, IntPtr buffer, ulong buflen) =>
        Native.FPDFBookmark_GetTitle(Handle.Of(bookmark), buffer, new CULong((nuint)buflen)).Value;

    public static FpdfDestT? FPDFBookmarkGetDest(FpdfDocumentT document, FpdfBookmarkT bookmark) =>
        FpdfDestT.FromPointer(Native.FPDFBookmark_GetDest(Handle.Of(document), Handle.Of(bookmark)));

    public static FpdfActionT? FPDFBookmarkGetAction(FpdfBookmarkT bookmark) =>
        FpdfActionT.FromPointer(Native.FPDFBookmark_GetAction(Handle.Of(bookmark)));

    public static FpdfDestT? FPDFActionGetDest(FpdfDocumentT document, FpdfActionT action) =>
        FpdfDestT.FromPointer(Native.FPDFAction_GetDest(Handle.Of(document), Handle.Of(action)));

    public static int FPDFDestGetDestPageIndex(FpdfDocumentT document, FpdfDestT dest) =>
        Native.FPDFDest_GetDestPageIndex(Handle.Of(document), Handle.Of(dest));

    private static partial class Native
    {
        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFBookmark_GetFirstChild(IntPtr document, IntPtr bookmark);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFBookmark_GetNextSibling(IntPtr document, IntPtr bookmark);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFBookmark_GetTitle(IntPtr bookmark, IntPtr buffer, CULong buflen);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFBookmark_GetDest(IntPtr document, IntPtr bookmark);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFBookmark_GetAction(IntPtr bookmark);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);

        [LibraryImport("pdfium")]
        internal static partial int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr dest);
    }
}
