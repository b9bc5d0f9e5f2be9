using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NorroNix.Engine.Internals.Pdf;

/// <summary>
/// Printing through Windows: PDFium draws a page straight into a printer's device context with
/// FPDF_RenderPage, which only PDFium's Windows build exports. Elsewhere neither it nor gdi32
/// exists, and the call reports failure instead of throwing. Call only from inside
/// <see cref="Pdfium.Run{T}(Func{T})"/>.
/// </summary>
internal static class NativePrinting
{
    /// <summary>
    /// Draws <paramref name="page"/> (a PDFium page handle) into <paramref name="deviceContext"/>
    /// at the given device position and size, turned by <paramref name="rotate"/> quarter turns
    /// clockwise, with PDFium's render <paramref name="flags"/>. The device context's state is
    /// saved before and restored after, so the clipping and mapping PDFium sets up don't leak into
    /// the rest of the print job. False when the page couldn't be sent.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool FPDF_RenderPage(nint deviceContext, nint page, int x, int y, int width, int height,
        int rotate, int flags)
    {
        if (!OperatingSystem.IsWindows() || deviceContext == nint.Zero || page == nint.Zero) return false;
        try
        {
            int saved = SaveDC(deviceContext);
            // A zero from SaveDC means the context couldn't be used at all.
            if (saved == 0) return false;
            try
            {
                RenderPage(deviceContext, page, x, y, width, height, rotate, flags);
            }
            finally
            {
                RestoreDC(deviceContext, saved);
            }
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // A PDFium without the Windows renderer, or no gdi32: nothing is printed.
            return false;
        }
    }

    [DllImport("pdfium", EntryPoint = "FPDF_RenderPage")]
    private static extern void RenderPage(nint dc, nint page, int startX, int startY, int sizeX, int sizeY,
        int rotate, int flags);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int SaveDC(nint dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RestoreDC(nint dc, int savedDc);
}
