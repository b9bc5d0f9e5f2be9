// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdf_annot.h. Annotation subtypes (FPDF_ANNOTATION_SUBTYPE) are ints.</summary>
public static unsafe partial class fpdf_annot
{
    /// <summary>
    /// Only these subtype values are defined here. fpdf_annot.h also has others, such as
    /// FPDF_ANNOT_UNKNOWN (0), FPDF_ANNOT_LINK (2) and FPDF_ANNOT_POPUP (16), and
    /// FPDFAnnotGetSubtype still returns those as plain ints with no constant to match them
    /// against.
    /// </summary>
    public const int FPDF_ANNOT_TEXT = 1;
    public const int FPDF_ANNOT_FREETEXT = 3;
    public const int FPDF_ANNOT_LINE = 4;
    public const int FPDF_ANNOT_SQUARE = 5;
    public const int FPDF_ANNOT_CIRCLE = 6;
    public const int FPDF_ANNOT_POLYGON = 7;
    public const int FPDF_ANNOT_POLYLINE = 8;
    public const int FPDF_ANNOT_HIGHLIGHT = 9;
    public const int FPDF_ANNOT_UNDERLINE = 10;
    public const int FPDF_ANNOT_SQUIGGLY = 11;
    public const int FPDF_ANNOT_STRIKEOUT = 12;
    public const int FPDF_ANNOT_STAMP = 13;
    public const int FPDF_ANNOT_CARET = 14;
    public const int FPDF_ANNOT_INK = 15;

    // ----- On the page -----

    public static int FPDFPageGetAnnotCount(FpdfPageT page) => Native.FPDFPage_GetAnnotCount(Handle.Of(page));

    public static FpdfAnnotationT? FPDFPageGetAnnot(FpdfPageT page, int index) =>
        FpdfAnnotationT.FromPointer(Native.FPDFPage_GetAnnot(Handle.Of(page), index));

    public static int FPDFPageGetAnnotIndex(FpdfPageT page, FpdfAnnotationT annot) =>
        Native.FPDFPage_GetAnnotIndex(Handle.Of(page), Handle.Of(annot));

    public static FpdfAnnotationT? FPDFPageCreateAnnot(FpdfPageT page, int subtype) =>
        FpdfAnnotationT.FromPointer(Native.FPDFPage_CreateAnnot(Handle.Of(page), subtype));

    public static int FPDFPageRemoveAnnot(FpdfPageT page, int index) => Native.FPDFPage_RemoveAnnot(Handle.Of(page), index);

    public static void FPDFPageCloseAnnot(FpdfAnnotationT? annot) => Native.FPDFPage_CloseAnnot(Handle.Of(annot));

    // ----- One annotation -----

    public static int FPDFAnnotGetSubtype(FpdfAnnotationT annot) => Native.FPDFAnnot_GetSubtype(Handle.Of(annot));

    public static FpdfAnnotationT? FPDFAnnotGetLinkedAnnot(FpdfAnnotationT annot, string key) =>
        FpdfAnnotationT.FromPointer(Native.FPDFAnnot_GetLinkedAnnot(Handle.Of(annot), key));

    /// <summary>
    /// The stub's FPDFANNOT_COLORTYPE names only FPDFANNOT_COLORTYPE_Color (0), the annotation's C
    /// entry. PDFium's enum also has FPDFANNOT_COLORTYPE_InteriorColor (1); the int cast passes a
    /// value like that through unchanged.
    /// </summary>
    public static int FPDFAnnotSetColor(FpdfAnnotationT annot, FPDFANNOT_COLORTYPE type, uint r, uint g, uint b, uint a) =>
        Native.FPDFAnnot_SetColor(Handle.Of(annot), (int)type, r, g, b, a);

    public static int FPDFAnnotSetFlags(FpdfAnnotationT annot, int flags) => Native.FPDFAnnot_SetFlags(Handle.Of(annot), flags);

    public static int FPDFAnnotSetBorder(FpdfAnnotationT annot, float horizontalRadius, float verticalRadius, float borderWidth) =>
        Native.FPDFAnnot_SetBorder(Handle.Of(annot), horizontalRadius, verticalRadius, borderWidth);

    public static int FPDFAnnotSetRect(FpdfAnnotationT annot, FS_RECTF_ rect)
    {
        int result = Native.FPDFAnnot_SetRect(Handle.Of(annot), rect.Pointer);
        GC.KeepAlive(rect);
        return result;
    }

    public static int FPDFAnnotGetRect(FpdfAnnotationT annot, FS_RECTF_ rect)
    {
        int result = Native.FPDFAnnot_GetRect(Handle.Of(annot), rect.Pointer);
        GC.KeepAlive(rect);
        return result;
    }

    public static int FPDFAnnotAppendAttachmentPoints(FpdfAnnotationT annot, FS_QUADPOINTSF quadPoints)
    {
        int result = Native.FPDFAnnot_AppendAttachmentPoints(Handle.Of(annot), quadPoints.Pointer);
        GC.KeepAlive(quadPoints);
        return result;
    }

    /// <summary>The value as UTF-16 with a terminator; returns the bytes needed, and copies only
    /// when <paramref name="buflen"/> (bytes) is enough. A zero buffer asks for the size.</summary>
    public static ulong FPDFAnnotGetStringValue(FpdfAnnotationT annot, string key, ushort* buffer, ulong buflen) =>
        Native.FPDFAnnot_GetStringValue(Handle.Of(annot), key, (IntPtr)buffer, new CULong((nuint)buflen)).Value;

    /// <summary>Sets the value from a zero-terminated UTF-16 buffer passed by its first element.</summary>
    public static int FPDFAnnotSetStringValue(FpdfAnnotationT annot, string key, ref ushort value)
    {
        fixed (ushort* p = &value)
            return Native.FPDFAnnot_SetStringValue(Handle.Of(annot), key, p);
    }

    public static int FPDFAnnotGetObjectCount(FpdfAnnotationT annot) => Native.FPDFAnnot_GetObjectCount(Handle.Of(annot));

    public static FpdfPageobjectT? FPDFAnnotGetObject(FpdfAnnotationT annot, int index) =>
        FpdfPageobjectT.FromPointer(Native.FPDFAnnot_GetObject(Handle.Of(annot), index));

    public static int FPDFAnnotAppendObject(FpdfAnnotationT annot, FpdfPageobjectT obj) =>
        Native.FPDFAnnot_AppendObject(Handle.Of(annot), Handle.Of(obj));

    public static ulong FPDFAnnotCountAttachmentPoints(FpdfAnnotationT annot) =>
        Native.FPDFAnnot_CountAttachmentPoints(Handle.Of(annot));

    public static int FPDFAnnotGetAttachmentPoints(FpdfAnnotationT annot, ulong index, FS_QUADPOINTSF quad) =>
        Native.FPDFAnnot_GetAttachmentPoints(Handle.Of(annot), (nuint)index, quad.Pointer);

    public static int FPDFAnnotGetColor(FpdfAnnotationT annot, FPDFANNOT_COLORTYPE type, ref uint r, ref uint g, ref uint b, ref uint a)
    {
        fixed (uint* pr = &r, pg = &g, pb = &b, pa = &a)
            return Native.FPDFAnnot_GetColor(Handle.Of(annot), (int)type, pr, pg, pb, pa);
    }

    // ----- Form fields (through the form-fill environment) -----

    public static int FPDFAnnotGetFormFieldType(FpdfFormHandleT form, FpdfAnnotationT annot) =>
        Native.FPDFAnnot_GetFormFieldType(Handle.Of(form), Handle.Of(annot));

    public static int FPDFAnnotGetFormFieldFlags(FpdfFormHandleT form, FpdfAnnotationT annot) =>
        Native.FPDFAnnot_GetFormFieldFlags(Handle.Of(form), Handle.Of(annot));

    /// <summary>The field's full name as UTF-16 into <paramref name="buffer"/> (bytes); returns the bytes needed.</summary>
    public static ulong FPDFAnnotGetFormFieldName(FpdfFormHandleT form, FpdfAnnotationT annot, ushort* buffer, ulong length) =>
        Native.FPDFAnnot_GetFormFieldName(Handle.Of(form), Handle.Of(annot), buffer, new CULong((nuint)length)).Value;

    public static ulong FPDFAnnotGetFormFieldValue(FpdfFormHandleT form, FpdfAnnotationT annot, ushort* buffer, ulong length) =>
        Native.FPDFAnnot_GetFormFieldValue(Handle.Of(form), Handle.Of(annot), buffer, new CULong((nuint)length)).Value;

    public static ulong FPDFAnnotGetFormFieldExportValue(FpdfFormHandleT form, FpdfAnnotationT annot, ushort* buffer, ulong length) =>
        Native.FPDFAnnot_GetFormFieldExportValue(Handle.Of(form), Handle.Of(annot), buffer, new CULong((nuint)length)).Value;

    public static ulong FPDFAnnotGetFormFieldAlternateName(FpdfFormHandleT form, FpdfAnnotationT annot, ushort* buffer, ulong length) =>
        Native.FPDFAnnot_GetFormFieldAlternateName(Handle.Of(form), Handle.Of(annot), buffer, new CULong((nuint)length)).Value;

    public static int FPDFAnnotGetOptionCount(FpdfFormHandleT form, FpdfAnnotationT annot) =>
        Native.FPDFAnnot_GetOptionCount(Handle.Of(form), Handle.Of(annot));

    public static ulong FPDFAnnotGetOptionLabel(FpdfFormHandleT form, FpdfAnnotationT annot, int index, ushort* buffer, ulong length) =>
        Native.FPDFAnnot_GetOptionLabel(Handle.Of(form), Handle.Of(annot), index, buffer, new CULong((nuint)length)).Value;

    public static int FPDFAnnotIsOptionSelected(FpdfFormHandleT form, FpdfAnnotationT annot, int index) =>
        Native.FPDFAnnot_IsOptionSelected(Handle.Of(form), Handle.Of(annot), index);

    public static int FPDFAnnotIsChecked(FpdfFormHandleT form, FpdfAnnotationT annot) =>
        Native.FPDFAnnot_IsChecked(Handle.Of(form), Handle.Of(annot));

    private static partial class Native
    {
        [LibraryImport("pdfium")]
        internal static partial nuint FPDFAnnot_CountAttachmentPoints(IntPtr annot);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_GetAttachmentPoints(IntPtr annot, nuint quad_index, IntPtr quad_points);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_GetColor(IntPtr annot, int type, uint* R, uint* G, uint* B, uint* A);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_GetFormFieldType(IntPtr hHandle, IntPtr annot);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_GetFormFieldFlags(IntPtr hHandle, IntPtr annot);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFAnnot_GetFormFieldName(IntPtr hHandle, IntPtr annot, ushort* buffer, CULong buflen);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFAnnot_GetFormFieldValue(IntPtr hHandle, IntPtr annot, ushort* buffer, CULong buflen);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFAnnot_GetFormFieldExportValue(IntPtr hHandle, IntPtr annot, ushort* buffer, CULong buflen);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFAnnot_GetFormFieldAlternateName(IntPtr hHandle, IntPtr annot, ushort* buffer, CULong buflen);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_GetOptionCount(IntPtr hHandle, IntPtr annot);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFAnnot_GetOptionLabel(IntPtr hHandle, IntPtr annot, int index, ushort* buffer, CULong buflen);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_IsOptionSelected(IntPtr handle, IntPtr annot, int index);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_IsChecked(IntPtr hHandle, IntPtr annot);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPage_GetAnnotCount(IntPtr page);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFPage_GetAnnot(IntPtr page, int index);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPage_GetAnnotIndex(IntPtr page, IntPtr annot);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPage_RemoveAnnot(IntPtr page, int index);

        [LibraryImport("pdfium")]
        internal static partial void FPDFPage_CloseAnnot(IntPtr annot);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_GetSubtype(IntPtr annot);

        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial IntPtr FPDFAnnot_GetLinkedAnnot(IntPtr annot, string key);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_SetColor(IntPtr annot, int type, uint R, uint G, uint B, uint A);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_SetFlags(IntPtr annot, int flags);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_SetBorder(IntPtr annot, float horizontal_radius, float vertical_radius, float border_width);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_SetRect(IntPtr annot, IntPtr rect);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_GetRect(IntPtr annot, IntPtr rect);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_AppendAttachmentPoints(IntPtr annot, IntPtr quad_points);

        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial CULong FPDFAnnot_GetStringValue(IntPtr annot, string key, IntPtr buffer, CULong buflen);

        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial int FPDFAnnot_SetStringValue(IntPtr annot, string key, ushort* value);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_GetObjectCount(IntPtr annot);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFAnnot_GetObject(IntPtr annot, int index);

        [LibraryImport("pdfium")]
        internal static partial int FPDFAnnot_AppendObject(IntPtr annot, IntPtr obj);
    }
}
