using System.Runtime.CompilerServices;
using System.Text;

namespace NorroNix.Engine.Compare;

// ----------------------------------------------------------------------------
// The comparison itself: pair the pages, align the words, group the changes.
// ----------------------------------------------------------------------------
/// <summary>What kind of change one section of a comparison is.</summary>
public enum ChangeKind
{
    Added, Removed, Reworded, LooksDifferent, PageAdded, PageRemoved
}

/// <summary>
/// Compares an older and a newer version of a document. The words of both are lined up as one
/// run each (<see cref="Diff"/>), so text that only moved — to another line or page — is no
/// change; the pages are paired by the words they share; then the words inserted, deleted and
/// replaced are grouped into changes, words kept but set in another size, weight or colour are
/// marked as looking different, and what else is drawn on each pair of pages (pictures, drawings,
/// signatures, layout) is compared as it looks. Pages with no partner were added or removed.
/// </summary>
public static class Comparer
{
    /// <summary>The most changes listed; past it the result says there were too many.</summary>
    public const int MaxChanges = 2000;

    /// <summary>The width pages are drawn at to compare how they look, in pixels.</summary>
    private const int RenderWidth = 800;

    /// <summary>The side of the squares the drawn pages are compared in, in pixels.</summary>
    private const int Cell = 10;

    /// <summary>Page pairs beyond this many (old pages times new) are paired in order instead.</summary>
    private const long MaxPairingCells = 4_000_000;

    /// <summary>How many words of a page stand for it when it was added or removed.</summary>
    private const int PageSampleWords = 12;

    /// <summary>One word on a page: its text, its page and its box as the page is shown.</summary>
    private sealed record Word(string Text, int Page, PageRect Box);

    /// <summary>
    /// The differences between <paramref name="older"/> and <paramref name="newer"/>, placed on the
    /// newer's pages (and the older's), in page order. <paramref name="progress"/> hears the
    /// fraction done, 0 to 1; cancelling throws <see cref="OperationCanceledException"/>. Null when
    /// either document is closed while the comparison runs.
    /// </summary>
    public static CompareResult? Compare(PdfDocument older, PdfDocument newer, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(older);
        ArgumentNullException.ThrowIfNull(newer);
        try
        {
            return Run(older, newer, progress, cancel);
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
    }

    private static CompareResult Run(PdfDocument older, PdfDocument newer, IProgress<double>? progress, CancellationToken cancel)
    {
        int oldPages = older.PageCount, newPages = newer.PageCount;
        int totalPages = Math.Max(1, oldPages + newPages);

        // Reading the words takes the first 30%.
        var oldWords = new List<Word>();
        var newWords = new List<Word>();
        for (int i = 0; i < oldPages; i++)
        {
            cancel.ThrowIfCancellationRequested();
            oldWords.AddRange(Words(older, i));
            progress?.Report(0.3 * (i + 1) / totalPages);
        }
        for (int j = 0; j < newPages; j++)
        {
            cancel.ThrowIfCancellationRequested();
            newWords.AddRange(Words(newer, j));
            progress?.Report(0.3 * (oldPages + j + 1) / totalPages);
        }

        // Each distinct word is one token, the same number on both sides.
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        int Id(Word w) => ids.TryGetValue(w.Text, out var id) ? id : ids[w.Text] = ids.Count;
        var a = oldWords.Select(Id).ToArray();
        var b = newWords.Select(Id).ToArray();
        cancel.ThrowIfCancellationRequested();
        var script = Diff.Script(a, b);
        progress?.Report(0.4);
        cancel.ThrowIfCancellationRequested();

        var changes = new List<CompareChange>();
        var renders = new Renders(older, newer);
        bool wordByWord = script is not null;
        int[] oldToNew, newToOld;
        if (script is not null)
        {
            // Kept words link an old page to a new one; the pages are paired in order by them.
            var links = new Dictionary<(int Old, int New), int>();
            int ai = 0, bj = 0;
            foreach (var op in script)
            {
                if (op == DiffOp.Keep)
                {
                    var key = (oldWords[ai].Page, newWords[bj].Page);
                    links[key] = links.GetValueOrDefault(key) + 1;
                }
                if (op != DiffOp.InsertB) ai++;
                if (op != DiffOp.DeleteA) bj++;
            }
            (oldToNew, newToOld) = PairPages(oldPages, newPages, links);
            WordChanges(script, oldWords, newWords, oldToNew, newToOld, renders, changes, cancel);
        }
        else
        {
            // Too different to line up word by word: the pages are paired in order.
            (oldToNew, newToOld) = PairPages(oldPages, newPages, null);
        }

        // Pages without a partner were added or removed.
        for (int j = 0; j < newPages; j++)
            if (newToOld[j] < 0)
                changes.Add(new CompareChange(ChangeKind.PageAdded, j, [new PageRect(0, 0, 1, 1)],
                    Nearest(newToOld, j, oldPages), [], "", Sample(newWords, j)));
        for (int i = 0; i < oldPages; i++)
            if (oldToNew[i] < 0)
                changes.Add(new CompareChange(ChangeKind.PageRemoved, Nearest(oldToNew, i, newPages), [],
                    i, [new PageRect(0, 0, 1, 1)], Sample(oldWords, i), ""));

        // How each pair of pages looks, away from the words (the last 60%); when the words
        // couldn't be lined up, the whole page.
        var oldByPage = oldWords.ToLookup(w => w.Page);
        var newByPage = newWords.ToLookup(w => w.Page);
        for (int j = 0; j < newPages; j++)
        {
            cancel.ThrowIfCancellationRequested();
            if (newToOld[j] is int i and >= 0)
            {
                IEnumerable<PageRect> masked = wordByWord ? oldByPage[i].Concat(newByPage[j]).Select(w => w.Box) : [];
                foreach (var area in LooksDifferent(renders.Old(i), renders.New(j), masked))
                    changes.Add(new CompareChange(ChangeKind.LooksDifferent, j, [area], i, [area], "", ""));
            }
            progress?.Report(0.4 + 0.6 * (j + 1) / Math.Max(1, newPages));
        }

        var ordered = changes
            .OrderBy(c => c.NewPage)
            .ThenBy(c => c.NewRects.Count > 0 ? c.NewRects[0].Top : c.OldRects.Count > 0 ? c.OldRects[0].Top : 0)
            .ThenBy(c => c.NewRects.Count > 0 ? c.NewRects[0].Left : 0)
            .ToList();
        bool tooMany = ordered.Count > MaxChanges;
        if (tooMany) ordered = ordered.Take(MaxChanges).ToList();
        progress?.Report(1);
        return new CompareResult(ordered, wordByWord, tooMany, Summary(ordered, tooMany, wordByWord));
    }

    // -------------------------------------------------------------------
    // Words
    // -------------------------------------------------------------------

    /// <summary>The page's words in reading order: runs of characters between white space, each with the box round its letters.</summary>
    private static List<Word> Words(PdfDocument document, int pageIndex)
    {
        var words = new List<Word>();
        if (document.GetPageText(pageIndex) is not { } text)
            return words;
        var current = new StringBuilder();
        PageRect? box = null;
        void Flush()
        {
            if (current.Length > 0 && box is { } b) words.Add(new Word(current.ToString(), pageIndex, b));
            current.Clear();
            box = null;
        }
        for (int i = 0; i < text.CharCount; i++)
        {
            string c = text.TextBetween(i, i);
            if (c.Length == 0 || c.All(char.IsWhiteSpace))
            {
                Flush();
                continue;
            }
            var at = text.BoxOf(i);
            // A new line starts a new word even where no space was written between.
            if (box is { } sofar && !at.IsEmpty && (at.Top >= sofar.Bottom || at.Bottom <= sofar.Top))
                Flush();
            current.Append(c);
            if (!at.IsEmpty) box = box is { } had ? had.Union(at) : at;
        }
        Flush();
        return words;
    }

    /// <summary>The first words of a page, to say which page was added or removed.</summary>
    private static string Sample(List<Word> words, int page) =>
        string.Join(' ', words.Where(w => w.Page == page).Take(PageSampleWords).Select(w => w.Text));

    /// <summary>Boxes for words in reading order, one per line they run along.</summary>
    private static List<PageRect> LineRects(IEnumerable<Word> words)
    {
        var rects = new List<PageRect>();
        foreach (var w in words)
        {
            if (rects.Count > 0 && SameLine(rects[^1], w.Box)) rects[^1] = rects[^1].Union(w.Box);
            else rects.Add(w.Box);
        }
        return rects;
    }

    private static bool SameLine(PageRect a, PageRect b) =>
        Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) >= 0.5 * Math.Min(a.Height, b.Height);

    /// <summary>A thin mark just after a word, where words were taken out or would go in.</summary>
    private static PageRect MarkAfter(Word w) => new(w.Box.Right, w.Box.Top, Math.Min(1, w.Box.Right + 0.006), w.Box.Bottom);

    /// <summary>A thin mark just before a word.</summary>
    private static PageRect MarkBefore(Word w) => new(Math.Max(0, w.Box.Left - 0.006), w.Box.Top, w.Box.Left, w.Box.Bottom);

    /// <summary>
    /// Where a gap in one version lies: between the words either side of it, when both are on the
    /// same page and line; else just after the one before, or just before the one after.
    /// </summary>
    private static (int Page, PageRect? Mark) Gap(Word? before, Word? after)
    {
        if (before is not null && after is not null && before.Page == after.Page && SameLine(before.Box, after.Box) && after.Box.Left > before.Box.Right)
            return (before.Page, new PageRect(before.Box.Right, Math.Min(before.Box.Top, after.Box.Top), after.Box.Left, Math.Max(before.Box.Bottom, after.Box.Bottom)));
        if (before is not null) return (before.Page, MarkAfter(before));
        if (after is not null) return (after.Page, MarkBefore(after));
        return (-1, null);
    }

    // -------------------------------------------------------------------
    // Pairing the pages
    // -------------------------------------------------------------------

    /// <summary>
    /// Pairs old pages with new ones in order, so the pairs share as many kept words as they can;
    /// any two pages may pair, so where the counts match every page has a partner. Without links,
    /// or with too many pages to weigh, the pages pair in order from the start.
    /// </summary>
    private static (int[] OldToNew, int[] NewToOld) PairPages(int oldPages, int newPages, Dictionary<(int Old, int New), int>? links)
    {
        var oldToNew = Enumerable.Repeat(-1, oldPages).ToArray();
        var newToOld = Enumerable.Repeat(-1, newPages).ToArray();
        if (links is null || (long)(oldPages + 1) * (newPages + 1) > MaxPairingCells)
        {
            for (int k = 0; k < Math.Min(oldPages, newPages); k++) (oldToNew[k], newToOld[k]) = (k, k);
            return (oldToNew, newToOld);
        }

        // The best total over the first i old and j new pages, a row at a time, with the step
        // taken kept for the way back: 0 pairs i-1 with j-1, 1 leaves old page i-1, 2 new page j-1.
        int width = newPages + 1;
        var step = new byte[(oldPages + 1) * width];
        var previous = new double[width];
        var row = new double[width];
        for (int j = 1; j <= newPages; j++) step[j] = 2;
        for (int i = 1; i <= oldPages; i++)
        {
            row[0] = 0;
            step[i * width] = 1;
            for (int j = 1; j <= newPages; j++)
            {
                // Pairing counts the words the two pages share, and a half for being a pair.
                double pair = previous[j - 1] + links.GetValueOrDefault((i - 1, j - 1)) + 0.5;
                double skipOld = previous[j], skipNew = row[j - 1];
                (row[j], step[i * width + j]) = pair >= skipOld && pair >= skipNew ? (pair, (byte)0)
                    : skipOld >= skipNew ? (skipOld, (byte)1) : (skipNew, (byte)2);
            }
            (previous, row) = (row, previous);
        }
        for (int i = oldPages, j = newPages; i > 0 || j > 0;)
        {
            switch (step[i * width + j])
            {
                case 0: oldToNew[i - 1] = j - 1; newToOld[j - 1] = i - 1; i--; j--; break;
                case 1: i--; break;
                default: j--; break;
            }
        }
        return (oldToNew, newToOld);
    }

    /// <summary>
    /// Where a page without a partner stands in the other version: just after the partner of the
    /// nearest page before it that has one, else at the partner of the nearest after it, else 0.
    /// </summary>
    private static int Nearest(int[] partners, int page, int otherPages)
    {
        for (int k = page - 1; k >= 0; k--)
            if (partners[k] >= 0) return Math.Max(0, Math.Min(partners[k] + 1, otherPages - 1));
        for (int k = page + 1; k < partners.Length; k++)
            if (partners[k] >= 0) return partners[k];
        return 0;
    }

    // -------------------------------------------------------------------
    // Changed words
    // -------------------------------------------------------------------

    /// <summary>
    /// Walks the edit script: each run of inserted and deleted words between kept ones becomes a
    /// change — added, removed or reworded — split by page, leaving out words on pages that were
    /// added or removed whole; and runs of kept words that look different are marked too.
    /// </summary>
    private static void WordChanges(List<DiffOp> script, List<Word> oldWords, List<Word> newWords,
        int[] oldToNew, int[] newToOld, Renders renders,
        List<CompareChange> changes, CancellationToken cancel)
    {
        int ai = 0, bj = 0;
        var deleted = new List<Word>();
        var inserted = new List<Word>();
        var restyled = new List<(Word Old, Word New)>();

        void FlushEdit()
        {
            // Words on whole pages added or removed are told by the page's own change.
            var gone = deleted.Where(w => oldToNew[w.Page] >= 0).GroupBy(w => w.Page).Select(g => g.ToList()).ToList();
            var come = inserted.Where(w => newToOld[w.Page] >= 0).GroupBy(w => w.Page).Select(g => g.ToList()).ToList();
            Word? oldBefore = ai - deleted.Count > 0 ? oldWords[ai - deleted.Count - 1] : null;
            Word? oldAfter = ai < oldWords.Count ? oldWords[ai] : null;
            Word? newBefore = bj - inserted.Count > 0 ? newWords[bj - inserted.Count - 1] : null;
            Word? newAfter = bj < newWords.Count ? newWords[bj] : null;
            for (int k = 0; k < Math.Max(gone.Count, come.Count); k++)
            {
                var was = k < gone.Count ? gone[k] : null;
                var now = k < come.Count ? come[k] : null;
                if (was is not null && now is not null)
                    changes.Add(new CompareChange(ChangeKind.Reworded, now[0].Page, LineRects(now), was[0].Page, LineRects(was), Joined(was), Joined(now)));
                else if (now is not null)
                {
                    // Added words: the old version is marked where they would go in.
                    var (page, mark) = Gap(oldBefore, oldAfter);
                    changes.Add(new CompareChange(ChangeKind.Added, now[0].Page, LineRects(now),
                        page >= 0 ? page : Math.Max(0, newToOld[now[0].Page]), mark is { } m ? [m] : [], "", Joined(now)));
                }
                else if (was is not null)
                {
                    // Removed words: the new version is marked where they were.
                    var (page, mark) = Gap(newBefore, newAfter);
                    changes.Add(new CompareChange(ChangeKind.Removed, page >= 0 ? page : Math.Max(0, oldToNew[was[0].Page]),
                        mark is { } m ? [m] : [], was[0].Page, LineRects(was), Joined(was), ""));
                }
            }
            deleted.Clear();
            inserted.Clear();
        }

        void FlushLooks()
        {
            // A run of restyled words is one change per pair of pages it lies on.
            foreach (var run in restyled.GroupBy(r => (r.Old.Page, r.New.Page)))
                changes.Add(new CompareChange(ChangeKind.LooksDifferent, run.Key.Item2, LineRects(run.Select(r => r.New)),
                    run.Key.Item1, LineRects(run.Select(r => r.Old)), Joined(run.Select(r => r.Old)), Joined(run.Select(r => r.New))));
            restyled.Clear();
        }

        int steps = 0;
        foreach (var op in script)
        {
            if (++steps % 4096 == 0) cancel.ThrowIfCancellationRequested();
            if (op == DiffOp.Keep)
            {
                if (deleted.Count > 0 || inserted.Count > 0) FlushEdit();
                var (was, now) = (oldWords[ai], newWords[bj]);
                if (LooksDifferent(was, now, renders)) restyled.Add((was, now));
                else if (restyled.Count > 0) FlushLooks();
                ai++;
                bj++;
                continue;
            }
            if (restyled.Count > 0) FlushLooks();
            if (op == DiffOp.DeleteA) deleted.Add(oldWords[ai++]);
            else inserted.Add(newWords[bj++]);
        }
        if (deleted.Count > 0 || inserted.Count > 0) FlushEdit();
        if (restyled.Count > 0) FlushLooks();
    }

    private static string Joined(IEnumerable<Word> words) => string.Join(' ', words.Select(w => w.Text));

    /// <summary>
    /// Whether the same word is set differently: in a size a fifth or more apart, or drawn in
    /// another colour, or with clearly more or less ink (bold against regular).
    /// </summary>
    private static bool LooksDifferent(Word was, Word now, Renders renders)
    {
        if (renders.OldSize(was.Page) is not { } oldSize || renders.NewSize(now.Page) is not { } newSize)
            return false;
        double oldHeight = was.Box.Height * oldSize.Height, newHeight = now.Box.Height * newSize.Height;
        if (Math.Abs(oldHeight - newHeight) > Math.Max(1, 0.2 * Math.Max(oldHeight, newHeight)))
            return true;
        if (Ink(renders.Old(was.Page), was.Box) is not { } a || Ink(renders.New(now.Page), now.Box) is not { } b)
            return false;
        // Colour: the ink's average colours more than 120 apart, summed over red, green and blue.
        double colour = Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);
        // Weight: one has a quarter more of its box darkly inked than the other, for a word of four
        // letters or more; shorter words, and the same word drawn a fraction of a pixel over,
        // vary nearly as much.
        double weight = Math.Max(a.Share, b.Share) / Math.Max(1e-9, Math.Min(a.Share, b.Share));
        return colour > 120 || (was.Text.Length >= 4 && weight > 1.25);
    }

    /// <summary>
    /// The ink inside a box of a drawn page: the share of its pixels drawn darkly (no colour above
    /// 96 of 255, which leaves out the letters' soft edges), and their average colour. Null with
    /// too few inked pixels to tell.
    /// </summary>
    private static (double Share, double R, double G, double B)? Ink(RenderedPage? page, PageRect box)
    {
        if (page is null) return null;
        int left = Math.Clamp((int)Math.Floor(box.Left * page.Width), 0, page.Width);
        int right = Math.Clamp((int)Math.Ceiling(box.Right * page.Width), 0, page.Width);
        int top = Math.Clamp((int)Math.Floor(box.Top * page.Height), 0, page.Height);
        int bottom = Math.Clamp((int)Math.Ceiling(box.Bottom * page.Height), 0, page.Height);
        long inked = 0, all = 0;
        double r = 0, g = 0, b = 0;
        for (int y = top; y < bottom; y++)
        {
            for (int x = left; x < right; x++)
            {
                int at = y * page.Stride + x * 4;
                all++;
                byte pb = page.Pixels[at], pg = page.Pixels[at + 1], pr = page.Pixels[at + 2];
                if (Math.Min(pr, Math.Min(pg, pb)) >= 96) continue;
                inked++;
                r += pr; g += pg; b += pb;
            }
        }
        return inked < 4 ? null : ((double)inked / all, r / inked, g / inked, b / inked);
    }

    // -------------------------------------------------------------------
    // How the pages look
    // -------------------------------------------------------------------

    /// <summary>
    /// The parts of a pair of drawn pages that differ, outside the words' boxes in
    /// <paramref name="masked"/>: squares of the pages with pixels that differ are gathered into
    /// areas, each given as a box in fractions of the page. Pages of different shapes differ as
    /// a whole.
    /// </summary>
    private static List<PageRect> LooksDifferent(RenderedPage? was, RenderedPage? now, IEnumerable<PageRect> masked)
    {
        const int MaxAreas = 50;
        if (was is null || now is null)
            return [];
        if (was.Width != now.Width || Math.Abs(was.Height - now.Height) > Math.Max(2, now.Height / 100))
            return [new PageRect(0, 0, 1, 1)];

        int width = now.Width, height = Math.Min(was.Height, now.Height);
        int columns = (width + Cell - 1) / Cell, rows = (height + Cell - 1) / Cell;
        var skip = new bool[columns * rows];
        // Each word's box, with a little room round it for the letters' edges, is left out.
        foreach (var box in masked)
        {
            double padX = 0.003, padY = Math.Max(0.003, 0.25 * box.Height);
            int c0 = Math.Max(0, (int)((box.Left - padX) * width) / Cell), c1 = Math.Min(columns - 1, (int)((box.Right + padX) * width) / Cell);
            int r0 = Math.Max(0, (int)((box.Top - padY) * now.Height) / Cell), r1 = Math.Min(rows - 1, (int)((box.Bottom + padY) * now.Height) / Cell);
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    skip[r * columns + c] = true;
        }

        // A square differs where at least three of its pixels differ by more than 48 in a colour.
        var differs = new bool[columns * rows];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                if (skip[r * columns + c]) continue;
                int count = 0;
                for (int y = r * Cell; y < Math.Min(height, (r + 1) * Cell) && count < 3; y++)
                {
                    for (int x = c * Cell; x < Math.Min(width, (c + 1) * Cell); x++)
                    {
                        int i = y * was.Stride + x * 4, j = y * now.Stride + x * 4;
                        if (Math.Abs(was.Pixels[i] - now.Pixels[j]) > 48 || Math.Abs(was.Pixels[i + 1] - now.Pixels[j + 1]) > 48
                            || Math.Abs(was.Pixels[i + 2] - now.Pixels[j + 2]) > 48)
                            count++;
                    }
                }
                differs[r * columns + c] = count >= 3;
            }
        }

        // Squares touching one another, corners included, make one area.
        var areas = new List<PageRect>();
        var seen = new bool[columns * rows];
        var stack = new Stack<int>();
        for (int start = 0; start < differs.Length; start++)
        {
            if (!differs[start] || seen[start]) continue;
            int minC = int.MaxValue, maxC = -1, minR = int.MaxValue, maxR = -1;
            stack.Push(start);
            seen[start] = true;
            while (stack.Count > 0)
            {
                int at = stack.Pop(), r = at / columns, c = at % columns;
                (minC, maxC, minR, maxR) = (Math.Min(minC, c), Math.Max(maxC, c), Math.Min(minR, r), Math.Max(maxR, r));
                for (int dr = -1; dr <= 1; dr++)
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        int nr = r + dr, nc = c + dc;
                        if (nr < 0 || nr >= rows || nc < 0 || nc >= columns) continue;
                        int next = nr * columns + nc;
                        if (differs[next] && !seen[next]) { seen[next] = true; stack.Push(next); }
                    }
            }
            areas.Add(new PageRect((double)minC * Cell / width, (double)minR * Cell / now.Height,
                Math.Min(1, (double)(maxC + 1) * Cell / width), Math.Min(1, (double)(maxR + 1) * Cell / now.Height)));
        }
        // A page changed all over is one change, not scores of little ones.
        return areas.Count > MaxAreas ? [areas.Aggregate((x, y) => x.Union(y))] : areas;
    }

    /// <summary>The pages of both versions as drawn, a few kept at a time since the walk goes mostly in page order.</summary>
    private sealed class Renders(PdfDocument older, PdfDocument newer)
    {
        private const int Kept = 4;
        private readonly Dictionary<int, RenderedPage?> _old = new(), _new = new();
        private readonly Queue<int> _oldOrder = new(), _newOrder = new();
        private readonly Dictionary<int, (double Width, double Height)?> _oldSizes = new(), _newSizes = new();

        /// <summary>A page's size as shown, in points, read once.</summary>
        public (double Width, double Height)? OldSize(int page) =>
            _oldSizes.TryGetValue(page, out var size) ? size : _oldSizes[page] = older.GetPageSize(page);

        public (double Width, double Height)? NewSize(int page) =>
            _newSizes.TryGetValue(page, out var size) ? size : _newSizes[page] = newer.GetPageSize(page);

        public RenderedPage? Old(int page) => Get(older, page, _old, _oldOrder);

        public RenderedPage? New(int page) => Get(newer, page, _new, _newOrder);

        private static RenderedPage? Get(PdfDocument document, int page, Dictionary<int, RenderedPage?> kept, Queue<int> order)
        {
            if (kept.TryGetValue(page, out var drawn)) return drawn;
            if (order.Count >= Kept) kept.Remove(order.Dequeue());
            drawn = document.RenderPage(page, RenderWidth);
            kept[page] = drawn;
            order.Enqueue(page);
            return drawn;
        }
    }

    // -------------------------------------------------------------------
    // The summary
    // -------------------------------------------------------------------

    private static string Summary(List<CompareChange> changes, bool tooMany, bool wordByWord)
    {
        if (changes.Count == 0)
            return wordByWord ? "No differences found: the two versions read and look the same." : "No differences found in how the pages look.";
        string Count(int n, string one, string many) => $"{n:N0} {(n == 1 ? one : many)}";
        var parts = new List<string>();
        foreach (var (kind, one, many) in new[]
        {
            (ChangeKind.Added, "addition", "additions"), (ChangeKind.Removed, "removal", "removals"),
            (ChangeKind.Reworded, "rewording", "rewordings"), (ChangeKind.LooksDifferent, "change in looks", "changes in looks"),
            (ChangeKind.PageAdded, "page added", "pages added"), (ChangeKind.PageRemoved, "page removed", "pages removed"),
        })
        {
            int n = changes.Count(c => c.Kind == kind);
            if (n > 0) parts.Add(Count(n, one, many));
        }
        return (tooMany ? "More than " : "") + Count(changes.Count, "difference", "differences") + ": " + string.Join(", ", parts) + ".";
    }
}
