using System.Runtime.InteropServices;

namespace NorroNix.Engine.Internals.Pdf;

/// <summary>
/// PDFium's ink-list calls, bound directly: they take and fill arrays of FS_POINTF (two floats,
/// x then y), which are simplest passed as raw pointers. Call only from inside
/// <see cref="Pdfium.Run{T}(Func{T})"/>, like everything else that touches PDFium.
/// </summary>
internal static unsafe class NativeAnnotations
{
    private const string Library = "pdfium";

    /// <summary>Adds one stroke of <paramref name="pointCount"/> points to an ink annotation's
    /// InkList. Returns the new stroke's index, or -1 on failure.</summary>
    [DllImport(Library)]
    public static extern int FPDFAnnot_AddInkStroke(nint annot, float* points, nuint pointCount);

    /// <summary>How many strokes an ink annotation's InkList holds; 0 when it has none or isn't
    /// an ink annotation.</summary>
    [DllImport(Library)]
    public static extern CULong FPDFAnnot_GetInkListCount(nint annot);

    /// <summary>The points of stroke <paramref name="pathIndex"/>. Returns how many points the
    /// stroke has; the buffer is filled only when it holds at least that many.</summary>
    [DllImport(Library)]
    public static extern CULong FPDFAnnot_GetInkListPath(nint annot, CULong pathIndex, float* buffer, CULong length);
}
