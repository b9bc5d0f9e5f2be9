using System.Globalization;
using System.Text;

namespace NorroNix.Engine;

/// <summary>
/// The characters of a page, in reading order, each with the box it occupies. Selection, find and
/// form-field labels all work from this.
///
/// A character with no box carries no geometry, such as a space or a line break placed between two
/// others. It keeps the string readable.
/// </summary>
public sealed class PageText
{
    public const int MaxChars = 500000;

    internal PageText(int pageIndex, string[] chars, PageRect[] boxes)
    {
        PageIndex = pageIndex;
        _chars = chars;
        _boxes = boxes;
        Text = string.Concat(chars);

        // Searching compares runs of whitespace as one space, but find still needs a box for what it
        // returns, so a map from each normalised character back to the page-text offsets it covers.
        var normalised = new StringBuilder(chars.Length);
        var map = new List<int>(chars.Length);
        for (int i = 0; i < chars.Length; i++)
        {
            foreach (char c in chars[i])
            {
                bool ws = char.IsWhiteSpace(c);
                // A whitespace character is dropped when nothing has been written yet or the last
                // written one is already a space, so leading whitespace vanishes and each run
                // becomes one space; for example, "a", "  ", "\n", "b" gives "a b".
                if (ws && (normalised.Length == 0 || normalised[^1] == ' '))
                    continue;
                normalised.Append(ws ? ' ' : c);
                // Each normalised character records the page-character index it came from, so the
                // map stays exactly as long as the normalised string; a space left by a collapsed
                // run points at the first whitespace character of that run.
                map.Add(i);
            }
        }
        _normalized = normalised.ToString();
        _normToChar = map.ToArray();
    }

    private readonly string[] _chars;
    private readonly PageRect[] _boxes;

    public int PageIndex { get; }

    /// <summary>The page's characters as one string, to be searched and handed to the reader.</summary>
    public string Text { get; }

    public int CharCount => _chars.Length;

    /// <summary>The box of the character at this index, or an empty one where it has none.</summary>
    public PageRect BoxOf(int index) => (uint)index < _boxes.Length ? _boxes[index] : default;

    /// <summary>
    /// Every place <paramref name="query"/> occurs on the page, in order, without overlapping. Whitespace
    /// in either the page or the query is compared loosely — runs of it count as one space — since what
    /// separates two of a page's characters is a gap, not always an actual space character.
    /// </summary>
    public IReadOnlyList<TextMatch> Find(string query, bool matchCase = false)
    {
        string needle = Normalize(query);
        if (needle.Length == 0 || _normalized.Length == 0)
            return Array.Empty<TextMatch>();

        var comparison = matchCase ? CompareOptions.None : CompareOptions.IgnoreCase;
        var matches = new List<TextMatch>();

        for (int i = 0; i < _normalized.Length;)
        {
            int at = CultureInfo.InvariantCulture.CompareInfo
                .IndexOf(_normalized.AsSpan(i), needle, comparison, out int length);
            // A zero-length match would never advance i, so it ends the search rather than
            // looping.
            if (at < 0 || length <= 0)
                break;

            // The match's first and last normalised characters are mapped back to page characters,
            // so a match ending in a multi-char string covers that whole character.
            int first = _normToChar[i + at];
            int last = _normToChar[i + at + length - 1];
            matches.Add(new TextMatch(PageIndex, first, last - first + 1, RectsFor(first, last - first + 1)));
            // The search resumes after the whole match, which is what keeps matches from
            // overlapping.
            i += at + length;
        }
        return matches;
    }

    /// <summary>The index of the character nearest this point on the page — for hit-testing a cursor.</summary>
    public int CharAt(double x, double y, double maxDistance = 0.015)
    {
        int best = -1;
        double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < _boxes.Length; i++)
        {
            if (_boxes[i].IsEmpty) continue;
            double d = _boxes[i].DistanceTo(x, y);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = i;
                // A point inside a box cannot be beaten, so the scan stops; on ties the earlier
                // character wins because only a strictly smaller distance replaces it.
                if (d == 0) break;
            }
        }
        // Returns -1 when there are no boxed characters, because bestDistance stays infinite.
        return bestDistance <= maxDistance ? best : -1;
    }

    /// <summary>The text between two characters, in either direction — what a drag selects.</summary>
    public string TextBetween(int a, int b)
    {
        // Ordered would clamp to -1 on an empty page, so the empty case returns before it.
        if (_chars.Length == 0) return "";
        var (from, to) = Ordered(a, b);
        return string.Concat(_chars[from..(to + 1)]);
    }

    /// <summary>The boxes covering a character range, one per line it crosses — for drawing a selection.</summary>
    public IReadOnlyList<PageRect> RectsBetween(int a, int b)
    {
        if (_chars.Length == 0) return Array.Empty<PageRect>();
        var (from, to) = Ordered(a, b);
        return RectsFor(from, to - from + 1);
    }

    /// <summary>Every piece of text starting inside a box, in reading order — what confirming a field reads.</summary>
    internal IReadOnlyList<string> TextInside(PageRect box)
    {
        var runs = new List<string>();
        var current = new StringBuilder();
        for (int i = 0; i < _boxes.Length; i++)
        {
            var b = _boxes[i];
            bool belongs = !b.IsEmpty
                ? box.Contains((b.Left + b.Right) / 2, (b.Top + b.Bottom) / 2)
                : current.Length > 0 && !IsLineBreak(_chars[i]);
            if (belongs)
                current.Append(_chars[i]);
            else if (current.Length > 0)
            {
                runs.Add(current.ToString());
                current.Clear();
            }
        }
        if (current.Length > 0)
            runs.Add(current.ToString());
        return runs;
    }

    private (int From, int To) Ordered(int a, int b)
    {
        // Indexes outside the page are clamped to the first or last character, so a drag past
        // either end still selects up to the edge.
        int from = Math.Clamp(Math.Min(a, b), 0, _chars.Length - 1);
        int to = Math.Clamp(Math.Max(a, b), 0, _chars.Length - 1);
        return (from, to);
    }

    /// <summary>
    /// The page's characters in reading order, grouped into runs that share a line and sit close
    /// together, each trimmed and with the box it covers.
    /// </summary>
    internal IReadOnlyList<(string Text, PageRect Box)> Runs()
    {
        var runs = new List<(string Text, PageRect Box)>();
        var current = new StringBuilder();
        PageRect? box = null;
        PageRect? previous = null;
        bool lineBreak = false;

        for (int i = 0; i < _boxes.Length; i++)
        {
            var b = _boxes[i];
            if (b.IsEmpty)
            {
                // A boxless space is kept only inside a run already started; Flush trims any that
                // end up at its edges.
                if (IsLineBreak(_chars[i])) lineBreak = true;
                else if (box.HasValue && _chars[i] == " ") current.Append(' ');
                continue;
            }

            // A new run starts at a line break, on a change of line, or where the gap to the
            // previous glyph reaches 0.03.
            if (box.HasValue && previous.HasValue && !lineBreak && SameLine(previous.Value, b) && Gap(previous.Value, b) < 0.03)
            {
                box = box.Value.Union(b);
                current.Append(_chars[i]);
            }
            else
            {
                if (box.HasValue) Flush(runs, current, box.Value);
                current.Clear().Append(_chars[i]);
                box = b;
            }
            previous = b;
            // The break flag is cleared only by a boxed character, so several boxless breaks in a
            // row still count as one.
            lineBreak = false;
        }
        if (box.HasValue) Flush(runs, current, box.Value);
        return runs;
    }

    private static void Flush(List<(string Text, PageRect Box)> runs, StringBuilder current, PageRect box)
    {
        string text = current.ToString().Trim();
        if (text.Length > 0)
            runs.Add((text, box));
    }

    /// <summary>The gap between two boxes, negative where they overlap — how far apart two glyphs sit.</summary>
    private static double Gap(PageRect a, PageRect b)
        => Math.Max(Math.Max(b.Left - a.Right, a.Left - b.Right), Math.Max(b.Top - a.Bottom, a.Top - b.Bottom));

    private static bool IsLineBreak(string c) => c is "\r" or "\n" or "\r\n";

    /// <summary>
    /// The words that label a form field. A checkbox takes the run just after it on its line, else the
    /// run just before it, else the line over it. Any other field takes a short run just before it on its
    /// line, else the line over it. A label running over several lines is traced back to where it begins.
    /// </summary>
    public string? NearbyLabel(PageRect field, bool isCheckbox)
    {
        const double Tolerance = 0.2;

        // Runs lying mostly within the field itself are dropped, which keeps a field's own text
        // from being taken as its label.
        var runs = Runs().Where(r => !MostlyInside(r.Box, field) && LooksLikeLabel(r.Text)).ToList();
        double middle = (field.Top + field.Bottom) / 2;

        // The nearest run that follows the field on its line.
        string? after = runs
            .Where(r => r.Box.Top <= middle + 0.004 && r.Box.Bottom >= middle - 0.004
                     && r.Box.Left >= field.Right - 0.003 && r.Box.Left - field.Right < 0.03)
            .OrderBy(r => r.Box.Left)
            .Select(r => r.Text)
            .FirstOrDefault();
        var beside = runs
            .Where(r => r.Box.Top <= middle + 0.004 && r.Box.Bottom >= middle - 0.004
                     && r.Box.Right <= field.Left + 0.003 && field.Left - r.Box.Right < Tolerance)
            .OrderByDescending(r => r.Box.Right)
            .FirstOrDefault();
        // A run beside the field is used only when it lies within 0.06 of it and, with dot and
        // underscore leaders trimmed, is 45 characters or fewer or ends in ')' or ':'.
        bool useBeside = beside.Text is not null
            && field.Left - beside.Box.Right < 0.06 && WithoutLeaders(beside.Text) is var text
            && (text.Length <= 45 || text.EndsWith(')') || text.EndsWith(':'));
        var under = runs
            .Where(r => r.Box.Bottom <= field.Top + 0.004 && field.Top - r.Box.Bottom < 0.03
                     && r.Box.Left < field.Right && r.Box.Right > field.Left - 0.01)
            .OrderByDescending(r => r.Box.Bottom).ThenBy(r => Math.Abs(r.Box.Left - field.Left))
            .FirstOrDefault();

        // A run that begins lower-case continues a label that began on another line, so the label is
        // taken from where it starts.
        string? besideText = beside.Text is null ? null
            : StartsLowercase(beside.Text) ? StartOfLabel(beside, runs).Text : beside.Text;
        string? underText = under.Text is not null ? StartOfLabel(under, runs).Text : null;

        // A checkbox prefers text after it; other fields take the run beside them when it
        // qualifies, else the line over them.
        string? candidate = isCheckbox ? after ?? besideText ?? underText
            : useBeside ? besideText
            : underText ?? besideText;
        return candidate is null ? null : Shorten(candidate);
    }

    private static (string Text, PageRect Box) StartOfLabel((string Text, PageRect Box) line, List<(string Text, PageRect Box)> runs)
    {
        // Tracing goes up at most six lines, and it stops at a numbered start like "27. " since
        // that begins a label.
        for (int spanned = 0; spanned < 6 && !StartsNumbered(line.Text); spanned++)
        {
            var current = line;
            double lineHeight = current.Box.Height;
            bool continues = StartsLowercase(current.Text);
            var next = runs
                .Where(r => r.Box.Bottom <= current.Box.Top + lineHeight * 0.2
                         && current.Box.Top - r.Box.Bottom < lineHeight * 0.8
                         && r.Box.Left >= current.Box.Left - 0.03 && r.Box.Left <= current.Box.Left + 0.012
                         && (continues || r.Box.Right >= current.Box.Right - 0.02)
                         && r.Box != current.Box)
                .OrderByDescending(r => r.Box.Bottom)
                .FirstOrDefault();
            if (next.Text is null) break;
            line = next;
        }
        return line;
    }

    private static bool LooksLikeLabel(string text) =>
        text.Count(char.IsLetter) >= 2 && !NotLabels.Contains(text.Trim(' ', '.', ':', ',', '(', ')'));

    private static HashSet<string> NotLabels { get; } =
        new(StringComparer.OrdinalIgnoreCase) { "or", "and", "to", "of", "the", "a", "an", "if", "x" };

    private static string WithoutLeaders(string text) => text.TrimEnd(' ', '.', '…', '_');

    private static bool StartsLowercase(string text)
    {
        char first = text.TrimStart().FirstOrDefault(c => char.IsLetter(c) || c == '(');
        // A leading '(' counts as a continuation too; FirstOrDefault yields '\0' on a string with
        // no letters, which is not lower case.
        return char.IsLower(first) || first == '(';
    }

    /// <summary>
    /// Where a label begins on its own line, rather than continuing one above: one to three digits,
    /// perhaps a lower-case letter and a full stop, then a space ("27. ", "3a. ").
    /// </summary>
    private static bool StartsNumbered(string text)
    {
        int digits = 0;
        while (digits < text.Length && char.IsAsciiDigit(text[digits])) digits++;
        // Zero digits or more than three means no number, for example "1234. " fails.
        if (digits is > 3 or 0) return false;

        int i = digits;
        if (i < text.Length && char.IsAsciiLetterLower(text[i])) i++;
        if (i < text.Length && text[i] == '.') i++;
        return i < text.Length && text[i] == ' ';
    }

    private static bool MostlyInside(PageRect run, PageRect field)
    {
        double overlap = Math.Min(run.Right, field.Right) - Math.Max(run.Left, field.Left);
        double across  = Math.Min(run.Bottom, field.Bottom) - Math.Max(run.Top, field.Top);
        // Mostly inside means the overlap area is more than half of the run's own area.
        return overlap > 0 && across > 0 && overlap * across > 0.5 * run.Width * run.Height;
    }

    /// <summary>A label read off the page, tidied for display and kept to a line.</summary>
    private static string Shorten(string text)
    {
        text = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '.', ':', '—', '-');
        if (text.Length <= 90) return text;
        // The cut falls at the last space at or before index 87, so the result with its ellipsis
        // stays within 88 characters; if that space is at 40 or earlier, the text is cut at 87.
        int cut = text.LastIndexOf(' ', 87);
        return text[..(cut > 40 ? cut : 87)] + "…";
    }

    /// <summary>Boxes for the characters from <paramref name="start"/> for <paramref name="count"/>, kept to one per line.</summary>
    private List<PageRect> RectsFor(int start, int count)
    {
        var rects = new List<PageRect>();
        PageRect? run = null;
        PageRect? previous = null;
        bool lineBroke = false;

        // The upper bound on _boxes keeps a count running past the page's end from overrunning it.
        for (int i = start; i < start + count && i < _boxes.Length; i++)
        {
            var b = _boxes[i];
            if (b.IsEmpty)
            {
                lineBroke |= IsLineBreak(_chars[i]);
                continue;
            }
            if (run.HasValue && previous.HasValue && !lineBroke && SameLine(previous.Value, b))
                run = run.Value.Union(b);
            else
            {
                if (run.HasValue) rects.Add(run.Value);
                run = b;
            }
            previous = b;
            lineBroke = false;
        }
        if (run.HasValue) rects.Add(run.Value);
        return rects;
    }

    /// <summary>Two boxes on the same line, and so one rectangle for them both.</summary>
    private static bool SameLine(PageRect a, PageRect b)
    {
        // Two boxes on one line overlap across the direction the text runs in: vertically where they
        // sit side by side, horizontally where they are stacked.
        double dx = Math.Abs((b.Left + b.Right) / 2 - (a.Left + a.Right) / 2);
        double dy = Math.Abs((b.Top + b.Bottom) / 2 - (a.Top + a.Bottom) / 2);
        // Comparing centre offsets picks the axis: for boxes side by side, dy <= dx, so they must
        // overlap vertically by half the smaller height.
        return dy <= dx
            ? Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) >= 0.5 * Math.Min(a.Height, b.Height)
            : Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) >= 0.5 * Math.Min(a.Width, b.Width);
    }

    /// <summary>Trims and collapses whitespace, lower-cases nothing.</summary>
    private static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        // The trim and the check that sb is not empty keep the needle from starting or ending with
        // a space, so it lines up with the page string, which also drops leading whitespace.
        string trimmed = text.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            if (char.IsWhiteSpace(c))
            {
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The page's characters with whitespace collapsed — the string find runs over. Each run of spaces,
    /// tabs and line breaks becomes one space; <see cref="_normToChar"/> maps every character back to the
    /// page-text offsets it stands for, so a match can still be boxed.
    /// </summary>
    private readonly string _normalized;
    private readonly int[] _normToChar;
}
