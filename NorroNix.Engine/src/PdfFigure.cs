namespace NorroNix.Engine;

/// <summary>A picture in a tagged PDF, and where it lies on its page.</summary>
public sealed record PdfFigure(int Element, int PageIndex, PageRect Bounds, string Description);
