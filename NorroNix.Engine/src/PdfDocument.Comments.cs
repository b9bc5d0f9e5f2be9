using PDFiumCore;

namespace NorroNix.Engine;

// Reading a comment back: its box, marked areas, strokes, colour and the words it marks. Every
// helper here runs inside a PDFium job (GetComments' WithPage). Without the page at hand, places
// are worked out from the page's shown size alone (see ShownRect).
public sealed partial class PdfDocument
{
    /// <summary>
    /// The comments on every page, page by page, each page's top to bottom: the marks a person
    /// makes (highlights, notes, drawings, shapes, stamps...), not links, form fields or the
    /// pop-ups notes open in. At most 10,000.
    /// </summary>
    public IReadOnlyList<PageComment> Comments() =>
        Enumerable.Range(0, PageCount)
            .SelectMany(GetComments)
            .Take(10_000)
            .ToList();

    /// <summary>The comment's Rect, as fractions of the page as shown; empty when it has none.</summary>
    static PageRect GetCommentRect(FpdfAnnotationT annot, (double Width, double Height) size)
    {
        using var rect = new FS_RECTF_();
        if (fpdf_annot.FPDFAnnotGetRect(annot, rect) == 0) return default;
        return ShownRect(size, rect.Left, rect.Bottom, rect.Right, rect.Top);
    }

    /// <summary>
    /// The areas a highlight, underline, strike-out or similar marks (its QuadPoints), one box
    /// per quad, as fractions of the page as shown. Null when it marks none. At most 10,000 quads
    /// are read.
    /// </summary>
    static IReadOnlyList<PageRect>? GetAnnotQuads(FpdfAnnotationT annot, (double Width, double Height) size)
    {
        int count = (int)Math.Min(fpdf_annot.FPDFAnnotCountAttachmentPoints(annot), 10_000UL);
        if (count <= 0) return null;
        var quads = new List<PageRect>(count);
        for (int i = 0; i < count; i++)
        {
            using var quad = new FS_QUADPOINTSF();
            if (fpdf_annot.FPDFAnnotGetAttachmentPoints(annot, (uint)i, quad) == 0) continue;
            // A quad's four corners can come in any order, so the box is taken round all four.
            double left = Math.Min(Math.Min(quad.X1, quad.X2), Math.Min(quad.X3, quad.X4));
            double right = Math.Max(Math.Max(quad.X1, quad.X2), Math.Max(quad.X3, quad.X4));
            double bottom = Math.Min(Math.Min(quad.Y1, quad.Y2), Math.Min(quad.Y3, quad.Y4));
            double top = Math.Max(Math.Max(quad.Y1, quad.Y2), Math.Max(quad.Y3, quad.Y4));
            var box = ShownRect(size, left, bottom, right, top);
            if (!box.IsEmpty) quads.Add(box);
        }
        return quads.Count == 0 ? null : quads;
    }

    /// <summary>
    /// A drawing's strokes (its InkList), each a run of points in fractions of the page as shown,
    /// the same form <see cref="AddDrawing"/> takes. At most <see cref="MaxInkPoints"/> points
    /// are read in all.
    /// </summary>
    static unsafe IReadOnlyList<IReadOnlyList<(double X, double Y)>> GetInkStrokes(FpdfAnnotationT annot, (double Width, double Height) size)
    {
        var strokes = new List<IReadOnlyList<(double X, double Y)>>();
        ulong count = NativeAnnotations.FPDFAnnot_GetInkListCount(annot.__Instance).Value;
        int total = 0;
        for (ulong stroke = 0; stroke < count && total < MaxInkPoints; stroke++)
        {
            var index = new System.Runtime.InteropServices.CULong((nuint)stroke);
            ulong points = NativeAnnotations.FPDFAnnot_GetInkListPath(annot.__Instance, index, null, default).Value;
            if (points == 0) continue;
            // A stroke that would go over the cap is left out whole rather than cut short.
            if (points > (ulong)(MaxInkPoints - total)) break;
            var buffer = new float[points * 2];
            fixed (float* p = buffer)
            {
                var length = new System.Runtime.InteropServices.CULong((nuint)points);
                if (NativeAnnotations.FPDFAnnot_GetInkListPath(annot.__Instance, index, p, length).Value != points) continue;
            }
            var line = new List<(double X, double Y)>((int)points);
            for (int i = 0; i < (int)points; i++)
                line.Add((buffer[i * 2] / size.Width, (size.Height - buffer[i * 2 + 1]) / size.Height));
            strokes.Add(line);
            total += (int)points;
        }
        return strokes;
    }

    /// <summary>
    /// The comment's colour: its C entry when it has one, otherwise the colour its appearance is
    /// drawn in.
    /// </summary>
    static InkColor GetCommentColor(FpdfAnnotationT annot)
    {
        uint r = 0, g = 0, b = 0, a = 0;
        if (fpdf_annot.FPDFAnnotGetColor(annot, FPDFANNOT_COLORTYPE.FPDFANNOT_COLORTYPE_Color, ref r, ref g, ref b, ref a) != 0)
            return new((byte)r, (byte)g, (byte)b);
        return AppearanceColor(annot, KindOf(fpdf_annot.FPDFAnnotGetSubtype(annot)) ?? CommentKind.Other);
    }

    /// <summary>
    /// The page's words under the marked areas, in the order the areas come, one area's words
    /// apart from the next by a space, whitespace runs shown as one space. At most
    /// <see cref="MaxCommentChars"/> characters; empty when nothing is there.
    /// </summary>
    static string GetCommentText(FpdfPageT page, (double Width, double Height) size, IReadOnlyList<PageRect> quads)
    {
        var textPage = fpdf_text.FPDFTextLoadPage(page);
        if (textPage is null || textPage.__Instance == IntPtr.Zero) return "";
        try
        {
            var parts = new List<string>();
            int length = 0;
            foreach (var quad in quads)
            {
                if (length >= MaxCommentChars) break;
                // Back from fractions of the shown page to points, the inverse of ShownRect.
                var words = BoundedText(textPage,
                    quad.Left * size.Width, size.Height - quad.Top * size.Height,
                    quad.Right * size.Width, size.Height - quad.Bottom * size.Height);
                words = string.Join(' ', words.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                if (words.Length == 0) continue;
                parts.Add(words);
                length += words.Length + 1;
            }
            var text = string.Join(' ', parts);
            return text.Length > MaxCommentChars ? text[..MaxCommentChars] : text;
        }
        finally
        {
            fpdf_text.FPDFTextClosePage(textPage);
        }
    }

    /// <summary>The text PDFium finds inside a page-space rectangle (y up). Call inside
    /// <see cref="Pdfium"/>.</summary>
    internal static string BoundedText(FpdfTextpageT textPage, double left, double top, double right, double bottom)
    {
        ushort none = 0;
        // The first call counts UTF-16 units, terminator not included.
        int count = fpdf_text.FPDFTextGetBoundedText(textPage, left, top, right, bottom, ref none, 0);
        if (count <= 0) return "";
        count = Math.Min(count, MaxFieldTextChars);
        var buffer = new ushort[count + 1];
        int got = fpdf_text.FPDFTextGetBoundedText(textPage, left, top, right, bottom, ref buffer[0], buffer.Length);
        got = Math.Clamp(got, 0, count);
        var chars = new char[got];
        for (int i = 0; i < got; i++) chars[i] = buffer[i] == 0 ? ' ' : (char)buffer[i];
        return new string(chars);
    }
}
