using PDFiumCore;

namespace NorroNix.Engine;

/// <summary>
/// The layout NorroNix wrote a paragraph with, in PDF points: where the first line and the
/// following lines start, where the lines end, the step from one baseline to the next, and how
/// the lines sit between the edges.
/// </summary>
internal sealed record Geometry(double First, double Other, double Right, double Gap, TextAlign Align);

/// <summary>
/// NorroNix's own mark on a text object it wrote: which paragraph (<paramref name="Id"/>), which of
/// its lines, how that line ends, and the paragraph's layout.
/// </summary>
internal sealed record ParagraphMark(int Id, int Line, LineEnd End, Geometry Layout);

/// <summary>
/// A paragraph as read from the page: its lines top to bottom, NorroNix's mark when it wrote it,
/// and, for a marked paragraph, how each line ends.
/// </summary>
internal sealed record Paragraph(List<TextLine> Lines, ParagraphMark? Mark, List<LineEnd>? Breaks);

/// <summary>
/// One text object on the page with what the editor needs of it: the piece of text it draws, its
/// handle, its matrix's scale and skew (<paramref name="A"/> to <paramref name="D"/>), the font size
/// it is set in, its fill, render mode, whether it stands upright, its bounds in page space and
/// NorroNix's mark, if any.
/// </summary>
internal sealed record PieceInfo(
    TextPiece Piece,
    FpdfPageobjectT Object,
    double A, double B, double C, double D,
    double FontSize,
    InkColor Color,
    uint Alpha,
    int RenderMode,
    bool Upright,
    (double Left, double Bottom, double Right, double Top) Box,
    ParagraphMark? Mark);

/// <summary>Takes a point inside a target box — 0 to 1 across, 0 to 1 down — to PDF page space.</summary>
internal delegate (double X, double Y) Placer(double x, double y);

/// <summary>
/// A page's visible box in PDF page space, before rotation, and its rotation in quarter turns
/// clockwise; what turns a point on the page as shown into one in page space.
/// </summary>
internal readonly record struct RawPage(double Left, double Bottom, double Width, double Height, int Rotation)
{
    /// <summary>The page as shown: width and height swap on a quarter turn.</summary>
    public (double Width, double Height) Shown => Rotation % 2 == 0 ? (Width, Height) : (Height, Width);

    /// <summary>A point on the page as shown, in points from its top-left corner, in page space.</summary>
    public (double X, double Y) ToPage(double x, double y) => Rotation switch
    {
        1 => (Left + y, Bottom + x),
        2 => (Left + Width - x, Bottom + y),
        3 => (Left + Width - y, Bottom + Height - x),
        _ => (Left + x, Bottom + Height - y),
    };
}

/// <summary>
/// The script a paragraph is written in, where it names the language outright; stored as a number
/// in the tagging marks. <see cref="Document"/> means the document's own language applies.
/// </summary>
internal enum ParagraphLang
{
    Document = 0,
    Greek = 1,
    Russian = 2,
    Hebrew = 3,
    Arabic = 4,
    Thai = 5,
    Korean = 6,
    Japanese = 7,
    Chinese = 8,
    Armenian = 9,
    Georgian = 10,
    Hindi = 11,
}

internal static class ParagraphLangs
{
    /// <summary>The BCP 47 tag for a paragraph's language, or <c>null</c> for the document's own.</summary>
    public static string? Tag(this ParagraphLang lang) => lang switch
    {
        ParagraphLang.Greek => "el",
        ParagraphLang.Russian => "ru",
        ParagraphLang.Hebrew => "he",
        ParagraphLang.Arabic => "ar",
        ParagraphLang.Thai => "th",
        ParagraphLang.Korean => "ko",
        ParagraphLang.Japanese => "ja",
        ParagraphLang.Chinese => "zh",
        ParagraphLang.Armenian => "hy",
        ParagraphLang.Georgian => "ka",
        ParagraphLang.Hindi => "hi",
        _ => null,
    };
}

internal static class PageRectExtensions
{
    extension(PageRect rect)
    {
        /// <summary>The same rectangle with its edges in order: Left not right of Right, Top not below Bottom.</summary>
        public PageRect Normalized => new(
            Math.Min(rect.Left, rect.Right), Math.Min(rect.Top, rect.Bottom),
            Math.Max(rect.Left, rect.Right), Math.Max(rect.Top, rect.Bottom));
    }
}

/// <summary>
/// What one attempt at replacing a paragraph put on the page, and what the content editor must take
/// out afterwards: the old text objects and underlines by their ordinal among the page's text and
/// path objects, the old text's box in page space (Top the lower edge), and the new paragraph's id.
/// </summary>
internal sealed class ReplacementPlan
{
    public required TextEditResult Result { get; init; }
    public int Id { get; init; }
    public IReadOnlySet<int> Ordinals { get; init; } = new HashSet<int>();
    public IReadOnlySet<int> PathOrdinals { get; init; } = new HashSet<int>();
    public (double Left, double Top, double Right, double Bottom) OldBox { get; init; }

    public static ReplacementPlan Failed(string message) => new() { Result = TextEditResult.Failure(message) };
}
