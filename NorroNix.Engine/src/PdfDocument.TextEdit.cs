using System.Globalization;
using System.Text;
using PDFiumCore;
using NorroNix.Engine.Cos;
using static PDFiumCore.fpdf_annot;
using static PDFiumCore.fpdf_text;
using static PDFiumCore.fpdfview;
namespace NorroNix.Engine;

public sealed partial class PdfDocument
{
    /// <summary>
    /// Add a stamp — a title, with an optional note below.
    ///
    /// Returns whether the stamp was added.
    /// </summary>
    /// <param name="box">The stamp itself.</param>
    /// <param name="title">Uppercased and trimmed.</param>
    /// <param name="detail">An optional short note.</param>
    /// <param name="author">The annotation's author.</param>
    public bool AddStamp(int pageIndex, PageRect box, string title, string? detail, InkColor color, string? author = null)
    {
        // A null title becomes empty and is rejected below, together with an empty box, an
        // over-long title or a note over 80 characters.
        title = (title ?? "").Trim().ToUpperInvariant();
        detail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim();
        if (box.IsEmpty || title.Length == 0 || title.Length > MaxStampTitleChars || (detail is not null && detail.Length > 80))
            return false;

        if (GetPageSize(pageIndex) is not { } size)
            return false;

        // The title and note, joined by a newline, are the annotation's contents.
        string? text = detail is null ? title : title + "\n" + detail;
        // The page's frame is read before the annotation is built, outside the page's own PDFium job.
        var raw = RawSize(pageIndex);
        AnnotBuilder build = (_, annot) =>
        {
            Placer placer(PageRect to) => PlacerFor(raw, new(0, 0, size.Width, size.Height), to.Normalized);
            // The annotation covers the stamp's box: a rounded frame just inside it (its corners
            // round on the page), the title above and the note, when there is one, on a line below.
            var place = placer(box);
            double across = Distance(place(0, 0), place(1, 0)), down = Distance(place(0, 0), place(0, 1));
            return SetRect(annot, [place(0, 0), place(1, 0), place(0, 1), place(1, 1)], 0)
                && AppendStampFrame(annot, RoundedRect(place, 0.02, 0.04, 0.98, 0.96, 0.04, 0.04 * across / Math.Max(down, 1e-6)), color)
                && AppendStampText(annot, placer, title, GetStandardFont(boldness: 1.0), color, detail is null ? box : Inside(box, 0, 0.04, 1, 0.66))
                && (detail is null || AppendStampText(annot, placer, detail, GetStandardFont(boldness: 0), color, Inside(box, 0, 0.56, 1, 0.96)));
        };

        return AddComment(pageIndex, AnnotStamp, color, text, author, build);
    }

    private static bool AppendStampFrame(FpdfAnnotationT annot, FpdfPageobjectT? frame, InkColor color)
    {
        if (frame is null) return false;
        if (fpdf_edit.FPDFPathSetDrawMode(frame, fpdf_edit.FPDF_FILLMODE_NONE, 1) == 0
            || fpdf_edit.FPDFPageObjSetStrokeColor(frame, color.R, color.G, color.B, 255) == 0
            || fpdf_edit.FPDFPageObjSetStrokeWidth(frame, 2.5f) == 0
            || fpdf_annot.FPDFAnnotAppendObject(annot, frame) == 0)
        {
            fpdf_edit.FPDFPageObjDestroy(frame);
            return false;
        }
        return true;
    }

    private bool AppendStampText(FpdfAnnotationT annot, Func<PageRect, Placer> placerFor, string text, string? font, InkColor color, PageRect box)
    {
        // The text is created at size 100 to be measured, then scaled by Fit; the size here only
        // sets the measuring scale.
        var o = FittedText(fpdf_edit.FPDFPageObjNewTextObj(_document, font!, 100f), text, color, placerFor, box);
        if (o is null)
            return false;

        // Once appended the annotation owns the object; it is destroyed here only when the append
        // fails.
        if (fpdf_annot.FPDFAnnotAppendObject(annot, o) == 0)
        {
            fpdf_edit.FPDFPageObjDestroy(o);
            return false;
        }

        return true;
    }

    /// <summary>A closed rounded-rectangle path with quarter-ellipse Bézier corners; <c>null</c> if PDFium could not create it.</summary>
    private static FpdfPageobjectT? RoundedRect(Placer place, double x0, double y0, double x1, double y1, double rx, double ry)
    {
        // 0.5523 is the usual control-point factor for approximating a quarter ellipse with one
        // cubic Bézier.
        const double k = 0.5523;
        var (sx, sy) = place(x0 + rx, y0);
        var path = fpdf_edit.FPDFPageObjCreateNewPath((float)sx, (float)sy);
        if (path is null || path.__Instance == IntPtr.Zero)
            return null;

        void Line(double x, double y)
        {
            var (px, py) = place(x, y);
            fpdf_edit.FPDFPathLineTo(path, (float)px, (float)py);
        }

        void Curve(double ax, double ay, double bx, double by, double x, double y)
        {
            var (c1x, c1y) = place(ax, ay);
            var (c2x, c2y) = place(bx, by);
            var (px, py) = place(x, y);
            fpdf_edit.FPDFPathBezierTo(path, (float)c1x, (float)c1y, (float)c2x, (float)c2y, (float)px, (float)py);
        }

        Line(x1 - rx, y0);
        Curve(x1 - rx + k * rx, y0, x1, y0 + ry - k * ry, x1, y0 + ry);
        Line(x1, y1 - ry);
        Curve(x1, y1 - ry + k * ry, x1 - rx + k * rx, y1, x1 - rx, y1);
        Line(x0 + rx, y1);
        Curve(x0 + rx - k * rx, y1, x0, y1 - ry + k * ry, x0, y1 - ry);
        Line(x0, y0 + ry);
        Curve(x0, y0 + ry - k * ry, x0 + rx - k * rx, y0, x0 + rx, y0);
        // The path is drawn from the start of the bottom edge, corner by corner, and closing it
        // joins the last curve back to the start point.
        fpdf_edit.FPDFPathClose(path);
        return path;
    }

    /// <summary>The part of <paramref name="box"/> between the fractions (x0, y0) and (x1, y1) of its size.</summary>
    private static PageRect Inside(PageRect box, double x0, double y0, double x1, double y1) =>
        new(box.Left + x0 * box.Width, box.Top + y0 * box.Height, box.Left + x1 * box.Width, box.Top + y1 * box.Height);

    private static double Distance((double x, double y) a, (double x, double y) b) =>
        Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

    /// <summary>Read a signature's reason, decoded from UTF-16.</summary>
    private static unsafe string ReadReason(FpdfSignatureT signature)
    {
        // Two-call length protocol, UTF-16 out.
        ulong needed = fpdf_signature.FPDFSignatureObjGetReason(signature, IntPtr.Zero, 0);
        // The first call only reports the size in bytes, including a two-byte UTF-16 terminator; a
        // size of two or less means an empty reason, and anything over the cap is treated as
        // unreadable rather than allocated.
        if (needed <= 2 || needed > 20000)
        {
            return "";
        }

        var bytes = new byte[needed];
        fixed (byte* b = bytes)
        {
            fpdf_signature.FPDFSignatureObjGetReason(signature, (IntPtr)b, needed);
        }

        // Drop the trailing two-byte terminator so it does not end up as a NUL character in the
        // string.
        return System.Text.Encoding.Unicode.GetString(bytes, 0, (int)needed - 2);
    }

    /// <summary>Decode a PDF date string; the <c>D:</c> prefix is optional.</summary>
    internal static DateTimeOffset? ParsePdfDate(string text)
    {
        string s = text.StartsWith("D:", StringComparison.Ordinal) ? text[2..] : text;
        int Part(int at, int fallback) =>
            s.Length >= at + 2 && int.TryParse(s.AsSpan(at, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int v)
                ? v
                : fallback;

        if (s.Length < 4 || !int.TryParse(s.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int year))
            return null;

        TimeSpan offset = TimeSpan.Zero;
        if (s.Length > 14 && (s[14] is '+' or '-'))
            offset = new TimeSpan(Part(15, 0), s.Length >= 20 ? Part(18, 0) : 0, 0) * (s[14] == '-' ? -1 : 1);

        try
        {
            // Fields missing from a short string fall back to January 1st, midnight; each is
            // clamped, but a day past the month's end (say 31 in April) still throws, and that
            // becomes null.
            return new DateTimeOffset(year, Math.Clamp(Part(4, 1), 1, 12), Math.Clamp(Part(6, 1), 1, 31), Math.Clamp(Part(8, 0), 0, 23), Math.Clamp(Part(10, 0), 0, 59), Math.Clamp(Part(12, 0), 0, 59), offset);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    // -------------------------------------------------------------------
    // The glyphs — as the renderer would draw them
    // -------------------------------------------------------------------

    public PageText GetPageText(int pageIndex)
    {
        // Text is cached per page after the first read; a page that cannot be read is not cached,
        // so it is tried again next time.
        if (_textCache.TryGetValue(pageIndex, out var cached))
            return cached;

        if (GetPageSize(pageIndex) is not { } size)
            return null;

        var text = WithPage(pageIndex, page => ReadText(page, pageIndex, size.Width, size.Height));
        if (text is not null)
            _textCache.TryAdd(pageIndex, text);

        return text;
    }

    /// <summary>All the places the query occurs, page by page.</summary>
    public IReadOnlyList<TextMatch> Find(string query, bool matchCase = false, IProgress<int>? pagesSearched = null, CancellationToken cancel = default)
    {
        var matches = new List<TextMatch>();
        for (int page = 0; page < PageCount && !cancel.IsCancellationRequested; page++)
        {
            // A page whose text cannot be read is skipped, but still counts towards progress.
            if (GetPageText(page) is { } text)
                matches.AddRange(text.Find(query, matchCase));

            // A page's text is read on first use, so progress is reported page by page.
            pagesSearched?.Report(page + 1);
        }

        return matches;
    }

    private static PageText ReadText(FpdfPageT page, int pageIndex, double shownWidth, double shownHeight)
    {
        var textPage = FPDFTextLoadPage(page);
        if (textPage is null || textPage.__Instance == IntPtr.Zero)
            return null;

        try
        {
            // The count is capped so that a huge page cannot force a huge allocation.
            int n = Math.Min(FPDFTextCountChars(textPage), PageText.MaxChars);
            if (n <= 0)
                return new PageText(pageIndex, [], []);

            // Project to device pixels on a fixed-width raster, then normalise to 0..1.
            const int w = DeviceScale;
            // The raster's height keeps the page's aspect ratio, so both axes normalise to the
            // same scale; the clamp keeps a degenerate page from producing zero or an overflowing
            // height.
            int h = (int)Math.Clamp(Math.Round(w * (shownHeight / shownWidth)), 1, 536_870_911);
            var chars = new string[n];
            var rects = new PageRect[n];
            var box = new FS_RECTF_();
            for (int i = 0; i < n; i++)
            {
                chars[i] = CharToString(FPDFTextGetUnicode(textPage, i));
                // A character with no usable box keeps its text, but its rect stays default, so
                // the chars and rects arrays stay index-aligned.
                if (FPDFTextGetLooseCharBox(textPage, i, box) == 0 || !double.IsFinite(box.Left) || !double.IsFinite(box.Right) || !double.IsFinite(box.Top) || !double.IsFinite(box.Bottom))
                    continue;

                int ax = 0, ay = 0, bx = 0, by = 0;
                // Top-left and bottom-right are projected separately and then ordered by Min/Max,
                // since rotation can swap which corner lands where.
                FPDF_PageToDevice(page, 0, 0, w, h, 0, box.Left, box.Top, ref ax, ref ay);
                FPDF_PageToDevice(page, 0, 0, w, h, 0, box.Right, box.Bottom, ref bx, ref by);
                var r = new PageRect(
                    Math.Clamp((double)Math.Min(ax, bx) / w, 0, 1),
                    Math.Clamp((double)Math.Min(ay, by) / h, 0, 1),
                    Math.Clamp((double)Math.Max(ax, bx) / w, 0, 1),
                    Math.Clamp((double)Math.Max(ay, by) / h, 0, 1));
                if (!r.IsEmpty)
                    rects[i] = r;
            }

            return new(pageIndex, chars, rects);
        }
        finally
        {
            FPDFTextClosePage(textPage);
        }
    }

    /// <summary>
    /// One character as a string; a value that is not a Unicode scalar, such as a lone
    /// surrogate, becomes U+FFFD.
    /// </summary>
    private static string CharToString(uint codePoint) =>
        Rune.TryCreate(codePoint, out var rune) ? rune.ToString() : "\uFFFD";

    // -------------------------------------------------------------------
    // Paragraphs
    // -------------------------------------------------------------------

    /// <summary>
    /// Every paragraph on the page.
    /// </summary>
    public IReadOnlyList<PageParagraph> GetParagraphs(int pageIndex)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (GetPageSize(pageIndex) is not { } shown)
            return [];

        return WithPage(pageIndex, page => WithTextPage(page, textPage => ReadBlocks(page, textPage, pageIndex, shown).Page))
            ?? [];
    }

    // -------------------------------------------------------------------
    // Replacing a paragraph
    // -------------------------------------------------------------------

    /// <summary>
    /// Draw <paramref name="newText"/> where <paramref name="block"/> was, then let
    /// the content editor take the old text's own instructions out.
    ///
    /// <para>
    /// The new letters land on top of the old glyphs and only then is the old text
    /// removed. If anything fails, the document is put back as it was.
    /// </para>
    /// </summary>
    public TextEditResult ReplaceParagraph(PageParagraph block, string newText)
    {
        const int MaxMappingIterations = 2;

        ObjectDisposedException.ThrowIf(_disposed, this);
        // Split content streams are joined first so the content editor sees one stream per page.
        JoinSplitContents();
        if (block.CannotEdit is { } cannotEditReason) return TextEditResult.Failure(cannotEditReason);
        string text = CleanEditText(newText);

        // A limit on what is attempted.
        if (text.Length > MaxEditChars)
            return TextEditResult.Failure($"That's more text than NorroNix puts in one paragraph ({MaxEditChars:N0} characters).");

        if (GetPageSize(block.PageIndex) is not { } shown)
            return TextEditResult.Failure("NorroNix couldn't read this page.");

        var used = UsedCharacters(block.FontName);
        bool wasModified = IsModified;
        // The pre-edit bytes are kept for every restore, so nothing is edited if they cannot be
        // saved.
        var before = SaveToBytes(incremental: true);
        if (before is null)
            return TextEditResult.Failure("NorroNix couldn't prepare this PDF for editing. Nothing was changed.");

        var forced = new HashSet<int>();
        int attempts = 0;
        while (true)
        {
            var (result, id) = ReplaceOnce(block, text, used, shown, forced, before, wasModified);
            // Stop on failure, on an empty paragraph (nothing to read back), or once the attempt
            // limit is reached; the last successful result stands even if some letters still read
            // wrong.
            if (!result.Succeeded || text.Length == 0 || attempts >= MaxMappingIterations)
                return result;
            // Read the paragraph back; letters that did not come out as typed are
            // forced on the next attempt.
            var got = ParagraphTextById(block.PageIndex, id) ?? "";
            var letters = WrongLetters(text, got);
            // Letters already forced and still wrong will not be fixed by another try, so only new
            // ones justify a retry.
            letters.ExceptWith(forced);
            if (letters.Count == 0)
                return result;
            forced.UnionWith(letters);
            // Each retry starts from the saved original, not from the previous attempt, so
            // replacements never stack.
            ReplaceContents(before, incremental: true);
            IsModified = wasModified;
            attempts++;
        }
    }

    private (TextEditResult result, int paragraphId) ReplaceOnce(
        PageParagraph block, string text, HashSet<int> used, (double width, double height) shown,
        IReadOnlySet<int> forced, byte[] before, bool wasModified)
    {
        ReplacementPlan plan = null!;
        bool produced = WithPage(block.PageIndex, page =>
        {
            plan = WithTextPage(page, textPage => AddReplacement(page, textPage, block, text, used, shown, forced));
            // Content is generated only after the replacement succeeded; the saved bytes below
            // must include the new objects for the ordinals in the plan to match.
            return plan?.Result is { Succeeded: true } && fpdf_edit.FPDFPageGenerateContent(page) != 0;
        });
        if (!produced || plan is null)
            return (plan?.Result is { Succeeded: false } r ? r : TextEditResult.Failure("NorroNix couldn't write the new text. Nothing was changed."), 0);

        var problem = "NorroNix couldn't take the old text out cleanly, so it didn't change anything.";
        if (SaveToBytes(incremental: true) is { } generated)
        {
            // The old objects are removed from the saved bytes by their ordinals, which refer to
            // the page as generated just above.
            var outcome = ContentEditor.Remove(generated, block.PageIndex, plan.Ordinals, plan.PathOrdinals);
            // The edited bytes are accepted only if every other text and path object survived in
            // order; otherwise the whole change is backed out.
            if (outcome.Pdf is { } edited &&
                OnlyTheseRemoved(generated, edited, block.PageIndex, plan.Ordinals, plan.PathOrdinals) &&
                ReplaceContents(edited, incremental: true))
            {
                MarkModified();
                // Links are removed only after the new contents are in place, so a failure earlier
                // leaves them untouched.
                int severed = RemoveLinksOver(block.PageIndex, plan.OldBox);
                var r = plan.Result;
                // Say so when the old text's underlining went with it.
                if (plan.PathOrdinals.Count > 0)
                    r = r with { Message = r.Message + " The old text's underlining was taken away with it." };
                if (severed > 0)
                {
                    r = r with
                    {
                        Message = r.Message + (severed == 1
                            ? " The link on the old words was removed, because the words it was on have changed."
                            : $" The {severed} links on the old words were removed, because the words they were on have changed.")
                    };
                }
                return (r, plan.Id);
            }

            problem = outcome.Problem ?? problem;
        }

        // Back out the whole change.
        ReplaceContents(before, incremental: true);
        IsModified = wasModified;
        return (TextEditResult.Failure(problem + " Nothing was changed."), 0);
    }

    /// <summary>The current text of the paragraph with the given id on a page, or <c>null</c>
    /// if the page can't be read.</summary>
    private string? ParagraphTextById(int pageIndex, int id)
    {
        if (GetPageSize(pageIndex) is not { } shown)
            return null;

        return WithPage(pageIndex, page => WithTextPage(page, textPage =>
            InPageSpace(page, shown, () => ReadBlocks(page, textPage, pageIndex, shown).Page.FirstOrDefault(b => b.Id == id)?.Text)));
    }

    /// <summary>
    /// The letters of <paramref name="wanted"/> that did not read back as typed,
    /// whitespace ignored. When the two differ in length, every letter counts.
    /// </summary>
    private static HashSet<int> WrongLetters(string wanted, string got)
    {
        string w = string.Concat(wanted.Where(c => !char.IsWhiteSpace(c)));
        string g = string.Concat(got.Where(c => !char.IsWhiteSpace(c)));
        var wrong = new HashSet<int>();
        if (w == g)
            return wrong;

        var wr = w.EnumerateRunes().ToList();
        var gr = g.EnumerateRunes().ToList();
        for (int i = 0; i < wr.Count; i++)
            if (gr.Count != wr.Count || gr[i] != wr[i])
                wrong.Add(wr[i].Value);

        return wrong;
    }

    /// <summary>Take off the page's links that cover the replaced words: the overlap must be
    /// at least 60% of the smaller of the two areas, and a link more than three times the
    /// size of the box is left alone.</summary>
    private int RemoveLinksOver(int pageIndex, (double Left, double Top, double Right, double Bottom) box) =>
        WithPage(pageIndex, page =>
        {
            const int AnnotLink = 2;
            int removed = 0;
            // Walk backwards, because removing an annotation shifts the indices of the ones after
            // it.
            for (int i = FPDFPageGetAnnotCount(page) - 1; i >= 0; i--)
            {
                var annot = FPDFPageGetAnnot(page, i);
                if (annot is null || annot.__Instance == IntPtr.Zero)
                    continue;

                var r = new FS_RECTF_();
                bool go = FPDFAnnotGetSubtype(annot) == AnnotLink && FPDFAnnotGetRect(annot, r) != 0;
                // The handle is closed before any removal, and only the copied rect is used
                // afterwards.
                FPDFPageCloseAnnot(annot);
                if (!go)
                    continue;

                float l = Math.Min(r.Left, r.Right), b = Math.Min(r.Bottom, r.Top);
                float right = Math.Max(r.Left, r.Right), top = Math.Max(r.Bottom, r.Top);
                if ((right - l) * (top - b) is var lArea && lArea <= 0)
                    continue;
                // The box is in top-down coordinates, Bottom greater than Top, matching the way
                // the link rect is compared below.
                double bArea = (box.Right - box.Left) * (box.Bottom - box.Top);
                // A link far bigger than the old words covers more than them, so it is left in
                // place.
                if (lArea > 3 * bArea)
                    continue;
                double iw = Math.Max(0, Math.Min(right, box.Right) - Math.Max(l, box.Left));
                double ih = Math.Max(0, Math.Min(top, box.Bottom) - Math.Max(b, box.Top));
                // A link of 10×10 over a 20×5 box needs 60 square units of overlap, 60% of the
                // smaller area of 100.
                if (iw * ih >= 0.6 * Math.Min(lArea, bArea) && FPDFPageRemoveAnnot(page, i) != 0)
                    removed++;
            }

            return removed;
        });

    private List<string> ObjectSignatures(int pageIndex, int type) =>
        WithPage(pageIndex, page => ObjectSignatures(page, type)) ?? [];

    /// <summary>Whether only the given text and path objects went from the page — every other one is still there, in order.</summary>
    private static bool OnlyTheseRemoved(byte[] before, byte[] after, int pageIndex, IReadOnlySet<int> ordinals, IReadOnlySet<int> pathOrdinals)
    {
        const int TextObject = 1, PathObject = 2;

        using var b = Open(before).Document; using var a = Open(after).Document;
        if (b is null || a is null)
            return false;

        // Signatures are compared by position: the before list, minus the removed ordinals, must
        // match the after list exactly.
        return b.ObjectSignatures(pageIndex, TextObject).Where((_, i) => !ordinals.Contains(i))
                .SequenceEqual(a.ObjectSignatures(pageIndex, TextObject))
            && b.ObjectSignatures(pageIndex, PathObject).Where((_, i) => !pathOrdinals.Contains(i))
                .SequenceEqual(a.ObjectSignatures(pageIndex, PathObject));
    }

    // -------------------------------------------------------------------
    // Previewing — how a replacement would look, without changing self
    // -------------------------------------------------------------------

    /// <summary>
    /// How the paragraph would look with <paramref name="newText"/> written in —
    /// on a copy, so nothing here has changed. The copy's font usage is merged back.
    /// </summary>
    public (RenderedPage preview, TextEditResult result) PreviewParagraph(PageParagraph block, string newText, int widthPixels)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var scratch = SaveToBytes(incremental: true);
        if (scratch is null || Open(scratch).Document is not { } copy)
            return (null, TextEditResult.Failure("NorroNix couldn't prepare a preview."));

        using (copy)
        {
            // The copy starts with this document's font usage, so its edit sees the same
            // characters as already used.
            lock (_fontUse)
                copy._fontUse = new(_fontUse);

            var result = copy.ReplaceParagraph(block, newText);
            // The locks are always taken copy first, then this one; new font names from the copy
            // are added, and existing entries are kept.
            lock (copy._fontUse)
                lock (_fontUse)
                    foreach (var (name, codes) in copy._fontUse)
                        _fontUse.TryAdd(name, codes);
            // The copy is rendered before disposal; a failed edit gives no image, only the result.
            return (result.Succeeded ? copy.RenderPage(block.PageIndex, widthPixels) : null, result);
        }
    }

    private static T WithTextPage<T>(FpdfPageT page, Func<FpdfTextpageT, T> use)
    {
        var textPage = FPDFTextLoadPage(page);
        if (textPage is null || textPage.__Instance == IntPtr.Zero)
            return default!;

        try
        {
            return use(textPage);
        }
        finally
        {
            FPDFTextClosePage(textPage);
        }
    }
}
