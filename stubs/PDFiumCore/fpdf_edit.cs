// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdf_edit.h. Lengths in bytes; <c>unsigned long</c> crosses as
/// <see cref="CULong"/>; FPDF_WCHAR and FPDF_WIDESTRING are UTF-16 code units.</summary>
public static unsafe partial class fpdf_edit
{
    // ----- Pages -----

    public static int FPDFPageGetRotation(FpdfPageT page) => Native.FPDFPage_GetRotation(Handle.Of(page));

    public static int FPDFPageCountObjects(FpdfPageT page) => Native.FPDFPage_CountObjects(Handle.Of(page));

    public static FpdfPageobjectT? FPDFPageGetObject(FpdfPageT page, int index) =>
        FpdfPageobjectT.FromPointer(Native.FPDFPage_GetObject(Handle.Of(page), index));

    public static int FPDFPageGenerateContent(FpdfPageT page) => Native.FPDFPage_GenerateContent(Handle.Of(page));

    // ----- Page objects -----

    public static void FPDFPageObjDestroy(FpdfPageobjectT pageObject) => Native.FPDFPageObj_Destroy(Handle.Of(pageObject));

    public static int FPDFPageObjGetType(FpdfPageobjectT pageObject) => Native.FPDFPageObj_GetType(Handle.Of(pageObject));

    public static int FPDFPageObjGetBounds(FpdfPageobjectT pageObject,
        ref float left, ref float bottom, ref float right, ref float top)
    {
        fixed (float* l = &left)
        fixed (float* b = &bottom)
        fixed (float* r = &right)
        fixed (float* t = &top)
            return Native.FPDFPageObj_GetBounds(Handle.Of(pageObject), l, b, r, t);
    }

    public static int FPDFPageObjGetMatrix(FpdfPageobjectT pageObject, FS_MATRIX_ matrix)
    {
        int result = Native.FPDFPageObj_GetMatrix(Handle.Of(pageObject), matrix.Pointer);
        GC.KeepAlive(matrix);
        return result;
    }

    public static int FPDFPageObjGetFillColor(FpdfPageobjectT pageObject, ref uint r, ref uint g, ref uint b, ref uint a)
    {
        fixed (uint* pr = &r)
        fixed (uint* pg = &g)
        fixed (uint* pb = &b)
        fixed (uint* pa = &a)
            return Native.FPDFPageObj_GetFillColor(Handle.Of(pageObject), pr, pg, pb, pa);
    }

    public static int FPDFPageObjGetStrokeColor(FpdfPageobjectT pageObject, ref uint r, ref uint g, ref uint b, ref uint a)
    {
        fixed (uint* pr = &r)
        fixed (uint* pg = &g)
        fixed (uint* pb = &b)
        fixed (uint* pa = &a)
            return Native.FPDFPageObj_GetStrokeColor(Handle.Of(pageObject), pr, pg, pb, pa);
    }

    public static int FPDFPageObjSetFillColor(FpdfPageobjectT pageObject, uint r, uint g, uint b, uint a) =>
        Native.FPDFPageObj_SetFillColor(Handle.Of(pageObject), r, g, b, a);

    // ----- Marked content -----

    public static int FPDFPageObjCountMarks(FpdfPageobjectT pageObject) => Native.FPDFPageObj_CountMarks(Handle.Of(pageObject));

    public static FpdfPageobjectmarkT? FPDFPageObjGetMark(FpdfPageobjectT pageObject, ulong index) =>
        FpdfPageobjectmarkT.FromPointer(Native.FPDFPageObj_GetMark(Handle.Of(pageObject), new CULong((nuint)index)));

    public static FpdfPageobjectmarkT? FPDFPageObjAddMark(FpdfPageobjectT pageObject, string name) =>
        FpdfPageobjectmarkT.FromPointer(Native.FPDFPageObj_AddMark(Handle.Of(pageObject), name));

    public static int FPDFPageObjRemoveMark(FpdfPageobjectT pageObject, FpdfPageobjectmarkT mark) =>
        Native.FPDFPageObj_RemoveMark(Handle.Of(pageObject), Handle.Of(mark));

    /// <summary>The mark's name as UTF-16 with a terminator; <paramref name="outBuflen"/> gets the
    /// bytes needed, and nothing is copied when <paramref name="buflen"/> is smaller.</summary>
    public static int FPDFPageObjMarkGetName(FpdfPageobjectmarkT mark, ref ushort buffer, ulong buflen, ref ulong outBuflen)
    {
        CULong needed = default;
        int result;
        fixed (ushort* p = &buffer)
            result = Native.FPDFPageObjMark_GetName(Handle.Of(mark), p, new CULong((nuint)buflen), &needed);
        outBuflen = needed.Value;
        return result;
    }

    public static int FPDFPageObjMarkGetParamIntValue(FpdfPageobjectmarkT mark, string key, ref int outValue)
    {
        fixed (int* p = &outValue)
            return Native.FPDFPageObjMark_GetParamIntValue(Handle.Of(mark), key, p);
    }

    public static int FPDFPageObjMarkSetIntParam(FpdfDocumentT document, FpdfPageobjectT pageObject,
        FpdfPageobjectmarkT? mark, string key, int value) =>
        Native.FPDFPageObjMark_SetIntParam(Handle.Of(document), Handle.Of(pageObject), Handle.Of(mark), key, value);

    public static int FPDFPageObjMarkSetStringParam(FpdfDocumentT document, FpdfPageobjectT pageObject,
        FpdfPageobjectmarkT? mark, string key, string value) =>
        Native.FPDFPageObjMark_SetStringParam(Handle.Of(document), Handle.Of(pageObject), Handle.Of(mark), key, value);

    // ----- Form objects -----

    public static int FPDFFormObjCountObjects(FpdfPageobjectT formObject) => Native.FPDFFormObj_CountObjects(Handle.Of(formObject));

    public static FpdfPageobjectT? FPDFFormObjGetObject(FpdfPageobjectT formObject, ulong index) =>
        FpdfPageobjectT.FromPointer(Native.FPDFFormObj_GetObject(Handle.Of(formObject), new CULong((nuint)index)));

    // ----- Paths -----

    public static FpdfPageobjectT? FPDFPageObjCreateNewPath(float x, float y) =>
        FpdfPageobjectT.FromPointer(Native.FPDFPageObj_CreateNewPath(x, y));

    public static int FPDFPathLineTo(FpdfPageobjectT path, float x, float y) => Native.FPDFPath_LineTo(Handle.Of(path), x, y);

    public static int FPDFPathBezierTo(FpdfPageobjectT path, float x1, float y1, float x2, float y2, float x3, float y3) =>
        Native.FPDFPath_BezierTo(Handle.Of(path), x1, y1, x2, y2, x3, y3);

    public static int FPDFPathClose(FpdfPageobjectT path) => Native.FPDFPath_Close(Handle.Of(path));

    // ----- Text objects -----

    public static FpdfPageobjectT? FPDFPageObjNewTextObj(FpdfDocumentT document, string font, float fontSize) =>
        FpdfPageobjectT.FromPointer(Native.FPDFPageObj_NewTextObj(Handle.Of(document), font, fontSize));

    /// <summary>Sets the text from a zero-terminated UTF-16 buffer passed by its first element.</summary>
    public static int FPDFTextSetText(FpdfPageobjectT textObject, ref ushort text)
    {
        fixed (ushort* p = &text)
            return Native.FPDFText_SetText(Handle.Of(textObject), p);
    }

    /// <summary>The text as UTF-16 with a terminator; returns the bytes needed, and copies only
    /// when <paramref name="length"/> (bytes) is enough. A null buffer asks for the size.</summary>
    public static ulong FPDFTextObjGetText(FpdfPageobjectT textObject, FpdfTextpageT textPage, byte[]? buffer, ulong length)
    {
        // This check belongs to the stub alone: it throws ArgumentOutOfRangeException when length
        // exceeds the array. PDFium's C function gets only a pointer and a byte count, so it
        // cannot see the buffer's real size. A null buffer skips the check, so a size query may
        // pass any length.
        if (buffer is not null && length > (ulong)buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(length), "The length is larger than the buffer.");
        fixed (byte* p = buffer)
            return Native.FPDFTextObj_GetText(Handle.Of(textObject), Handle.Of(textPage), (ushort*)p, new CULong((nuint)length)).Value;
    }

    public static int FPDFTextObjGetFontSize(FpdfPageobjectT text, ref float size)
    {
        fixed (float* p = &size)
            return Native.FPDFTextObj_GetFontSize(Handle.Of(text), p);
    }

    /// <summary>The FPDF_TEXT_RENDERMODE value: -1 unknown, 0 fill ... 3 invisible ... 7 clip.</summary>
    public static int FPDFTextObjGetTextRenderMode(FpdfPageobjectT text) => Native.FPDFTextObj_GetTextRenderMode(Handle.Of(text));

    public static FpdfFontT? FPDFTextObjGetFont(FpdfPageobjectT text) =>
        FpdfFontT.FromPointer(Native.FPDFTextObj_GetFont(Handle.Of(text)));

    // ----- Fonts -----

    public static FpdfFontT? FPDFTextLoadFont(FpdfDocumentT document, byte[] data, uint size, int fontType, int cid)
    {
        fixed (byte* p = data)
            return FpdfFontT.FromPointer(Native.FPDFText_LoadFont(Handle.Of(document), p, size, fontType, cid));
    }

    public static FpdfFontT? FPDFTextLoadStandardFont(FpdfDocumentT document, string font) =>
        FpdfFontT.FromPointer(Native.FPDFText_LoadStandardFont(Handle.Of(document), font));

    public static void FPDFFontClose(FpdfFontT font) => Native.FPDFFont_Close(Handle.Of(font));

    /// <summary>The base font name, NUL-terminated; returns the bytes needed. A null buffer asks for the size.</summary>
    public static ulong FPDFFontGetBaseFontName(FpdfFontT font, byte[]? buffer, ulong length)
    {
        fixed (byte* p = buffer)
            return Native.FPDFFont_GetBaseFontName(Handle.Of(font), p, (nuint)length);
    }

    public static ulong FPDFFontGetFamilyName(FpdfFontT font, byte[]? buffer, ulong length)
    {
        fixed (byte* p = buffer)
            return Native.FPDFFont_GetFamilyName(Handle.Of(font), p, (nuint)length);
    }

    public static int FPDFFontGetIsEmbedded(FpdfFontT font) => Native.FPDFFont_GetIsEmbedded(Handle.Of(font));

    public static int FPDFFontGetFlags(FpdfFontT font) => Native.FPDFFont_GetFlags(Handle.Of(font));

    public static int FPDFFontGetWeight(FpdfFontT font) => Native.FPDFFont_GetWeight(Handle.Of(font));

    public static int FPDFFontGetItalicAngle(FpdfFontT font, ref int angle)
    {
        fixed (int* p = &angle)
            return Native.FPDFFont_GetItalicAngle(Handle.Of(font), p);
    }

    public static FpdfPageobjectT? FPDFPageObjCreateTextObj(FpdfDocumentT document, FpdfFontT font, float fontSize) =>
        FpdfPageobjectT.FromPointer(Native.FPDFPageObj_CreateTextObj(Handle.Of(document), Handle.Of(font), fontSize));

    public static void FPDFPageObjTransform(FpdfPageobjectT pageObject, double a, double b, double c, double d, double e, double f) =>
        Native.FPDFPageObj_Transform(Handle.Of(pageObject), a, b, c, d, e, f);

    public static void FPDFPageInsertObject(FpdfPageT page, FpdfPageobjectT pageObject) =>
        Native.FPDFPage_InsertObject(Handle.Of(page), Handle.Of(pageObject));

    public static int FPDFImageObjGetImagePixelSize(FpdfPageobjectT image, ref uint width, ref uint height)
    {
        fixed (uint* w = &width, h = &height)
            return Native.FPDFImageObj_GetImagePixelSize(Handle.Of(image), w, h);
    }

    // ----- Placing images and paths -----

    public const int FPDF_FILLMODE_NONE = 0;
    /// <summary>
    /// Of the fill modes, line caps and line joins, only these values are defined here. fpdf_edit.h
    /// also has FPDF_FILLMODE_ALTERNATE (1), FPDF_FILLMODE_WINDING (2), FPDF_LINECAP_BUTT (0),
    /// FPDF_LINECAP_PROJECTING_SQUARE (2), FPDF_LINEJOIN_MITER (0) and FPDF_LINEJOIN_BEVEL (2), and
    /// those must be passed as plain ints.
    /// </summary>
    public const int FPDF_LINECAP_ROUND = 1;
    public const int FPDF_LINEJOIN_ROUND = 1;

    public static FpdfPageobjectT? FPDFPageObjNewImageObj(FpdfDocumentT document) =>
        FpdfPageobjectT.FromPointer(Native.FPDFPageObj_NewImageObj(Handle.Of(document)));

    /// <summary>
    /// Loads <paramref name="jpeg"/> into the image object, copying it in (the inline form), with
    /// no loaded pages named (pages NULL, count 0): the object must not be shared yet.
    /// </summary>
    public static int FPDFImageObjLoadJpegFileInline(FpdfPageobjectT imageObject, byte[] jpeg)
    {
        // Unlike PDFium's function, which takes an FPDF_FILEACCESS the caller builds, this stub
        // takes the JPEG bytes and throws ArgumentNullException when they are null. It then builds
        // the struct and its m_GetBlock callback itself over the pinned array. A read that runs
        // past the array's end makes the callback return 0, which PDFium treats as a failed read.
        ArgumentNullException.ThrowIfNull(jpeg);
        fixed (byte* data = jpeg)
        {
            byte* start = data;
            int length = jpeg.Length;
            // PDFium reads through m_GetBlock, given a position and size within m_FileLen.
            GetBlockCallback thunk = (_, position, buffer, size) =>
            {
                ulong at = position.Value, count = size.Value;
                if (at > (ulong)length || count > (ulong)length - at) return 0;
                Buffer.MemoryCopy(start + at, (void*)buffer, count, count);
                return 1;
            };
            var access = new NativeFileAccess
            {
                m_FileLen = new CULong((nuint)length),
                m_GetBlock = Marshal.GetFunctionPointerForDelegate(thunk),
                m_Param = IntPtr.Zero,
            };
            int result = Native.FPDFImageObj_LoadJpegFileInline(null, 0, Handle.Of(imageObject), &access);
            GC.KeepAlive(thunk);
            return result;
        }
    }

    /// <summary>Sets the bitmap's pixels into the image object, with no loaded pages named (pages NULL, count 0).</summary>
    public static int FPDFImageObjSetBitmap(FpdfPageobjectT imageObject, FpdfBitmapT bitmap) =>
        Native.FPDFImageObj_SetBitmap(null, 0, Handle.Of(imageObject), Handle.Of(bitmap));

    /// <summary>Takes the object off the page; the caller owns it again and destroys it.</summary>
    public static int FPDFPageRemoveObject(FpdfPageT page, FpdfPageobjectT pageObject) =>
        Native.FPDFPage_RemoveObject(Handle.Of(page), Handle.Of(pageObject));

    public static int FPDFPageObjSetStrokeColor(FpdfPageobjectT pageObject, uint r, uint g, uint b, uint a) =>
        Native.FPDFPageObj_SetStrokeColor(Handle.Of(pageObject), r, g, b, a);

    public static int FPDFPageObjSetStrokeWidth(FpdfPageobjectT pageObject, float width) =>
        Native.FPDFPageObj_SetStrokeWidth(Handle.Of(pageObject), width);

    public static int FPDFPageObjSetLineJoin(FpdfPageobjectT pageObject, int lineJoin) =>
        Native.FPDFPageObj_SetLineJoin(Handle.Of(pageObject), lineJoin);

    public static int FPDFPageObjSetLineCap(FpdfPageobjectT pageObject, int lineCap) =>
        Native.FPDFPageObj_SetLineCap(Handle.Of(pageObject), lineCap);

    public static int FPDFPathSetDrawMode(FpdfPageobjectT path, int fillMode, int stroke) =>
        Native.FPDFPath_SetDrawMode(Handle.Of(path), fillMode, stroke);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetBlockCallback(IntPtr param, CULong position, IntPtr buffer, CULong size);

    /// <summary>PDFium's <c>FPDF_FILEACCESS</c>: the length, the m_GetBlock callback and its parameter.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeFileAccess
    {
        public CULong m_FileLen;
        public IntPtr m_GetBlock;
        public IntPtr m_Param;
    }

    // ----- Documents and pages -----

    public static FpdfDocumentT? FPDF_CreateNewDocument() => FpdfDocumentT.FromPointer(Native.FPDF_CreateNewDocument());

    public static FpdfPageT? FPDFPageNew(FpdfDocumentT document, int pageIndex, double width, double height) =>
        FpdfPageT.FromPointer(Native.FPDFPage_New(Handle.Of(document), pageIndex, width, height));

    public static void FPDFPageDelete(FpdfDocumentT document, int pageIndex) => Native.FPDFPage_Delete(Handle.Of(document), pageIndex);

    /// <summary>Quarter turns clockwise, 0 to 3.</summary>
    public static void FPDFPageSetRotation(FpdfPageT page, int rotate) => Native.FPDFPage_SetRotation(Handle.Of(page), rotate);

    public static int FPDF_MovePages(FpdfDocumentT document, ref int pageIndices, ulong length, int destination)
    {
        fixed (int* p = &pageIndices)
            return Native.FPDF_MovePages(Handle.Of(document), p, new CULong((nuint)length), destination);
    }

    /// <summary>Sets how the text is drawn: 0 fill ... 3 invisible (FPDF_TEXT_RENDERMODE).</summary>
    public static int FPDFTextObjSetTextRenderMode(FpdfPageobjectT text, int renderMode) =>
        Native.FPDFTextObj_SetTextRenderMode(Handle.Of(text), renderMode);

    private static partial class Native
    {
        [LibraryImport("pdfium")]
        internal static partial int FPDFTextObj_SetTextRenderMode(IntPtr text, int render_mode);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFPageObj_NewImageObj(IntPtr document);

        [LibraryImport("pdfium")]
        internal static partial int FPDFImageObj_LoadJpegFileInline(IntPtr* pages, int count, IntPtr image_object, NativeFileAccess* file_access);

        [LibraryImport("pdfium")]
        internal static partial int FPDFImageObj_SetBitmap(IntPtr* pages, int count, IntPtr image_object, IntPtr bitmap);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPage_RemoveObject(IntPtr page, IntPtr page_object);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_SetStrokeColor(IntPtr page_object, uint R, uint G, uint B, uint A);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_SetStrokeWidth(IntPtr page_object, float width);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_SetLineJoin(IntPtr page_object, int line_join);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_SetLineCap(IntPtr page_object, int line_cap);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPath_SetDrawMode(IntPtr path, int fillmode, int stroke);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDF_CreateNewDocument();

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFPage_New(IntPtr document, int page_index, double width, double height);

        [LibraryImport("pdfium")]
        internal static partial void FPDFPage_Delete(IntPtr document, int page_index);

        [LibraryImport("pdfium")]
        internal static partial void FPDFPage_SetRotation(IntPtr page, int rotate);

        [LibraryImport("pdfium")]
        internal static partial int FPDF_MovePages(IntPtr document, int* page_indices, CULong page_indices_len, int dest_page_index);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFText_LoadFont(IntPtr document, byte* data, uint size, int font_type, int cid);

        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial IntPtr FPDFText_LoadStandardFont(IntPtr document, string font);

        [LibraryImport("pdfium")]
        internal static partial void FPDFFont_Close(IntPtr font);

        [LibraryImport("pdfium")]
        internal static partial nuint FPDFFont_GetBaseFontName(IntPtr font, byte* buffer, nuint length);

        [LibraryImport("pdfium")]
        internal static partial nuint FPDFFont_GetFamilyName(IntPtr font, byte* buffer, nuint length);

        [LibraryImport("pdfium")]
        internal static partial int FPDFFont_GetIsEmbedded(IntPtr font);

        [LibraryImport("pdfium")]
        internal static partial int FPDFFont_GetFlags(IntPtr font);

        [LibraryImport("pdfium")]
        internal static partial int FPDFFont_GetWeight(IntPtr font);

        [LibraryImport("pdfium")]
        internal static partial int FPDFFont_GetItalicAngle(IntPtr font, int* angle);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFPageObj_CreateTextObj(IntPtr document, IntPtr font, float font_size);

        [LibraryImport("pdfium")]
        internal static partial void FPDFPageObj_Transform(IntPtr page_object, double a, double b, double c, double d, double e, double f);

        [LibraryImport("pdfium")]
        internal static partial void FPDFPage_InsertObject(IntPtr page, IntPtr page_object);

        [LibraryImport("pdfium")]
        internal static partial int FPDFImageObj_GetImagePixelSize(IntPtr image_object, uint* width, uint* height);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPage_GetRotation(IntPtr page);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPage_CountObjects(IntPtr page);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFPage_GetObject(IntPtr page, int index);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPage_GenerateContent(IntPtr page);

        [LibraryImport("pdfium")]
        internal static partial void FPDFPageObj_Destroy(IntPtr page_object);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_GetType(IntPtr page_object);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_GetBounds(IntPtr page_object, float* left, float* bottom, float* right, float* top);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_GetMatrix(IntPtr page_object, IntPtr matrix);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_GetFillColor(IntPtr page_object, uint* R, uint* G, uint* B, uint* A);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_GetStrokeColor(IntPtr page_object, uint* R, uint* G, uint* B, uint* A);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_SetFillColor(IntPtr page_object, uint R, uint G, uint B, uint A);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_CountMarks(IntPtr page_object);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFPageObj_GetMark(IntPtr page_object, CULong index);

        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial IntPtr FPDFPageObj_AddMark(IntPtr page_object, string name);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObj_RemoveMark(IntPtr page_object, IntPtr mark);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPageObjMark_GetName(IntPtr mark, ushort* buffer, CULong buflen, CULong* out_buflen);

        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial int FPDFPageObjMark_GetParamIntValue(IntPtr mark, string key, int* out_value);

        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial int FPDFPageObjMark_SetIntParam(IntPtr document, IntPtr page_object, IntPtr mark, string key, int value);

        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial int FPDFPageObjMark_SetStringParam(IntPtr document, IntPtr page_object, IntPtr mark, string key, string value);

        [LibraryImport("pdfium")]
        internal static partial int FPDFFormObj_CountObjects(IntPtr form_object);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFFormObj_GetObject(IntPtr form_object, CULong index);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFPageObj_CreateNewPath(float x, float y);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPath_LineTo(IntPtr path, float x, float y);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPath_BezierTo(IntPtr path, float x1, float y1, float x2, float y2, float x3, float y3);

        [LibraryImport("pdfium")]
        internal static partial int FPDFPath_Close(IntPtr path);

        [LibraryImport("pdfium", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial IntPtr FPDFPageObj_NewTextObj(IntPtr document, string font, float font_size);

        [LibraryImport("pdfium")]
        internal static partial int FPDFText_SetText(IntPtr text_object, ushort* text);

        [LibraryImport("pdfium")]
        internal static partial CULong FPDFTextObj_GetText(IntPtr text_object, IntPtr text_page, ushort* buffer, CULong length);

        [LibraryImport("pdfium")]
        internal static partial int FPDFTextObj_GetFontSize(IntPtr text, float* size);

        [LibraryImport("pdfium")]
        internal static partial int FPDFTextObj_GetTextRenderMode(IntPtr text);

        [LibraryImport("pdfium")]
        internal static partial IntPtr FPDFTextObj_GetFont(IntPtr text);
    }
}
