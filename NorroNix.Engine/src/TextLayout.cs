using System.Text;

namespace NorroNix.Engine;

/// <summary>A run of text placed on the page: its order, extent, baseline, size and font.</summary>
internal readonly record struct TextPiece(int Index, string Text, double Left, double Right, double Baseline, double Size, string Font);

/// <summary>A horizontal rule drawn on the page.</summary>
internal readonly record struct Rule(double Left, double Right, double Y);

/// <summary>
/// A laid-out text line in PDF points: where the line sits on the page and at what size,
/// built from the <see cref="Pieces"/> it joins.
/// </summary>
internal sealed class TextLine(List<TextPiece> pieces)
{
    public List<TextPiece> Pieces { get; } = pieces;
    public double Left => Pieces.Min(p => p.Left);
    public double Right => Pieces.Max(p => p.Right);
    /// <summary>
    /// Taken from the first piece; rows are built from pieces whose baselines differ by at most 0.3
    /// of a size, so the line's pieces share it only roughly.
    /// </summary>
    public double Baseline => Pieces[0].Baseline;
    public double Size => Dominant().Size;
    public string Font => Dominant().Font;
    public string Text { get; } = JoinPieces(pieces);

    /// <summary>The font/size the line is set in: the one carrying the most text.</summary>
    private TextPiece Dominant() => Pieces
        .GroupBy(p => (p.Font, Size: Math.Round(p.Size, 1)))
        .MaxBy(g => g.Sum(p => p.Text.Length))!
        .First();

    /// <summary>
    /// Pieces concatenate directly; a space is added only where the gap between two pieces is
    /// wider than 15% of the size and neither piece supplied one.
    /// </summary>
    private static string JoinPieces(List<TextPiece> pieces)
    {
        var b = new StringBuilder();
        for (var i = 0; i < pieces.Count; i++)
        {
            if (i > 0)
            {
                var gap = pieces[i].Left - pieces[i - 1].Right;
                // A space already ending the text built so far, or one leading the next piece,
                // counts as the separator, so no second space is added.
                var hasSpace = b.Length > 0 && char.IsWhiteSpace(b[^1])
                    || pieces[i].Text.Length > 0 && char.IsWhiteSpace(pieces[i].Text[0]);
                // The threshold uses the right-hand piece's size: at size 10, a gap of more than
                // 1.5 points adds a space.
                if (gap > 0.15 * pieces[i].Size && !hasSpace) b.Append(' ');
            }
            b.Append(pieces[i].Text);
        }
        // Trailing whitespace is trimmed, so a line never ends in a space; leading whitespace is
        // kept.
        return b.ToString().TrimEnd();
    }
}

/// <summary>
/// Groups positioned text into the units that carry the flow: pieces of roughly equal baseline
/// make lines, and lines on consecutive baseline steps with matching font and size make one
/// paragraph; a rule lying between two lines keeps them apart.
/// </summary>
internal static class TextLayout
{
    /// <summary>First groups into rows of equal baseline, then splits rows at column gaps.</summary>
    public static List<TextLine> GroupLines(IEnumerable<TextPiece> pieces)
    {
        var rows = new List<List<TextPiece>>();
        // Empty and zero-size pieces are dropped here, so every TextLine built below has at least
        // one piece and the Min, Max and Dominant calls never see an empty list.
        foreach (var p in pieces.Where(p => p.Text.Length > 0 && p.Size > 0)
                     .OrderByDescending(p => p.Baseline).ThenBy(p => p.Left))
        {
            var row = rows.LastOrDefault();
            // Pieces are compared with the row's first piece, not the last, so a slowly drifting
            // baseline cannot chain into one row.
            if (row != null && Math.Abs(row[0].Baseline - p.Baseline) <= 0.3 * Math.Min(row[0].Size, p.Size))
                row.Add(p);
            else rows.Add([p]);
        }
        var lines = new List<TextLine>();
        foreach (var row in rows)
        {
            var segment = new List<TextPiece>();
            foreach (var p in row.OrderBy(p => p.Left))
            {
                // A gap wider than 1.2 of the larger size of the two neighbours splits columns; at
                // size 10, a gap of more than 12 points starts a new line on the same baseline.
                var size = Math.Max(p.Size, segment.Count > 0 ? segment[^1].Size : 0);
                // The gap is measured from the rightmost edge so far, not from the last piece, so
                // overlapping pieces never open a split.
                if (segment.Count > 0 && p.Left - segment.Max(q => q.Right) > 1.2 * size)
                {
                    lines.Add(new TextLine(segment));
                    segment = [];
                }
                segment.Add(p);
            }
            if (segment.Count > 0) lines.Add(new TextLine(segment));
        }
        return lines;
    }

    /// <summary>
    /// Lines that stack into a paragraph: each lies 0.6 to 1.75 sizes below the paragraph's last
    /// line, in the same font and size, overlapping its extent by at least half, with no rule in
    /// between and no step wider than the paragraph's previous one. The nearest such paragraph
    /// wins; a line that begins a list item always starts a paragraph of its own.
    /// </summary>
    public static List<List<TextLine>> GroupParagraphs(IReadOnlyList<TextLine> lines, IReadOnlyList<Rule> rules)
    {
        var paragraphs = new List<List<TextLine>>();
        // Lines are taken top-down, so each line can only join a paragraph whose last line is
        // above it.
        foreach (var line in lines.OrderByDescending(l => l.Baseline).ThenBy(l => l.Left))
        {
            List<TextLine>? match = null;
            var closest = double.MaxValue;
            // A line that begins a list item starts a paragraph of its own.
            if (!StartsListItem(line.Text))
                foreach (var paragraph in paragraphs)
                {
                    var above = paragraph[^1];
                    var step = above.Baseline - line.Baseline;
                    var setting = Math.Max(above.Size, line.Size);
                    if (step < 0.6 * setting || step > 1.75 * setting || step >= closest ||
                        Math.Abs(above.Size - line.Size) > 0.1 * setting || above.Font != line.Font ||
                        Overlap(paragraph, line) < 0.5 ||
                        // A rule lying between the two lines belongs to neither of them: a band
                        // under a display heading closes the heading's paragraph, and a box edge
                        // closes the flow beside it — whatever the lines' sizes say.
                        rules.Any(r => r.Y < above.Baseline - 0.25 * setting &&
                                       r.Y > line.Baseline + 0.6 * setting &&
                                       r.Right > Math.Max(line.Left, above.Left) &&
                                       r.Left < Math.Min(line.Right, above.Right))) continue;
                    // Where the paragraph already has a line spacing, a clearly wider step
                    // starts a new paragraph instead.
                    if (paragraph.Count >= 2 && step > 1.3 * (paragraph[^2].Baseline - paragraph[^1].Baseline)) continue;
                    // Narrowing closest makes a later candidate qualify only with a strictly
                    // smaller step, so the nearest paragraph wins and the first one found wins a
                    // tie.
                    closest = step;
                    match = paragraph;
                }
            if (match != null) match.Add(line);
            else paragraphs.Add([line]);
        }
        return paragraphs;
    }

    /// <summary>The paragraph's common horizontal extent as a share of the narrower of the two.</summary>
    private static double Overlap(List<TextLine> paragraph, TextLine line)
    {
        var left = paragraph.Min(l => l.Left);
        var right = paragraph.Max(l => l.Right);
        var overlap = Math.Min(right, line.Right) - Math.Max(left, line.Left);
        var width = Math.Min(right - left, line.Right - line.Left);
        // A zero-width paragraph or line yields 0, which always fails the half-overlap test.
        return width > 0 ? overlap / width : 0;
    }

    /// <summary>
    /// A line that begins a list item — a bullet, a dash, or a number or letter before a period
    /// or a closing parenthesis, followed by a space.
    /// </summary>
    public static bool StartsListItem(string text)
    {
        var t = text.TrimStart();
        if (t.Length == 0) return false;
        if ("•◦▪▫‣⁃●○■□–—*".Contains(t[0]) || (t[0] == '-' && t.Length > 1 && t[1] == ' '))
            return true;
        var i = 0;
        // Up to three digits, or one letter directly followed by ')' or '.', count as a marker:
        // "12. x" and "a) x" qualify.
        while (i < t.Length && i < 3 && (char.IsDigit(t[i]) || (i == 0 && char.IsLetter(t[i]) && t.Length > 1 && t[1] is ')' or '.')))
            i++;
        // The marker must be followed by ')' or '.' and then a space, so "3.5" or "1.x" do not
        // start an item.
        return i > 0 && i < t.Length && t[i] is ')' or '.' && i + 1 < t.Length && t[i + 1] == ' ';
    }

    /// <summary>
    /// Joins a paragraph's lines the way the flow intended: if any line ended before the margin
    /// with room for the next line's first word, the lines were broken by hand and stay on their
    /// own lines; otherwise they are joined with a space, or directly after a trailing hyphen.
    /// <paramref name="ends"/>, where given, decides each line end instead.
    /// </summary>
    public static string JoinParagraph(IReadOnlyList<TextLine> lines) => JoinParagraph(lines, null);

    public static string JoinParagraph(IReadOnlyList<TextLine> lines, IReadOnlyList<LineEnd>? ends)
    {
        if (lines.Count == 0) return "";

        if (ends != null)
        {
            var joined = new StringBuilder(lines[0].Text);
            for (var i = 1; i < lines.Count; i++)
            {
                // Missing entries in ends default to a space, so a shorter list never throws.
                joined.Append((i - 1 < ends.Count ? ends[i - 1] : LineEnd.Space) switch
                {
                    LineEnd.Break => "\n",
                    LineEnd.Joined => "",
                    _ => " ",
                });
                joined.Append(lines[i].Text.TrimStart());
            }
            return joined.ToString();
        }

        // The paragraph's own longest line sets the flow's right edge.
        var margin = lines.Max(l => l.Right);
        var chars = lines.Sum(l => l.Text.Length);
        // Average glyph width over the paragraph; 200 points over 40 characters gives 5 points per
        // character.
        var charWidth = chars == 0 ? 0 : lines.Sum(l => l.Right - l.Left) / chars;
        var breaks = new bool[lines.Count];
        for (var i = 1; i < lines.Count; i++)
        {
            // A line ended by hand still had room for the next line's first word.
            var room = margin - lines[i - 1].Right;
            var firstWord = lines[i].Text.TrimStart().Split(' ', 2)[0];
            // Room must exceed the word plus one space by a quarter of the line's size: a 4-letter
            // word at 5 points needs more than 25 plus 0.25 of the size.
            breaks[i] = (firstWord.Length + 1) * charWidth < room - 0.25 * lines[i - 1].Size;
        }
        // One hand break anywhere turns every line end into a newline, not just that one.
        var broken = breaks.Any(j => j);

        var b = new StringBuilder(lines[0].Text);
        for (var i = 1; i < lines.Count; i++)
        {
            if (broken) b.Append('\n');
            else if (!b.ToString().EndsWith('-')) b.Append(' ');
            b.Append(lines[i].Text.TrimStart());
        }

        return b.ToString();
    }

    /// <summary>
    /// Greedy word wrap: the first line within <paramref name="firstWidth"/>, the rest within
    /// <paramref name="width"/>, and a word longer than a whole line taken apart across lines.
    /// </summary>
    public static List<string> Wrap(string text, double firstWidth, double width, System.Func<string, double> measure)
        => WrapWithEnds(text, firstWidth, width, measure).Select(l => l.line).ToList();

    /// <summary>
    /// <see cref="Wrap(string, double, double, System.Func{string, double})"/> keeping how each
    /// line ends: at a paragraph break, at a space, or inside a word taken apart.
    /// </summary>
    public static List<(string line, LineEnd end)> WrapWithEnds(string text, double firstWidth,
        double width, System.Func<string, double> measure)
    {
        var lines = new List<(string, LineEnd)>();
        foreach (var paragraph in text.Split('\n'))
        {
            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();
            // An empty paragraph still yields a line, so blank lines between paragraphs survive
            // wrapping.
            if (words.Length == 0) { lines.Add(("", LineEnd.Break)); continue; }
            foreach (var word in words)
            {
                // Only the very first output line gets firstWidth; later paragraphs use width.
                var limit = lines.Count == 0 ? firstWidth : width;
                var candidate = sb.Length == 0 ? word : $"{sb} {word}";
                if (measure(candidate) <= limit) { sb.Clear().Append(candidate); continue; }
                if (sb.Length > 0)
                {
                    lines.Add((sb.ToString(), LineEnd.Space));
                    sb.Clear();
                    // Once the current line is flushed, the word starts a new line, so it is
                    // measured against width.
                    limit = width;
                }
                var rest = word;
                // A single remaining character is never split further, even if it alone exceeds
                // the limit.
                while (measure(rest) > limit
                    && rest.Length > System.Globalization.StringInfo.GetNextTextElementLength(rest))
                {
                    var fit = Fit(rest, limit, measure);
                    lines.Add((rest[..fit], LineEnd.Joined));
                    rest = rest[fit..];
                    limit = width;
                }
                sb.Append(rest);
            }
            lines.Add((sb.ToString(), LineEnd.Break));
        }
        return lines;
    }

    /// <summary>The longest whole-character prefix (but at least one) measuring within limit.</summary>
    private static int Fit(string word, double limit, System.Func<string, double> measure)
    {
        var info = new System.Globalization.StringInfo(word);
        var fit = System.Globalization.StringInfo.GetNextTextElementLength(word);
        // Prefixes grow by text elements, so a surrogate pair or combining sequence is never cut.
        for (var n = 1; n <= info.LengthInTextElements; n++)
        {
            var part = info.SubstringByTextElements(0, n);
            if (measure(part) > limit) break;
            fit = part.Length;
        }
        // At least the first text element is returned even if it does not fit, so the caller's
        // loop always makes progress.
        return fit;
    }
}
