using System.Globalization;

using PDFiumCore;

namespace NorroNix.Engine;

public sealed partial class PdfDocument : IDisposable
{
    // a page's paragraphs in reading order, with the pieces and paragraphs they were built from
    private (List<PageParagraph> Page, List<PieceInfo> Pieces, List<Paragraph> Paragraphs) ReadBlocks(
        FpdfPageT page, FpdfTextpageT textPage, int pageIndex, (double W, double H) shown)
    {
        var (pieces, rules) = ReadPieces(page, textPage);
        var byIndex = pieces.ToDictionary(p => p.Piece.Index);
        var groups = new List<Paragraph>();
        foreach (var marked in pieces.Where(p => p.Mark is not null).GroupBy(p => p.Mark!.Id))
        {
            // NorroNix never splits a paragraph apart, so the pieces still carry their own
            // old line numbers: grouping on them restores each line's true contents — an old
            // layout can have been broken differently from this reader's — and the line end
            // in the mark settles which lines end a paragraph rather than wrap into another.
            var lines = marked.GroupBy(p => p.Mark!.Line).OrderBy(g => g.Key).ToList();
            var grouped = lines.Select(g => new TextLine(g.Select(p => p.Piece).OrderBy(p => p.Left).ToList())).ToList();
            groups.Add(new Paragraph(grouped, marked.First().Mark, lines.Select(g => g.First().Mark!.End).ToList()));
        }
        var unmarked = pieces.Where(p => p.Mark is null).Select(p => p.Piece).ToList();
        groups.AddRange(TextLayout.GroupParagraphs(TextLayout.GroupLines(unmarked), rules)
            .Select(lines => new Paragraph(lines, null, null)));
        // PDF y grows upward, so the highest first baseline comes first; ties fall back to the
        // leftmost start.
        groups = groups.OrderByDescending(p => p.Lines[0].Baseline).ThenBy(p => p.Lines[0].Left).ToList();
        var output = new List<PageParagraph>(groups.Count);
        double pageHeight = RawSize(page).Height;
        foreach (var (lines, mark, breaks) in groups)
        {
            // Pieces return in content-stream order, not line order, so every later pass sees them
            // as the page draws them.
            var parts = lines.SelectMany(l => l.Pieces).Select(p => byIndex[p.Index]).OrderBy(p => p.Piece.Index).ToList();
            var text = TextLayout.JoinParagraph(lines, breaks);
            var dominant = Dominant(parts);
            var (left, bottom, right, top) = (
                parts.Min(i => i.Box.Left), parts.Min(i => i.Box.Bottom),
                parts.Max(i => i.Box.Right), parts.Max(i => i.Box.Top));
            // in a marked paragraph, pieces set in a fallback font don't count as
            // mixed styling
            var styled = mark is null ? parts : parts.Where(i => !FallbackFonts.IsFallbackName(i.Piece.Font)).ToList();
            // Mixed styling means more than one font, or a size more than 10% off the dominant
            // one; with a 10-point dominant, 11.5 counts and 10.9 does not.
            var varied = styled.Select(i => i.Piece.Font).Distinct().Count() > 1
                || styled.Any(i => Math.Abs(i.Piece.Size - dominant.Piece.Size) > 0.1 * dominant.Piece.Size);
            output.Add(new PageParagraph(pageIndex, text,
                ToDisplay(page, shown, left, bottom, right, top),
                dominant.Piece.Font, Math.Round(dominant.Piece.Size, 1), dominant.Color, mark?.Layout.Align ?? Alignment(lines),
                lines.Count, varied, WhyNotEditable(parts, text))
                { Objects = parts.Select(i => i.Piece.Index).ToList(), Id = mark?.Id, PageHeight = pageHeight });
        }
        return (output, pieces, groups);
    }

    private (List<PieceInfo> Pieces, List<Rule> Rules) ReadPieces(FpdfPageT page, FpdfTextpageT textPage)
    {
        const int TextObject = 1;
        const int PathObject = 2;
        const int InvisibleText = 3;

        var pieces = new List<PieceInfo>();
        var rules = new List<Rule>();
        // a page image can run to tens of thousands of objects, and no page a person
        // can edit holds anywhere near that
        int objectCount = Math.Min(fpdf_edit.FPDFPageCountObjects(page), MaxPageObjects);
        for (int i = 0; i < objectCount; i++)
        {
            var obj = fpdf_edit.FPDFPageGetObject(page, i);
            if (obj is null || obj.__Instance == IntPtr.Zero) continue;
            float left = 0, bottom = 0, right = 0, top = 0;
            if (fpdf_edit.FPDFPageObjGetBounds(obj, ref left, ref bottom, ref right, ref top) == 0) continue;
            var type = fpdf_edit.FPDFPageObjGetType(obj);
            if (type == PathObject)
            {
                // A path wider than 6 and under 2.5 tall is a thin stroke, taken as one rule at
                // its middle.
                if (right - left > 6 && top - bottom < 2.5)
                    rules.Add(new Rule(left, right, (top + bottom) / 2));
                else if (right - left > 6 && top - bottom >= 2.5)
                {
                    // a closed path round a run of text is a box or page frame, not a
                    // rule: its edges are rules, and an underline the stroke beneath it
                    rules.Add(new Rule(left, right, top)); rules.Add(new Rule(left, right, bottom));
                }
                continue;
            }
            if (type != TextObject) continue;
            int renderMode = (int)fpdf_edit.FPDFTextObjGetTextRenderMode(obj);
            if (renderMode == InvisibleText) continue;
            var text = ReadWide(s => fpdf_edit.FPDFTextObjGetText(obj, textPage, s, s is null ? 0U : (uint)s.Length));
            if (text.Length == 0) continue;
            float size = 0;
            if (fpdf_edit.FPDFTextObjGetFontSize(obj, ref size) == 0 || size <= 0) continue;
            var matrix = new FS_MATRIX_();
            if (fpdf_edit.FPDFPageObjGetMatrix(obj, matrix) == 0) continue;
            var font = fpdf_edit.FPDFTextObjGetFont(obj);
            var family = (font is null || font.__Instance == IntPtr.Zero) ? "" : FontName(font);
            uint red = 0, green = 0, blue = 0, alpha = 255;
            fpdf_edit.FPDFPageObjGetFillColor(obj, ref red, ref green, ref blue, ref alpha);
            // Upright means no rotation or skew beyond 1% of the scale; a flipped or turned object
            // fails and later blocks editing through WhyNotEditable.
            bool upright = matrix.A > 0 && matrix.D > 0
                && Math.Abs(matrix.B) <= 0.01 * matrix.A && Math.Abs(matrix.C) <= 0.01 * matrix.D;
            // For an upright object the vertical scale is D alone; otherwise the length of the (C,
            // D) column gives the scale along the glyphs' up direction, so a 2x-scaled 10-point
            // run counts as 20 points.
            double scale = upright ? matrix.D : Math.Sqrt(matrix.C * matrix.C + matrix.D * matrix.D);
            pieces.Add(new PieceInfo(
                new TextPiece(i, text, left, right, matrix.F, size * scale, family),
                obj, matrix.A, matrix.B, matrix.C, matrix.D, size,
                new InkColor((byte)Math.Min(red, 255u), (byte)Math.Min(green, 255u), (byte)Math.Min(blue, 255u)), alpha,
                renderMode, upright, (left, bottom, right, top),
                ReadMark(obj)));
        }
        return (pieces, rules);
    }

    // NorroNix's own mark on a text object: paragraph id, line, line end and layout in
    // hundredths of a point; a mark with a missing or out-of-range value counts as none
    private static ParagraphMark? ReadMark(FpdfPageobjectT obj)
    {
        // Marks are capped at 32, so an object carrying an unbounded run of marks is
        // never scanned in full.
        for (int i = 0, n = Math.Min(fpdf_edit.FPDFPageObjCountMarks(obj), 32); i < n; i++)
        {
            var mark = fpdf_edit.FPDFPageObjGetMark(obj, (ulong)i);
            if (mark is null || mark.__Instance == IntPtr.Zero || MarkNameOf(mark) != MarkName) continue;
            int id, line, end, first, other, right, gap, alignment;
            // Any missing value or a line, end or alignment out of range drops the whole mark, so
            // the paragraph is regrouped from its geometry instead.
            if (!Number(out id, "Id") || !Number(out line, "Line") || !Number(out end, "End")
                || !Number(out first, "First") || !Number(out other, "Other") || !Number(out right, "Right")
                || !Number(out gap, "Gap") || !Number(out alignment, "Align")
                || line < 0 || line > 10_000 || end < 0 || end > 2 || alignment < 0 || alignment > 2) return null;
            return new ParagraphMark(id, line, (LineEnd)end,
                new Geometry(first / 100.0, other / 100.0, right / 100.0, gap / 100.0, (TextAlign)alignment));

            bool Number(out int value, string key)
            {
                value = 0;
                return fpdf_edit.FPDFPageObjMarkGetParamIntValue(mark, key, ref value) != 0;
            }
        }
        return null;
    }

    private static string MarkNameOf(FpdfPageobjectmarkT mark)
    {
        // ask for the size first, then fetch; a name longer than 512 bytes isn't ours
        ushort first = 0;
        ulong size = 0;
        // The size is in bytes of UTF-16 including the terminator, so under 2 can't hold a name; a
        // failed call also yields an empty name.
        if (fpdf_edit.FPDFPageObjMarkGetName(mark, ref first, 0, ref size) == 0 || size is < 2 or > 512) return "";
        var buffer = new ushort[size / 2];
        fpdf_edit.FPDFPageObjMarkGetName(mark, ref buffer[0], size, ref size);
        return new string(buffer.TakeWhile(c => c != 0).Select(c => (char)c).ToArray());
    }

    private static void WriteMark(FpdfDocumentT document, FpdfPageobjectT obj,
        int id, int line, LineEnd end, Geometry layout)
    {
        // Clamping to a million points keeps the scaled value inside int range before the cast.
        static int Hundredths(double points) => (int)Math.Round(Math.Clamp(points, -1e6, 1e6) * 100);

        // The mark is added before its values, and a failed add leaves the object unmarked rather
        // than with a partial mark.
        var mark = fpdf_edit.FPDFPageObjAddMark(obj, MarkName);
        if (mark is null || mark.__Instance == IntPtr.Zero) return;
        fpdf_edit.FPDFPageObjMarkSetIntParam(document, obj, mark, "Id", id);
        fpdf_edit.FPDFPageObjMarkSetIntParam(document, obj, mark, "Line", line);
        fpdf_edit.FPDFPageObjMarkSetIntParam(document, obj, mark, "End", (int)end);
        fpdf_edit.FPDFPageObjMarkSetIntParam(document, obj, mark, "First", Hundredths(layout.First));
        fpdf_edit.FPDFPageObjMarkSetIntParam(document, obj, mark, "Other", Hundredths(layout.Other));
        fpdf_edit.FPDFPageObjMarkSetIntParam(document, obj, mark, "Right", Hundredths(layout.Right));
        fpdf_edit.FPDFPageObjMarkSetIntParam(document, obj, mark, "Gap", Hundredths(layout.Gap));
        fpdf_edit.FPDFPageObjMarkSetIntParam(document, obj, mark, "Align", (int)layout.Align);
    }

    // the layout stored in the paragraph's mark if it fits the page, else one inferred
    // from its lines, or for a single line from its place on the page; a page with no
    // box is taken as Letter width
    private static Geometry LayoutFor(
        FpdfPageT page, Paragraph paragraph, IReadOnlyList<PieceInfo> others, double size)
    {
        float cropLeft = 0, cropBottom = 0, cropRight = 0, cropTop = 0;
        if (fpdf_transformpage.FPDFPageGetCropBox(page, ref cropLeft, ref cropBottom, ref cropRight, ref cropTop) == 0
            && fpdf_transformpage.FPDFPageGetMediaBox(page, ref cropLeft, ref cropBottom, ref cropRight, ref cropTop) == 0)
        {
            // Without a crop or media box the width is taken as 612 points, the width of Letter.
            cropRight = 612f;
            cropLeft = 0;
        }

        var stored = paragraph.Mark?.Layout;
        // A stored layout is used only if its indents sit within a point of the crop box, its
        // right edge lies beyond both indents and its line gap is 0.5 to 5 times the size; for
        // 12-point text the gap must be 6 to 60.
        if (stored is not null && stored.First >= cropLeft - 1 && stored.Other >= cropLeft - 1
            && stored.Right <= cropRight + 1 && stored.Right > Math.Max(stored.First, stored.Other)
            && stored.Gap >= 0.5 * size && stored.Gap <= 5 * size)
            return stored;

        var lines = paragraph.Lines;
        if (lines.Count > 1)
        {
            // The gap is the mean baseline step: three lines at baselines 700, 686 and 672 give
            // (700 - 672) / 2 = 14.
            double gap = (lines[0].Baseline - lines[^1].Baseline) / (lines.Count - 1);
            // a centered paragraph takes its leftmost line as both indents — its ragged
            // first and second lines would otherwise read as deliberate indents
            var inferred = Alignment(lines);
            return inferred == TextAlign.Center
                ? new Geometry(lines.Min(l => l.Left), lines.Min(l => l.Left), lines.Max(l => l.Right), gap, inferred)
                : new Geometry(lines[0].Left, lines[1].Left, lines.Max(l => l.Right), gap, inferred);
        }
        var line = lines[0];
        double width = cropRight - cropLeft;
        // A single line's side margin is its distance from the crop edge, held between 18 and 72
        // points, so text at 100 on a box starting at 0 gets 72.
        double indent = Math.Max(18, Math.Min(line.Left - cropLeft, 72));
        double middle = (line.Left + line.Right) / 2;
        // Another piece on the same baseline to the right stops this paragraph's right edge half a
        // size short of it, so a widened single line can't run into a neighbouring column.
        double next = others
            .Where(o => Math.Abs(o.Piece.Baseline - line.Baseline) < size && o.Piece.Left >= line.Right - 0.5)
            .Select(o => o.Piece.Left - 0.5 * size).DefaultIfEmpty(cropRight - indent).Min();
        // The right edge never falls short of the line's own end, even when a neighbour or margin
        // would put it further left.
        double right = Math.Max(line.Right, Math.Min(cropRight - indent, next));
        // A line counts as centered when its middle sits within 3% of the page middle and it
        // starts more than 20% in; on a 612-wide page that is within 18.36 of 306 and left of more
        // than 122.4.
        if (Math.Abs(middle - (cropLeft + cropRight) / 2) < 0.03 * width && line.Left - cropLeft > 0.2 * width)
        {
            // The centered box keeps 36 points off the nearer edge but never shrinks below the
            // line's own width.
            double half = Math.Max((line.Right - line.Left) / 2, Math.Min(middle - cropLeft - 36, cropRight - 36 - middle));
            return new Geometry(middle - half, middle - half, middle + half, 1.2 * size, TextAlign.Center);
        }
        // A line that starts past the page middle and ends within the last quarter reads as right
        // aligned; its box starts at the line start or the mirrored right margin, whichever lies
        // further left.
        if (line.Left - cropLeft > 0.5 * width && cropRight - line.Right < 0.25 * width)
        {
            double start = Math.Min(line.Left, cropLeft + cropRight - line.Right);
            return new Geometry(start, start, line.Right, 1.2 * size, TextAlign.Right);
        }
        return new Geometry(line.Left, line.Left, right, 1.2 * size, TextAlign.Left);
    }

    // the font and size that carry the most characters
    private static PieceInfo Dominant(IReadOnlyList<PieceInfo> infos) => infos
        .GroupBy(i => (i.Piece.Font, Size: Math.Round(i.Piece.Size, 1)))
        .MaxBy(g => g.Sum(i => i.Piece.Text.Length))!
        .First();

    private static TextAlign Alignment(IReadOnlyList<TextLine> lines)
    {
        // Spread is only called with three or more lines, so skipping the first never leaves it
        // empty.
        double Spread(Func<TextLine, double> edge) => lines.Skip(1).Max(edge) - lines.Skip(1).Min(edge);
        if (lines.Count < 2) return TextAlign.Left;
        double size = lines[0].Size;
        // Two lines are tested against each other directly; with three or more the first line is
        // left out, so a first-line indent doesn't stop a paragraph reading as left aligned.
        if (lines.Count == 2 ? Math.Abs(lines[0].Left - lines[1].Left) < 0.5 * size
                             : Spread(l => l.Left) < 0.5 * size) return TextAlign.Left;
        if (lines.Max(l => l.Right) - lines.Min(l => l.Right) < 0.5 * size) return TextAlign.Right;
        if (lines.Max(l => (l.Left + l.Right) / 2) - lines.Min(l => (l.Left + l.Right) / 2) < 0.5 * size)
            return TextAlign.Center;
        return TextAlign.Left;
    }

    private static string? WhyNotEditable(IReadOnlyList<PieceInfo> infos, string text)
    {
        if (infos.Any(i => !i.Upright))
            return "This text is turned or slanted on the page. NorroNix can't edit turned text yet.";
        var visible = text.Where(c => !char.IsWhiteSpace(c)).ToList();
        // A replacement character, control or private-use character means the font's text mapping
        // gave no real letter.
        int unreadable = visible.Count(c => c == '\uFFFD' || char.IsControl(c)
            || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.PrivateUse);
        if (visible.Count == 0 || unreadable > 0)
            return "NorroNix can't read the letters in this text, so it can't change it safely.";
        // NorroNix never reorders glyphs, so any Arabic or Hebrew letter marks a line a
        // person wrote right to left; joining such a paragraph front to back would
        // reverse it and mirror the punctuation
        if (text.Any(c => c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFE'))
            return "This text runs right to left. NorroNix can't edit right-to-left text yet.";
        // An empty font name comes from an object whose font handle could not be read.
        if (infos.Any(i => i.Piece.Font.Length == 0))
            return "NorroNix can't tell which font this text uses, so it can't edit it safely.";
        return null;
    }
}
