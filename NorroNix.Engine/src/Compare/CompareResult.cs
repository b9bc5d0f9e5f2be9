using System.Collections.Generic;
using System.Linq;

namespace NorroNix.Engine.Compare;

/// <summary>One difference between the two documents.</summary>
/// <param name="Kind">Kind of difference.</param>
/// <param name="NewPage">Page index in the new document.</param>
/// <param name="NewRects">Rectangles on that page.</param>
/// <param name="OldPage">Page index in the old document.</param>
/// <param name="OldRects">Rectangles on that page describing the old location.</param>
/// <param name="OldText">Affected text in the old document.</param>
/// <param name="NewText">Affected text in the new document.</param>
public sealed record CompareChange(
    ChangeKind Kind,
    int NewPage,
    IReadOnlyList<PageRect> NewRects,
    int OldPage,
    IReadOnlyList<PageRect> OldRects,
    string OldText,
    string NewText);

/// <summary>The outcome of comparing two documents.</summary>
/// <param name="Changes">Detected differences.</param>
/// <param name="WordByWord">True when the comparison matched text word by word.</param>
/// <param name="TooManyChanges">True when the change count crossed the limit.</param>
/// <param name="Summary">User-facing sentence describing the result.</param>
public sealed record CompareResult(
    IReadOnlyList<CompareChange> Changes,
    bool WordByWord,
    bool TooManyChanges,
    string Summary)
{
    /// <summary>Number of changes of one kind.</summary>
    public int Count(ChangeKind kind) => Changes.Count(c => c.Kind == kind);
}
