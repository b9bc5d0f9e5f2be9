namespace NorroNix.Engine;

/// <summary>An image on a page, with where it sits and how big it is.</summary>
public sealed record PagePicture(int PageIndex, int ObjectIndex, PageRect Bounds, int PixelWidth, int PixelHeight);
