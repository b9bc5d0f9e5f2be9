using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using System.Runtime.InteropServices;
using WinRT;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using NorroNix.Engine;

namespace NorroNix.App;

/// <summary>
/// Recognizes text in rendered raster pages with the operating system's OCR
/// engine, in a language from the user's profile.
/// </summary>
internal static class TextRecognition
{
    /// <summary>Resolution pages are rendered at for reading.</summary>
    public const int Dpi = 300;

    /// <summary>
    /// The display name of the language recognition will use, or null when
    /// no recognizer is available.
    /// </summary>
    public static string? Language
    {
        get
        {
            // Returns null where the OCR API can't load or the platform doesn't support it, not
            // letting the error escape.
            try { return OcrEngine.TryCreateFromUserProfileLanguages()?.RecognizerLanguage.DisplayName; }
            catch (Exception error) when (error is TypeLoadException or COMException
                or PlatformNotSupportedException)
            { return null; }
        }
    }

    /// <summary>The largest page the engine reads, in pixels on either side.</summary>
    public static int MaxSide => (int)OcrEngine.MaxImageDimension;

    /// <summary>
    /// The words on a page, each with its bounds as fractions of the page,
    /// or null when no recognizer is available or the page is larger than
    /// <see cref="MaxSide"/>.
    /// </summary>
    public static async Task<IReadOnlyList<OcrWord>?> RecognizeAsync(RenderedPage page)
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        // Pages larger than the engine's limit on either side are skipped, not scaled down.
        if (engine is null || page.Width > MaxSide || page.Height > MaxSide)
            return null;
        using var bitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8,
            page.Width, page.Height, BitmapAlphaMode.Premultiplied);
        // The pixels must be Bgra8 and exactly Width times Height in size, as the bitmap was
        // created.
        bitmap.CopyFromBuffer(page.Pixels.AsBuffer());
        var result = await engine.RecognizeAsync(bitmap);
        var words = new List<OcrWord>();
        foreach (var line in result.Lines)
        {
            foreach (var recognized in line.Words)
            {
                var r = recognized.BoundingRect;
                // Pixel rectangles become page fractions clamped to 0..1. At 300 dpi on a
                // 2550-pixel-wide page, x 1275 becomes 0.5.
                words.Add(new(recognized.Text, new(
                    Math.Clamp(r.X / page.Width, 0, 1),
                    Math.Clamp(r.Y / page.Height, 0, 1),
                    Math.Clamp((r.X + r.Width) / page.Width, 0, 1),
                    Math.Clamp((r.Y + r.Height) / page.Height, 0, 1))));
            }
        }
        return words;
    }
}
