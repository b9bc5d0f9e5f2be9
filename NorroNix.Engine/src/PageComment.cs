namespace NorroNix.Engine;

/// <summary>
/// One comment on a page — a highlight, note, drawing, stamp and so on — as it was read, so it
/// can be listed, changed or deleted. Places are in fractions of the page as shown.
/// </summary>
/// <param name="PageIndex">The zero-based page it is on.</param>
/// <param name="Index">Its annotation index on that page when it was read.</param>
/// <param name="Subtype">PDFium's annotation subtype (FPDF_ANNOT_*).</param>
/// <param name="Rect">The comment's box.</param>
/// <param name="MarkedText">The page's words under a highlight, underline or similar; null for
/// comments that mark no words.</param>
/// <param name="Quads">The marked areas of a text markup, one box per quad; null when there are
/// none.</param>
/// <param name="Color">The comment's colour.</param>
/// <param name="Text">The note written with the comment (its Contents); empty when there is none.</param>
/// <param name="Author">Who made it (its T entry); empty when unknown.</param>
/// <param name="When">When it was last changed, or made when that isn't recorded; null when
/// neither can be read.</param>
/// <param name="Strokes">A drawing's strokes, each a run of points; null for other comments.</param>
public sealed record PageComment(
    int PageIndex,
    int Index,
    int Subtype,
    PageRect Rect,
    string? MarkedText,
    IReadOnlyList<PageRect>? Quads,
    InkColor Color,
    string Text,
    string Author,
    DateTimeOffset? When,
    IReadOnlyList<IReadOnlyList<(double X, double Y)>>? Strokes)
{
    /// <summary>What kind of mark it is; a subtype with no kind of its own is Other.</summary>
    public CommentKind Kind => PdfDocument.KindOf(Subtype) ?? CommentKind.Other;

    /// <summary>The kind in words, as a reader would name it.</summary>
    public string KindName => Kind switch
    {
        CommentKind.Highlight => "Highlight",
        CommentKind.Underline => "Underline",
        CommentKind.StrikeOut => "Strikethrough",
        CommentKind.Squiggly => "Squiggly underline",
        CommentKind.Note => "Note",
        CommentKind.TextBox => "Text box",
        CommentKind.Drawing => "Drawing",
        CommentKind.Shape => "Shape",
        CommentKind.Stamp => "Stamp",
        _ => "Comment",
    };

    /// <summary>
    /// <see cref="When"/> as a PDF date ("D:20260131123456+10'00'"); empty when it isn't known.
    /// </summary>
    public string Modified => When is { } when ? PdfDocument.PdfDate(when) : "";
}
