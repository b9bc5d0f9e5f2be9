// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.InteropServices;

namespace PDFiumCore;

// FS_RECTF_, FS_MATRIX_ and FS_QUADPOINTSF own a block of native memory laid out as PDFium's
// struct, which PDFium reads or fills in place. Dispose frees it; the finalizer frees it if
// Dispose was never called.

/// <summary>PDFium's <c>FS_RECTF</c>: left, top, right, bottom, in that order.</summary>
public sealed unsafe class FS_RECTF_ : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Native { public float left, top, right, bottom; }

    private Native* _native = (Native*)NativeMemory.AllocZeroed((nuint)sizeof(Native));

    internal IntPtr Pointer => (IntPtr)Live;
    private Native* Live => _native != null ? _native : throw new ObjectDisposedException(nameof(FS_RECTF_));

    public float Left { get => Live->left; set => Live->left = value; }
    public float Top { get => Live->top; set => Live->top = value; }
    public float Right { get => Live->right; set => Live->right = value; }
    public float Bottom { get => Live->bottom; set => Live->bottom = value; }

    public void Dispose() { Free(); GC.SuppressFinalize(this); }
    ~FS_RECTF_() => Free();
    private void Free() { NativeMemory.Free(_native); _native = null; }
}

/// <summary>PDFium's <c>FS_MATRIX</c>: a, b, c, d, e, f.</summary>
public sealed unsafe class FS_MATRIX_ : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Native { public float a, b, c, d, e, f; }

    private Native* _native = (Native*)NativeMemory.AllocZeroed((nuint)sizeof(Native));

    internal IntPtr Pointer => (IntPtr)Live;
    private Native* Live => _native != null ? _native : throw new ObjectDisposedException(nameof(FS_MATRIX_));

    public float A { get => Live->a; set => Live->a = value; }
    public float B { get => Live->b; set => Live->b = value; }
    public float C { get => Live->c; set => Live->c = value; }
    public float D { get => Live->d; set => Live->d = value; }
    public float E { get => Live->e; set => Live->e = value; }
    public float F { get => Live->f; set => Live->f = value; }

    public void Dispose() { Free(); GC.SuppressFinalize(this); }
    ~FS_MATRIX_() => Free();
    private void Free() { NativeMemory.Free(_native); _native = null; }
}

/// <summary>PDFium's <c>FS_QUADPOINTSF</c>: four corners, x1, y1 to x4, y4.</summary>
public sealed unsafe class FS_QUADPOINTSF : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Native { public float x1, y1, x2, y2, x3, y3, x4, y4; }

    private Native* _native = (Native*)NativeMemory.AllocZeroed((nuint)sizeof(Native));

    internal IntPtr Pointer => (IntPtr)Live;
    private Native* Live => _native != null ? _native : throw new ObjectDisposedException(nameof(FS_QUADPOINTSF));

    public float X1 { get => Live->x1; set => Live->x1 = value; }
    public float Y1 { get => Live->y1; set => Live->y1 = value; }
    public float X2 { get => Live->x2; set => Live->x2 = value; }
    public float Y2 { get => Live->y2; set => Live->y2 = value; }
    public float X3 { get => Live->x3; set => Live->x3 = value; }
    public float Y3 { get => Live->y3; set => Live->y3 = value; }
    public float X4 { get => Live->x4; set => Live->x4 = value; }
    public float Y4 { get => Live->y4; set => Live->y4 = value; }

    public void Dispose() { Free(); GC.SuppressFinalize(this); }
    ~FS_QUADPOINTSF() => Free();
    private void Free() { NativeMemory.Free(_native); _native = null; }
}

/// <summary>PDFium's <c>FPDFANNOT_COLORTYPE</c>.</summary>
public enum FPDFANNOT_COLORTYPE
{
    FPDFANNOT_COLORTYPE_Color = 0,
}

/// <summary>Delegate types used in PDFium's callback structs.</summary>
public static class Delegates
{
    /// <summary>
    /// <c>FPDF_FILEWRITE::WriteBlock</c>: (the struct, the data, its size in bytes); non-zero
    /// means the block was written.
    /// </summary>
    public delegate int Func_int___IntPtr___IntPtr_ulong(IntPtr self, IntPtr data, ulong size);
}

/// <summary>
/// PDFium's <c>FPDF_FILEWRITE</c>: a version (1) and the WriteBlock callback.
/// <see cref="fpdf_save.FPDF_SaveAsCopy"/> lays it out natively for the length of the call.
/// </summary>
public sealed class FPDF_FILEWRITE_
{
    public int Version { get; set; }
    public Delegates.Func_int___IntPtr___IntPtr_ulong? WriteBlock { get; set; }
}

/// <summary>
/// PDFium's <c>FPDF_FORMFILLINFO</c>, in native memory that stays put for as long as the form
/// handle made from it lives (PDFium keeps the pointer). Every callback starts out null, which
/// PDFium treats as not implemented.
/// </summary>
public sealed unsafe class FPDF_FORMFILLINFO : IDisposable
{
    // The struct as fpdf_formfill.h declares it (version 2): each callback is a function pointer.
    [StructLayout(LayoutKind.Sequential)]
    private struct Native
    {
        public int version;
        public IntPtr Release, FFI_Invalidate, FFI_OutputSelectedRect, FFI_SetCursor, FFI_SetTimer,
            FFI_KillTimer, FFI_GetLocalTime, FFI_OnChange, FFI_GetPage, FFI_GetCurrentPage,
            FFI_GetRotation, FFI_ExecuteNamedAction, FFI_SetTextFieldFocus, FFI_DoURIAction,
            FFI_DoGoToAction;
        public IntPtr m_pJsPlatform;
        public int xfa_disabled;
        public IntPtr FFI_DisplayCaret, FFI_GetCurrentPageIndex, FFI_SetCurrentPage, FFI_GotoURL,
            FFI_GetPageViewRect, FFI_PageEvent, FFI_PopupMenu, FFI_OpenFile, FFI_EmailTo,
            FFI_UploadTo, FFI_GetPlatform, FFI_GetLanguage, FFI_DownloadFromURL,
            FFI_PostRequestURL, FFI_PutRequestURL, FFI_OnFocusChange,
            FFI_DoURIActionWithKeyboardModifier;
    }

    private Native* _native = (Native*)NativeMemory.AllocZeroed((nuint)sizeof(Native));

    /// <summary>The native struct, for PDFium's form-fill environment.</summary>
    public IntPtr __Instance => (IntPtr)Live;
    private Native* Live => _native != null ? _native : throw new ObjectDisposedException(nameof(FPDF_FORMFILLINFO));

    /// <summary>The struct's version: 1, or 2 with XFA.</summary>
    public int Version { get => Live->version; set => Live->version = value; }

    public void Dispose() { Free(); GC.SuppressFinalize(this); }
    ~FPDF_FORMFILLINFO() => Free();
    private void Free() { NativeMemory.Free(_native); _native = null; }
}
