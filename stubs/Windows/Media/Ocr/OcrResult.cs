// A stand-in for the Windows Runtime API Windows.Media.Ocr (OcrResult, OcrLine, OcrWord): what the stand-in's
// OcrEngine makes of Tesseract's TSV output, holding only what the NorroNix app reads.
using Windows.Foundation;

namespace Windows.Media.Ocr;

/// <summary>The text found in a bitmap, line by line.</summary>
public sealed class OcrResult
{
    internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

    /// <summary>The lines, in reading order.</summary>
    public IReadOnlyList<OcrLine> Lines { get; }
}

/// <summary>One line of text.</summary>
public sealed class OcrLine
{
    internal OcrLine(IReadOnlyList<OcrWord> words) => Words = words;

    /// <summary>The line's words, in reading order.</summary>
    public IReadOnlyList<OcrWord> Words { get; }
}

/// <summary>One word and where it is.</summary>
public sealed class OcrWord
{
    internal OcrWord(string text, Rect boundingRect)
    {
        Text = text;
        BoundingRect = boundingRect;
    }

    public string Text { get; }

    /// <summary>The word's box in the bitmap's pixels.</summary>
    public Rect BoundingRect { get; }
}
