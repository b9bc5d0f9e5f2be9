/*
 * Turns a rendered page's premultiplied BGRA pixels into JPEG bytes through Skia, either directly
 * or after reading them into an 8-bit gray bitmap; a Skia failure gives null.
 */
using NorroNix.Engine;
using SkiaSharp;

namespace NorroNix.App;

/// Encodes a rendered page as JPEG with Skia's encoder, optionally converted to 8-bit gray first.
internal static class Imaging
{
    public static byte[]? Jpeg(RenderedPage pixels, bool gray, int quality)
    {
        using var image = SKImage.FromPixelCopy(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888,
            SKAlphaType.Premul), pixels.Pixels, pixels.Stride);
        if (image == null) return null;
        if (!gray)
        {
            // Quality is clamped to 1-100, so 0 encodes at 1 and 150 at 100.
            using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100));
            return jpeg?.ToArray();
        }
        using var bmp = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Gray8, SKAlphaType.Opaque));
        using var dst = bmp.PeekPixels();
        // ReadPixels does the color-to-gray conversion into the bitmap's own pixels.
        if (!image.ReadPixels(dst)) return null;
        using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100));
        return data?.ToArray();
    }
}
