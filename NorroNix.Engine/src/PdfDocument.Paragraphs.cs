using System.Globalization;
using System.Text;
using PDFiumCore;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine;

// The paragraph editor's working parts: where things lie on the page as shown, which letters a
// font can be trusted with, and writing a replacement paragraph in place of the old one.
public sealed partial class PdfDocument
{
    // -------------------------------------------------------------------
    // Page space and the page as shown
    // -------------------------------------------------------------------

    /// <summary>
    /// A box in PDF page space (y up) as fractions of the page as shown (y down), rotation
    /// included, clamped to the page.
    /// </summary>
    private static PageRect ToDisplay(FpdfPageT page, (double W, double H) shown, double left, double bottom, double right, double top)
    {
        // The same fixed-width raster ReadText projects characters on.
        int w = DeviceScale;
        int h = (int)Math.Clamp(Math.Round(w * (shown.H / shown.W)), 1, 536_870_911);
        int ax = 0, ay = 0, bx = 0, by = 0;
        // Opposite corners are projected and then ordered, since rotation can swap them.
        fpdfview.FPDF_PageToDevice(page, 0, 0, w, h, 0, left, top, ref ax, ref ay);
        fpdfview.FPDF_PageToDevice(page, 0, 0, w, h, 0, right, bottom, ref bx, ref by);
        return new PageRect(
            Math.Clamp((double)Math.Min(ax, bx) / w, 0, 1),
            Math.Clamp((double)Math.Min(ay, by) / h, 0, 1),
            Math.Clamp((double)Math.Max(ax, bx) / w, 0, 1),
            Math.Clamp((double)Math.Max(ay, by) / h, 0, 1));
    }

    /// <summary>The page's visible box and rotation; an unreadable page gives an empty frame.</summary>
    private RawPage RawSize(int pageIndex) => WithPage(pageIndex, page => RawSize(page));

    private static RawPage RawSize(FpdfPageT page)
    {
        int rotation = ((fpdf_edit.FPDFPageGetRotation(page) % 4) + 4) % 4;
        using var box = new FS_RECTF_();
        // The bounding box is the crop box clipped to the media box: what is drawn when shown.
        if (fpdfview.FPDF_GetPageBoundingBox(page, box) != 0 && box.Right > box.Left && box.Top > box.Bottom)
            return new RawPage(box.Left, box.Bottom, box.Right - box.Left, box.Top - box.Bottom, rotation);
        // Without a box the shown size is turned back, with the origin at 0, 0.
        double width = fpdfview.FPDF_GetPageWidthF(page), height = fpdfview.FPDF_GetPageHeightF(page);
        return rotation % 2 == 0 ? new RawPage(0, 0, width, height, rotation) : new RawPage(0, 0, height, width, rotation);
    }

    /// <summary>
    /// A placer for the box <paramref name="to"/>, given in fractions of the page as shown:
    /// (0, 0) is its top-left corner and (1, 1) its bottom-right. <paramref name="shown"/> is the
    /// page as shown, in points.
    /// </summary>
    private static Placer PlacerFor(RawPage raw, PageRect shown, PageRect to) => (u, v) => raw.ToPage(
        shown.Left + (to.Left + u * to.Width) * shown.Width,
        shown.Top + (to.Top + v * to.Height) * shown.Height);

    /// <summary>The standard font for a stamp's lettering: Helvetica, bold from a boldness of one half up.</summary>
    private static string? GetStandardFont(double boldness) => boldness >= 0.5 ? "Helvetica-Bold" : "Helvetica";

    /// <summary>
    /// Scales and turns a text object — measured at <paramref name="left"/>, <paramref name="bottom"/>
    /// and <paramref name="width"/> by <paramref name="height"/> where it was made — to sit centred in
    /// <paramref name="box"/>, upright as the page is shown, as large as fits with a margin all round.
    /// </summary>
    private static void Fit(FpdfPageobjectT o, Func<PageRect, Placer> placerFor,
        double left, double bottom, double width, double height, PageRect box)
    {
        var place = placerFor(box);
        var origin = place(0, 0);
        var across = place(1, 0);
        var down = place(0, 1);
        double boxWidth = Distance(origin, across), boxHeight = Distance(origin, down);
        if (boxWidth <= 0 || boxHeight <= 0 || width <= 0 || height <= 0)
            return;

        // A tenth of the width is kept clear either side, and 15% of the height above and below.
        double scale = Math.Min(0.8 * boxWidth / width, 0.7 * boxHeight / height);
        // The text runs along the box's top edge and stands up against its side.
        double ux = (across.X - origin.X) / boxWidth, uy = (across.Y - origin.Y) / boxWidth;
        double vx = (origin.X - down.X) / boxHeight, vy = (origin.Y - down.Y) / boxHeight;
        var centre = place(0.5, 0.5);
        fpdf_edit.FPDFPageObjTransform(o, 1, 0, 0, 1, -(left + width / 2), -(bottom + height / 2));
        fpdf_edit.FPDFPageObjTransform(o, scale * ux, scale * uy, scale * vx, scale * vy, centre.X, centre.Y);
    }

    /// <summary>
    /// Reads with <paramref name="read"/> only while the page still has the size <paramref name="shown"/>
    /// it was measured at, so fractions of the page mean the same as when the size was taken;
    /// otherwise the default.
    /// </summary>
    private static T InPageSpace<T>(FpdfPageT page, (double Width, double Height) shown, Func<T> read)
    {
        double width = fpdfview.FPDF_GetPageWidthF(page), height = fpdfview.FPDF_GetPageHeightF(page);
        return Math.Abs(width - shown.Width) < 0.01 && Math.Abs(height - shown.Height) < 0.01 ? read() : default!;
    }

    // -------------------------------------------------------------------
    // Fonts
    // -------------------------------------------------------------------

    /// <summary>The font's PDF name (its base font, subset tag and all), or its family when it has none.</summary>
    private static string FontName(FpdfFontT font)
    {
        ulong needed = fpdf_edit.FPDFFontGetBaseFontName(font, null, 0);
        // The size counts the terminating NUL; a name longer than 1,024 bytes isn't read.
        if (needed is > 1 and <= 1024)
        {
            var buffer = new byte[needed];
            if (fpdf_edit.FPDFFontGetBaseFontName(font, buffer, needed) == needed)
                return Encoding.Latin1.GetString(buffer, 0, (int)needed - 1);
        }
        needed = fpdf_edit.FPDFFontGetFamilyName(font, null, 0);
        if (needed is > 1 and <= 1024)
        {
            var buffer = new byte[needed];
            if (fpdf_edit.FPDFFontGetFamilyName(font, buffer, needed) == needed)
                return Encoding.Latin1.GetString(buffer, 0, (int)needed - 1);
        }
        return "";
    }

    /// <summary>
    /// The characters the document already draws in the font named <paramref name="fontName"/>, read
    /// from up to <see cref="MaxPagesScannedForFonts"/> pages once and remembered: an embedded subset
    /// can be trusted with these and no others.
    /// </summary>
    private HashSet<int> UsedCharacters(string fontName)
    {
        lock (_fontUse)
            if (_fontUse.TryGetValue(fontName, out var known))
                return new HashSet<int>(known);

        var used = new HashSet<int>();
        for (int i = 0; i < Math.Min(PageCount, MaxPagesScannedForFonts); i++)
        {
            var found = WithPage(i, page => WithTextPage(page, textPage =>
            {
                var here = new List<int>();
                for (int n = 0, count = Math.Min(fpdf_edit.FPDFPageCountObjects(page), MaxPageObjects); n < count; n++)
                {
                    var obj = fpdf_edit.FPDFPageGetObject(page, n);
                    if (obj is null || obj.__Instance == IntPtr.Zero || fpdf_edit.FPDFPageObjGetType(obj) != ObjectText) continue;
                    var font = fpdf_edit.FPDFTextObjGetFont(obj);
                    if (font is null || font.__Instance == IntPtr.Zero || FontName(font) != fontName) continue;
                    var text = ReadWide(s => fpdf_edit.FPDFTextObjGetText(obj, textPage, s, s is null ? 0U : (uint)s.Length));
                    here.AddRange(text.EnumerateRunes().Select(r => r.Value));
                }
                return here;
            }));
            if (found is not null)
                used.UnionWith(found);
        }

        lock (_fontUse)
            _fontUse[fontName] = used;
        return new HashSet<int>(used);
    }

    /// <summary>
    /// The fallback face loaded into this document, from its embedded font file when NorroNix carries
    /// one, else as the matching standard font; null when neither loads.
    /// </summary>
    private FpdfFontT? FallbackFont(string face)
    {
        if (_fallbackFonts.TryGetValue(face, out var loaded))
            return loaded;

        FpdfFontT? font = null;
        if (FallbackFonts.Data(face) is { Length: > 0 } data)
            font = fpdf_edit.FPDFTextLoadFont(_document, data, (uint)data.Length, FontTrueType, 1);
        if (font is null || font.__Instance == IntPtr.Zero)
            font = fpdf_edit.FPDFTextLoadStandardFont(_document, FallbackFonts.StandardFor(face));
        if (font is null || font.__Instance == IntPtr.Zero)
            return null;

        _fallbackFonts[face] = font;
        return font;
    }

    // -------------------------------------------------------------------
    // What the page holds
    // -------------------------------------------------------------------

    /// <summary>
    /// The page's paragraphs and its pictures, read together: the pictures are its image objects,
    /// each with its place on the page as shown and its size in pixels.
    /// </summary>
    public (IReadOnlyList<PageParagraph> Paragraphs, IReadOnlyList<PagePicture> Pictures) GetParagraphsAndPictures(int pageIndex)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (GetPageSize(pageIndex) is not { } shown)
            return ([], []);

        var read = WithPage(pageIndex, page =>
        {
            IReadOnlyList<PageParagraph> paragraphs = WithTextPage(page, textPage => ReadBlocks(page, textPage, pageIndex, shown).Page) ?? [];
            var pictures = Pictures(page, pageIndex, shown);
            return (paragraphs, (IReadOnlyList<PagePicture>)pictures);
        });
        // A page PDFium couldn't load gives nothing of either.
        return read.Item1 is null ? ([], []) : read;
    }

    /// <summary>Whether the page draws any text, visible or not, directly or inside a form.</summary>
    public bool PageHasText(int pageIndex) => WithPage(pageIndex, page =>
    {
        for (int i = 0, n = Math.Min(fpdf_edit.FPDFPageCountObjects(page), MaxPageObjects); i < n; i++)
        {
            var obj = fpdf_edit.FPDFPageGetObject(page, i);
            if (obj is null || obj.__Instance == IntPtr.Zero) continue;
            int type = fpdf_edit.FPDFPageObjGetType(obj);
            if (type == ObjectText || (type == ObjectForm && FormHasText(obj))) return true;
        }
        return false;
    });

    /// <summary>
    /// Where each marked-content id on the page is drawn: the union of the boxes of the objects
    /// carrying it, in fractions of the page as shown.
    /// </summary>
    private static Dictionary<int, PageRect> MarkedContentBounds(FpdfPageT page, (double Width, double Height) shown)
    {
        var bounds = new Dictionary<int, PageRect>();
        for (int i = 0, n = Math.Min(fpdf_edit.FPDFPageCountObjects(page), MaxPageObjects); i < n; i++)
        {
            var obj = fpdf_edit.FPDFPageGetObject(page, i);
            if (obj is null || obj.__Instance == IntPtr.Zero) continue;
            float left = 0, bottom = 0, right = 0, top = 0;
            if (fpdf_edit.FPDFPageObjGetBounds(obj, ref left, ref bottom, ref right, ref top) == 0) continue;
            PageRect? box = null;
            for (int m = 0, marks = Math.Min(fpdf_edit.FPDFPageObjCountMarks(obj), 32); m < marks; m++)
            {
                var mark = fpdf_edit.FPDFPageObjGetMark(obj, (uint)m);
                int mcid = 0;
                if (mark is null || mark.__Instance == IntPtr.Zero
                    || fpdf_edit.FPDFPageObjMarkGetParamIntValue(mark, "MCID", ref mcid) == 0 || mcid < 0) continue;
                box ??= ToDisplay(page, shown, left, bottom, right, top);
                bounds[mcid] = bounds.TryGetValue(mcid, out var had) ? had.Union(box.Value) : box.Value;
            }
        }
        return bounds;
    }

    /// <summary>
    /// What identifies each object of one type on the page, in page order: for text its words,
    /// font and box, for anything else its box, to a tenth of a point.
    /// </summary>
    private static List<string> ObjectSignatures(FpdfPageT page, int type) => WithTextPage(page, textPage =>
    {
        var signatures = new List<string>();
        for (int i = 0, n = Math.Min(fpdf_edit.FPDFPageCountObjects(page), MaxPageObjects); i < n; i++)
        {
            var obj = fpdf_edit.FPDFPageGetObject(page, i);
            if (obj is null || obj.__Instance == IntPtr.Zero || fpdf_edit.FPDFPageObjGetType(obj) != type) continue;
            float left = 0, bottom = 0, right = 0, top = 0;
            fpdf_edit.FPDFPageObjGetBounds(obj, ref left, ref bottom, ref right, ref top);
            var box = string.Create(CultureInfo.InvariantCulture, $"{left:F1} {bottom:F1} {right:F1} {top:F1}");
            if (type == ObjectText)
            {
                var font = fpdf_edit.FPDFTextObjGetFont(obj);
                var text = ReadWide(s => fpdf_edit.FPDFTextObjGetText(obj, textPage, s, s is null ? 0U : (uint)s.Length));
                box = text + "\u0000" + (font is null || font.__Instance == IntPtr.Zero ? "" : FontName(font)) + "\u0000" + box;
            }
            signatures.Add(box);
        }
        return signatures;
    }) ?? [];

    /// <summary>
    /// Changes one page through <paramref name="edit"/>, then writes the page's content again.
    /// The edit is given the page and a placer that takes an object's box in page space to its
    /// corners — lower-left (X1, Y1), upper-right (X2, Y2) — clipped to the visible page.
    /// Returns false, with the content not written, when the page can't be read or the edit fails.
    /// </summary>
    private bool EditPage(int pageIndex, Func<FpdfPageT, Func<PageRect, (double X1, double Y1, double X2, double Y2)>, bool> edit)
    {
        bool done = WithPage(pageIndex, page =>
        {
            var raw = RawSize(page);
            (double X1, double Y1, double X2, double Y2) Place(PageRect box)
            {
                var r = box.Normalized;
                double x1 = Math.Clamp(r.Left, raw.Left, raw.Left + raw.Width), x2 = Math.Clamp(r.Right, raw.Left, raw.Left + raw.Width);
                double y1 = Math.Clamp(r.Top, raw.Bottom, raw.Bottom + raw.Height), y2 = Math.Clamp(r.Bottom, raw.Bottom, raw.Bottom + raw.Height);
                return (x1, y1, x2, y2);
            }
            return edit(page, Place) && fpdf_edit.FPDFPageGenerateContent(page) != 0;
        });
        if (done)
            MarkModified();
        return done;
    }

    /// <summary>
    /// The language a paragraph's script names outright — more than half its letters in Greek,
    /// Cyrillic, Hebrew, Arabic, Thai, Hangul, kana, Han, Armenian, Georgian or Devanagari — else the
    /// document's own.
    /// </summary>
    private static ParagraphLang ParagraphLanguage(string text)
    {
        int letters = 0, kana = 0;
        var counts = new Dictionary<ParagraphLang, int>();
        foreach (var rune in text.EnumerateRunes())
        {
            if (!Rune.IsLetter(rune)) continue;
            letters++;
            int c = rune.Value;
            ParagraphLang script = c switch
            {
                >= 0x0370 and <= 0x03FF or >= 0x1F00 and <= 0x1FFF => ParagraphLang.Greek,
                >= 0x0400 and <= 0x052F => ParagraphLang.Russian,
                >= 0x0530 and <= 0x058F => ParagraphLang.Armenian,
                >= 0x0590 and <= 0x05FF or >= 0xFB1D and <= 0xFB4F => ParagraphLang.Hebrew,
                >= 0x0600 and <= 0x08FF or >= 0xFB50 and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF => ParagraphLang.Arabic,
                >= 0x0900 and <= 0x097F => ParagraphLang.Hindi,
                >= 0x0E00 and <= 0x0E7F => ParagraphLang.Thai,
                >= 0x10A0 and <= 0x10FF => ParagraphLang.Georgian,
                >= 0x1100 and <= 0x11FF or >= 0x3130 and <= 0x318F or >= 0xAC00 and <= 0xD7AF => ParagraphLang.Korean,
                >= 0x3040 and <= 0x30FF or >= 0x31F0 and <= 0x31FF => ParagraphLang.Japanese,
                >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0x20000 and <= 0x2FFFF => ParagraphLang.Chinese,
                _ => ParagraphLang.Document,
            };
            if (script == ParagraphLang.Japanese) kana++;
            counts[script] = counts.GetValueOrDefault(script) + 1;
        }
        if (letters == 0) return ParagraphLang.Document;
        // Kana among Han characters makes the Han Japanese too.
        if (kana > 0 && counts.Remove(ParagraphLang.Chinese, out int han))
            counts[ParagraphLang.Japanese] = counts.GetValueOrDefault(ParagraphLang.Japanese) + han;
        var top = counts.MaxBy(p => p.Value);
        return 2 * top.Value > letters ? top.Key : ParagraphLang.Document;
    }

    // -------------------------------------------------------------------
    // Replacing a paragraph's text
    // -------------------------------------------------------------------

    /// <summary>
    /// The text as typed, made fit to draw: line breaks of every kind become one newline, tabs become
    /// spaces, other control characters go, and the whole is put in composed form without trailing
    /// white space.
    /// </summary>
    private static string CleanEditText(string text)
    {
        var s = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u2028', '\n').Replace('\u2029', '\n');
        var b = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (c == '\t') b.Append(' ');
            else if (c == '\n' || !char.IsControl(c)) b.Append(c);
        }
        return b.ToString().Normalize(NormalizationForm.FormC).TrimEnd();
    }

    /// <summary>
    /// Once per loaded file: pages drawn by several content streams are rewritten to be drawn by one,
    /// so the content editor counts a page's objects in one pass. Whether the document counts as
    /// changed is left as it was, since the pages look the same.
    /// </summary>
    private void JoinSplitContents()
    {
        if (_contentsJoined || IsPasswordProtected)
            return;
        if (SaveToBytes(incremental: true) is not { } bytes)
            return;

        byte[] joined;
        try { joined = ContentEditor.JoinContents(bytes); }
        catch (Exception ex) when (ex is CosException or FormatException or OverflowException or ArgumentException
            or IndexOutOfRangeException or InvalidDataException)
        { joined = bytes; }

        bool wasModified = IsModified;
        if (!ReferenceEquals(joined, bytes) && ReplaceContents(joined, keepFontUse: true))
            IsModified = wasModified;
        _contentsJoined = true;
    }

    /// <summary>
    /// Writes <paramref name="text"/> onto the page where <paramref name="block"/> is, in the
    /// paragraph's own layout, font, size and colour, each line a new text object carrying
    /// NorroNix's mark. The old objects stay on the page: the plan names them, by their ordinals
    /// among the page's text and path objects, for the content editor to take out. The paragraph's
    /// own font is used when it can be trusted with every letter — not forced, and for an embedded
    /// font already drawn somewhere in it — else a fallback of the same kind.
    /// </summary>
    private ReplacementPlan? AddReplacement(FpdfPageT page, FpdfTextpageT textPage, PageParagraph block, string text,
        HashSet<int> used, (double width, double height) shown, IReadOnlySet<int> forced)
    {
        var (paragraphs, pieces, groups) = ReadBlocks(page, textPage, block.PageIndex, shown);
        int at = paragraphs.FindIndex(p => p.Text == block.Text && p.Objects.SequenceEqual(block.Objects));
        if (at < 0)
            return ReplacementPlan.Failed("This paragraph has changed since NorroNix read it. Choose it again, then make the change.");
        if (paragraphs[at].CannotEdit is { } why)
            return ReplacementPlan.Failed(why);

        var paragraph = groups[at];
        var own = block.Objects.ToHashSet();
        var parts = pieces.Where(p => own.Contains(p.Piece.Index)).ToList();
        var others = pieces.Where(p => !own.Contains(p.Piece.Index)).ToList();
        var dominant = Dominant(parts);
        double size = dominant.Piece.Size;
        var layout = LayoutFor(page, paragraph, others, size);
        if (layout.Right - Math.Max(layout.First, layout.Other) <= 0)
            return ReplacementPlan.Failed("There's no room beside this paragraph to write new text.");

        // The ordinals are counted before anything is added; new objects go after every old one.
        var textOrdinal = new Dictionary<int, int>();
        var pathOrdinal = new Dictionary<int, int>();
        var paths = new List<(int Index, double Left, double Bottom, double Right, double Top)>();
        for (int i = 0, n = Math.Min(fpdf_edit.FPDFPageCountObjects(page), MaxPageObjects); i < n; i++)
        {
            var obj = fpdf_edit.FPDFPageGetObject(page, i);
            if (obj is null || obj.__Instance == IntPtr.Zero) continue;
            int type = fpdf_edit.FPDFPageObjGetType(obj);
            if (type == ObjectText) textOrdinal[i] = textOrdinal.Count;
            else if (type == ObjectPath)
            {
                pathOrdinal[i] = pathOrdinal.Count;
                float l = 0, b = 0, r = 0, t = 0;
                if (fpdf_edit.FPDFPageObjGetBounds(obj, ref l, ref b, ref r, ref t) != 0) paths.Add((i, l, b, r, t));
            }
        }
        if (own.Any(i => !textOrdinal.ContainsKey(i)))
            return ReplacementPlan.Failed("NorroNix couldn't find all of this paragraph's text on the page.");

        // An underline is a thin stroke just under one of the paragraph's lines and no wider than it.
        var underlines = paths.Where(p => p.Right - p.Left > 6 && p.Top - p.Bottom < 2.5 && paragraph.Lines.Any(line =>
                (p.Top + p.Bottom) / 2 <= line.Baseline + 0.05 * line.Size
                && (p.Top + p.Bottom) / 2 >= line.Baseline - 0.35 * line.Size
                && p.Left >= line.Left - line.Size && p.Right <= line.Right + line.Size))
            .Select(p => pathOrdinal[p.Index]).ToHashSet();

        // The font: the paragraph's own when it can draw every letter, else a fallback.
        var font = fpdf_edit.FPDFTextObjGetFont(dominant.Object);
        if (font is null || font.__Instance == IntPtr.Zero)
            return ReplacementPlan.Failed("NorroNix can't tell which font this text uses, so it can't edit it safely.");
        bool embedded = fpdf_edit.FPDFFontGetIsEmbedded(font) != 0;
        bool trusted = text.EnumerateRunes().Where(r => r.Value != '\n')
            .All(r => !forced.Contains(r.Value) && (!embedded || used.Contains(r.Value)));
        string? face = null;
        if (!trusted)
        {
            int angle = 0;
            fpdf_edit.FPDFFontGetItalicAngle(font, ref angle);
            face = FallbackFonts.ChooseFor(dominant.Piece.Font, fpdf_edit.FPDFFontGetFlags(font), fpdf_edit.FPDFFontGetWeight(font), angle);
            font = FallbackFont(face);
            if (font is null)
                return ReplacementPlan.Failed("Some of those letters aren't in this paragraph's font, and NorroNix couldn't load one that has them.");
        }

        float fontSize = (float)dominant.FontSize;
        double a = dominant.A, d = dominant.D;
        var widths = new Dictionary<string, double>(StringComparer.Ordinal);
        double Measure(string s)
        {
            if (s.Length == 0) return 0;
            if (widths.TryGetValue(s, out var known)) return known;
            double width = 0;
            if (NewText(s) is { } probe)
            {
                float l = 0, b = 0, r = 0, t = 0;
                if (fpdf_edit.FPDFPageObjGetBounds(probe, ref l, ref b, ref r, ref t) != 0) width = r - l;
                fpdf_edit.FPDFPageObjDestroy(probe);
            }
            return widths[s] = width;
        }
        FpdfPageobjectT? NewText(string s)
        {
            var o = fpdf_edit.FPDFPageObjCreateTextObj(_document, font, fontSize);
            if (o is null || o.__Instance == IntPtr.Zero) return null;
            var wide = ToWide(s);
            fpdf_edit.FPDFTextSetText(o, ref wide[0]);
            fpdf_edit.FPDFPageObjTransform(o, a, 0, 0, d, 0, 0);
            return o;
        }

        // The new paragraph keeps the id of the one it replaces, or takes the next free one.
        int id = paragraph.Mark?.Id ?? pieces.Where(p => p.Mark is not null).Select(p => p.Mark!.Id).DefaultIfEmpty(0).Max() + 1;
        var lines = text.Length == 0 ? new List<(string line, LineEnd end)>() : TextLayout.WrapWithEnds(text, layout.Right - layout.First, layout.Right - layout.Other, Measure);
        double baseline = paragraph.Lines[0].Baseline;
        for (int k = 0; k < lines.Count; k++)
        {
            var (line, end) = lines[k];
            if (line.Length == 0) continue;
            var o = NewText(line);
            if (o is null)
                return ReplacementPlan.Failed("NorroNix couldn't write the new text. Nothing was changed.");
            float l = 0, b = 0, r = 0, t = 0;
            fpdf_edit.FPDFPageObjGetBounds(o, ref l, ref b, ref r, ref t);
            double start = k == 0 ? layout.First : layout.Other;
            double x = layout.Align switch
            {
                TextAlign.Center => start + (layout.Right - start - (r - l)) / 2,
                TextAlign.Right => layout.Right - (r - l),
                _ => start,
            };
            // The line's ink, not its origin, lands on the edge, as the old lines' did.
            fpdf_edit.FPDFPageObjTransform(o, 1, 0, 0, 1, x - l, baseline - k * layout.Gap);
            fpdf_edit.FPDFPageObjSetFillColor(o, dominant.Color.R, dominant.Color.G, dominant.Color.B, dominant.Alpha);
            WriteMark(_document, o, id, k, end, layout);
            fpdf_edit.FPDFPageInsertObject(page, o);
        }

        var message = text.Length == 0 ? "Paragraph removed." : "Paragraph changed.";
        if (face is not null && text.Length > 0)
            message += $" The PDF's copy of {PageParagraph.DisplayName(block.FontName)} doesn't have every letter typed, so the new text is set in {FallbackFonts.Describe(face)}.";
        else if (block.MixedStyles && text.Length > 0)
            message += " It was in more than one style; the new text is all in its main one.";

        return new ReplacementPlan
        {
            Result = TextEditResult.Success(message),
            Id = id,
            Ordinals = own.Select(i => textOrdinal[i]).ToHashSet(),
            PathOrdinals = underlines,
            OldBox = (parts.Min(i => i.Box.Left), parts.Min(i => i.Box.Bottom), parts.Max(i => i.Box.Right), parts.Max(i => i.Box.Top)),
        };
    }
}
