/*
 * Encodes a rendered page's premultiplied BGRA pixels as JPEG bytes, in colour or converted to
 * one-channel grayscale first, and returns null when Skia can't wrap the pixels or the gray
 * conversion fails.
 */
using NorroNix.Engine;
using SkiaSharp;

namespace NorroNix.App;

internal static class Imaging
{
    public static byte[]? Jpeg(RenderedPage pixels, bool gray, int quality)
    {
        using var image = SKImage.FromPixelCopy(
            new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
            pixels.Pixels, pixels.Stride);
        if (image == null) return null;
        if (!gray) using (var data = image.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100)))
                return data?.ToArray();
        // Reading the colour image into this Gray8 bitmap makes Skia do the colour-to-gray
        // conversion before encoding.
        using var luma = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Gray8, SKAlphaType.Opaque));
        using (var pix = luma.PeekPixels())
            if (!image.ReadPixels(pix)) return null;
        using var grayData = luma.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100));
        return grayData?.ToArray();
    }
}
