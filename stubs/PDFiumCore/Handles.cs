// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

namespace PDFiumCore;

// Each handle wraps one of PDFium's opaque pointers. PDFium reports failure with a null pointer,
// which the binding's functions turn into a null reference, so callers may test either.

/// <summary>PDFium's <c>FPDF_DOCUMENT</c> handle.</summary>
public sealed class FpdfDocumentT
{
    private FpdfDocumentT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfDocumentT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfDocumentT(native);
}

/// <summary>PDFium's <c>FPDF_PAGE</c> handle.</summary>
public sealed class FpdfPageT
{
    private FpdfPageT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfPageT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfPageT(native);
}

/// <summary>PDFium's <c>FPDF_TEXTPAGE</c> handle.</summary>
public sealed class FpdfTextpageT
{
    private FpdfTextpageT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfTextpageT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfTextpageT(native);
}

/// <summary>PDFium's <c>FPDF_BITMAP</c> handle.</summary>
public sealed class FpdfBitmapT
{
    private FpdfBitmapT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfBitmapT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfBitmapT(native);
}

/// <summary>PDFium's <c>FPDF_ANNOTATION</c> handle.</summary>
public sealed class FpdfAnnotationT
{
    private FpdfAnnotationT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfAnnotationT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfAnnotationT(native);
}

/// <summary>PDFium's <c>FPDF_PAGEOBJECT</c> handle.</summary>
public sealed class FpdfPageobjectT
{
    private FpdfPageobjectT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfPageobjectT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfPageobjectT(native);
}

/// <summary>PDFium's <c>FPDF_PAGEOBJECTMARK</c> handle.</summary>
public sealed class FpdfPageobjectmarkT
{
    private FpdfPageobjectmarkT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfPageobjectmarkT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfPageobjectmarkT(native);
}

/// <summary>PDFium's <c>FPDF_FONT</c> handle.</summary>
public sealed class FpdfFontT
{
    private FpdfFontT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfFontT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfFontT(native);
}

/// <summary>PDFium's <c>FPDF_BOOKMARK</c> handle.</summary>
public sealed class FpdfBookmarkT
{
    private FpdfBookmarkT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfBookmarkT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfBookmarkT(native);
}

/// <summary>PDFium's <c>FPDF_DEST</c> handle.</summary>
public sealed class FpdfDestT
{
    private FpdfDestT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfDestT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfDestT(native);
}

/// <summary>PDFium's <c>FPDF_ACTION</c> handle.</summary>
public sealed class FpdfActionT
{
    private FpdfActionT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfActionT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfActionT(native);
}

/// <summary>PDFium's <c>FPDF_SIGNATURE</c> handle.</summary>
public sealed class FpdfSignatureT
{
    private FpdfSignatureT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfSignatureT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfSignatureT(native);
}

/// <summary>PDFium's <c>FPDF_FORMHANDLE</c> handle.</summary>
public sealed class FpdfFormHandleT
{
    private FpdfFormHandleT(IntPtr native) => __Instance = native;

    /// <summary>The native pointer.</summary>
    public IntPtr __Instance { get; }

    /// <summary>Wraps a native pointer; null for a null pointer.</summary>
    public static FpdfFormHandleT? FromPointer(IntPtr native) => native == IntPtr.Zero ? null : new FpdfFormHandleT(native);
}

internal static class Handle
{
    // A missing handle goes to PDFium as a null pointer, which its functions reject.
    public static IntPtr Of(FpdfDocumentT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfPageT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfTextpageT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfBitmapT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfAnnotationT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfPageobjectT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfPageobjectmarkT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfFontT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfBookmarkT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfDestT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfActionT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfSignatureT? h) => h?.__Instance ?? IntPtr.Zero;
    public static IntPtr Of(FpdfFormHandleT? h) => h?.__Instance ?? IntPtr.Zero;
}
