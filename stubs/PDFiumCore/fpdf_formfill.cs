// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdf_formfill.h.</summary>
public static partial class fpdf_formfill
{
    public static void FORM_OnAfterLoadPage(FpdfPageT page, FpdfFormHandleT handle) =>
        Native.FORM_OnAfterLoadPage(Handle.Of(page), Handle.Of(handle));

    public static void FORM_OnBeforeClosePage(FpdfPageT page, FpdfFormHandleT handle) =>
        Native.FORM_OnBeforeClosePage(Handle.Of(page), Handle.Of(handle));

    public static void FPDF_FFLDraw(FpdfFormHandleT handle, FpdfBitmapT bitmap, FpdfPageT page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags) =>
        Native.FPDF_FFLDraw(Handle.Of(handle), Handle.Of(bitmap), Handle.Of(page), startX, startY, sizeX, sizeY, rotate, flags);

    public static FpdfFormHandleT? FPDFDOCInitFormFillEnvironment(FpdfDocumentT document, FPDF_FORMFILLINFO formInfo) =>
        FpdfFormHandleT.FromPointer(Native.FPDFDOC_InitFormFillEnvironment(Handle.Of(document), formInfo.__Instance));

    public static void FPDFDOCExitFormFillEnvironment(FpdfFormHandleT handle) =>
        Native.FPDFDOC_ExitFormFillEnvironment(Handle.Of(handle));

    public static int FORM_ForceToKillFocus(FpdfFormHandleT handle) => Native.FORM_ForceToKillFocus(Handle.Of(handle));

    /// <summary>FORMTYPE_NONE (0), ACRO_FORM (1), XFA_FULL (2) or XFA_FOREGROUND (3).</summary>
    public static int FPDF_GetFormType(FpdfDocumentT document) => Native.FPDF_GetFormType(Handle.Of(document));

    public static int FORM_SetFocusedAnnot(FpdfFormHandleT handle, FpdfAnnotationT annot) =>
        Native.FORM_SetFocusedAnnot(Handle.Of(handle), Handle.Of(annot));

    public static int FORM_SelectAllText(FpdfFormHandleT handle, FpdfPageT page) =>
        Native.FORM_SelectAllText(Handle.Of(handle), Handle.Of(page));

    /// <summary>Types a zero-terminated UTF-16 buffer, passed by its first element, over the selection.</summary>
    public static unsafe void FORM_ReplaceSelection(FpdfFormHandleT handle, FpdfPageT page, ref ushort text)
    {
        fixed (ushort* p = &text)
            Native.FORM_ReplaceSelection(Handle.Of(handle), Handle.Of(page), p);
    }

    public static int FORM_SetIndexSelected(FpdfFormHandleT handle, FpdfPageT page, int index, bool selected) =>
        Native.FORM_SetIndexSelected(Handle.Of(handle), Handle.Of(page), index, selected ? 1 : 0);

    public static int FORM_OnLButtonDown(FpdfFormHandleT handle, FpdfPageT page, int modifier, double pageX, double pageY) =>
        Native.FORM_OnLButtonDown(Handle.Of(handle), Handle.Of(page), modifier, pageX, pageY);

    public static int FORM_OnLButtonUp(FpdfFormHandleT handle, FpdfPageT page, int modifier, double pageX, double pageY) =>
        Native.FORM_OnLButtonUp(Handle.Of(handle), Handle.Of(page), modifier, pageX, pageY);

    private static partial class Native
    {
        [LibraryImport("pdfium")]
        internal static partial int FORM_SetFocusedAnnot(IntPtr hHandle, IntPtr annot);

        [LibraryImport("pdfium")]
        internal static partial int FORM_SelectAllText(IntPtr hHandle, IntPtr page);

        [LibraryImport("pdfium")]
        internal static unsafe partial void FORM_ReplaceSelection(IntPtr hHandle, IntPtr page, ushort* wsText);

        [LibraryImport("pdfium")]
        internal static partial int FORM_SetIndexSelected(IntPtr hHandle, IntPtr page, int index, int selected);

        [LibraryImport("pdfium")]
        internal static partial int FORM_OnLButtonDown(IntPtr hHandle, IntPtr page, int modifier, double page_x, double page_y);

        [LibraryImport("pdfium")]
        internal static partial int FORM_OnLButtonUp(IntPtr hHandle, IntPtr page, int modifier, double page_x, double page_y);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr document, IntPtr formInfo);

        [LibraryImport("pdfium")]
        internal static partial void FPDFDOC_ExitFormFillEnvironment(IntPtr hHandle);

        [LibraryImport("pdfium")]
        internal static partial int FORM_ForceToKillFocus(IntPtr hHandle);

        [LibraryImport("pdfium")]
        internal static partial int FPDF_GetFormType(IntPtr document);

        [LibraryImport("pdfium")]
        internal static partial void FORM_OnAfterLoadPage(IntPtr page, IntPtr hHandle);

        [LibraryImport("pdfium")]
        internal static partial void FORM_OnBeforeClosePage(IntPtr page, IntPtr hHandle);

        [LibraryImport("pdfium")]
        internal static partial void FPDF_FFLDraw(IntPtr hHandle, IntPtr bitmap, IntPtr page,
            int start_x, int start_y, int size_x, int size_y, int rotate, int flags);
    }
}
