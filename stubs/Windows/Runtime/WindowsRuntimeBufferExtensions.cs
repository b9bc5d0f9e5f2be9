// A stand-in for the Windows Runtime API System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions:
// AsBuffer, which the NorroNix app uses to hand a page's pixels to the stand-in's SoftwareBitmap (read by Tesseract).
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime;

/// <summary>Byte arrays as Windows Runtime buffers.</summary>
public static class WindowsRuntimeBufferExtensions
{
    /// <summary>A buffer over <paramref name="source"/> itself, not a copy.</summary>
    public static IBuffer AsBuffer(this byte[] source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new ArrayBuffer(source);
    }
}
