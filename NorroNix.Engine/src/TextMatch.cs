namespace NorroNix.Engine;

/// <summary>
/// One occurrence of a search term on a page.
/// </summary>
public sealed record TextMatch(
    int PageIndex,
    int StartChar,
    int CharCount,
    IReadOnlyList<PageRect> Rects);
