// A stand-in for the Windows Runtime API Windows.Foundation.Rect: the pixel box of a word that the stand-in's
// text recognition (Tesseract) found, holding only what the NorroNix app reads.
namespace Windows.Foundation;

/// <summary>A rectangle in pixels: left, top, width and height.</summary>
public readonly struct Rect
{
    internal Rect(double x, double y, double width, double height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>The left edge.</summary>
    public double X { get; }

    /// <summary>The top edge.</summary>
    public double Y { get; }

    public double Width { get; }

    public double Height { get; }
}
