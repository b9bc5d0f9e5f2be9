// A stand-in for the Windows Runtime API Windows.Graphics.Imaging (SoftwareBitmap, BitmapPixelFormat,
// BitmapAlphaMode), holding only what the NorroNix app calls: a bitmap in memory that the stand-in's OcrEngine
// writes to a picture file for Tesseract.
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

/// <summary>How a pixel is laid out in memory.</summary>
public enum BitmapPixelFormat
{
    /// <summary>Four bytes a pixel: blue, green, red, alpha.</summary>
    Bgra8,
}

/// <summary>How the alpha byte relates to the colour bytes.</summary>
public enum BitmapAlphaMode
{
    /// <summary>The colour bytes are already multiplied by alpha, so each is at most the alpha.</summary>
    Premultiplied,
}

/// <summary>Pixels in memory, rows packed top to bottom with no padding.</summary>
public sealed class SoftwareBitmap : IDisposable
{
    byte[]? _pixels;

    /// <summary>A bitmap of <paramref name="width"/> by <paramref name="height"/> pixels, all zero.</summary>
    public SoftwareBitmap(BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
    {
        if (!Enum.IsDefined(format)) throw new ArgumentOutOfRangeException(nameof(format));
        if (!Enum.IsDefined(alpha)) throw new ArgumentOutOfRangeException(nameof(alpha));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        long size = 4L * width * height;
        if (size > Array.MaxLength) throw new ArgumentException("The bitmap is too large to hold in memory.");
        PixelWidth = width;
        PixelHeight = height;
        _pixels = new byte[size];
    }

    internal int PixelWidth { get; }

    internal int PixelHeight { get; }

    /// <summary>Copies the first 4 × width × height bytes of <paramref name="buffer"/> into the bitmap.
    /// A shorter buffer throws <see cref="ArgumentException"/>.</summary>
    public void CopyFromBuffer(IBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        byte[] pixels = Pixels;
        ReadOnlySpan<byte> bytes = buffer.Bytes.Span;
        if (bytes.Length < pixels.Length)
            throw new ArgumentException(
                $"The buffer holds {bytes.Length} bytes; a {PixelWidth} x {PixelHeight} Bgra8 bitmap needs {pixels.Length}.",
                nameof(buffer));
        bytes[..pixels.Length].CopyTo(pixels);
    }

    /// <summary>The pixels (Bgra8, premultiplied). Throws once the bitmap is disposed.</summary>
    internal byte[] Pixels => _pixels ?? throw new ObjectDisposedException(nameof(SoftwareBitmap));

    public void Dispose() => _pixels = null;
}
