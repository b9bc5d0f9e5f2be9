namespace NorroNix.Engine;

/// <summary>A region marked for redaction but not yet burned.</summary>
public sealed record RedactionMark(int PageIndex, PageRect Box);
