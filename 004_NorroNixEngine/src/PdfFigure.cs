namespace NorroNix.Engine;

/// <summary>A picture in a tagged PDF, and where it lies on its page.</summary>
public sealed record PdfFigure(int Element, int PageIndex, PageRect Bounds, string Description)
{
    /// <summary>The page the picture is on, from 0.</summary>
    public int Page => PageIndex;

    /// <summary>
    /// Which picture this is: its structure element's object number, which stays the same when the
    /// figures are read again after a description is saved.
    /// </summary>
    public int FigureIndex => Element;
}
