namespace NorroNix.Engine;

/// <summary>
/// A page (or picture) as pixels: <paramref name="Width"/> by <paramref name="Height"/> BGRA
/// pixels, four bytes each, rows <paramref name="Stride"/> bytes apart in <paramref name="Pixels"/>.
/// </summary>
/// <param name="PageIndex">The page it was drawn from; 0 for a picture that isn't a page.</param>
public sealed record RenderedPage(int PageIndex, int Width, int Height, int Stride, byte[] Pixels);
