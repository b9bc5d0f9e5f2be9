using System.Security.Cryptography;
using PDFiumCore;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine;

// Things put on a page by hand — a signature (drawn, typed or a picture of one), a picture, a
// text box — and the page's pictures moved or taken off again. Each becomes part of the page's
// own content, so the saved file shows it where it was put. Boxes are fractions of the page as
// shown: (0, 0) its top-left corner, (1, 1) its bottom-right.
public sealed partial class PdfDocument
{
    /// <summary>The face a text box is set in.</summary>
    private const string TextBoxFace = "LiberationSans-Regular";

    /// <summary>
    /// A signature drawn in ink: each stroke's points run 0 to 1 across and down the box, and are
    /// drawn as one line of <paramref name="lineWidth"/> points with round ends and joins.
    /// </summary>
    public bool AddInk(int pageIndex, PageRect box, IReadOnlyList<IReadOnlyList<(double X, double Y)>> strokes,
        InkColor color, double lineWidth)
    {
        // A stroke of one point is a dot; empty strokes draw nothing and are skipped. The point
        // total is checked before anything is made.
        var usable = (strokes ?? []).Where(s => s is { Count: > 0 }).ToList();
        box = box.Normalized;
        if (usable.Count == 0 || usable.Sum(s => s.Count) > MaxInkPoints || box.IsEmpty)
            return false;
        // Line width is held to a quarter point up to 20 points.
        float width = (float)Math.Clamp(lineWidth, 0.25, 20);

        return PlaceOnPage(pageIndex, (page, placerFor, _) =>
        {
            var place = placerFor(box);
            foreach (var stroke in usable)
            {
                var (x0, y0) = place(Math.Clamp(stroke[0].X, 0, 1), Math.Clamp(stroke[0].Y, 0, 1));
                var path = fpdf_edit.FPDFPageObjCreateNewPath((float)x0, (float)y0);
                if (path is null || path.__Instance == IntPtr.Zero)
                    return false;
                // A dot is a line back to where it began, which the round cap draws as a spot.
                foreach (var point in stroke.Count == 1 ? stroke : stroke.Skip(1))
                {
                    var (x, y) = place(Math.Clamp(point.X, 0, 1), Math.Clamp(point.Y, 0, 1));
                    fpdf_edit.FPDFPathLineTo(path, (float)x, (float)y);
                }
                if (fpdf_edit.FPDFPathSetDrawMode(path, fpdf_edit.FPDF_FILLMODE_NONE, 1) == 0
                    || fpdf_edit.FPDFPageObjSetStrokeColor(path, color.R, color.G, color.B, 255) == 0
                    || fpdf_edit.FPDFPageObjSetStrokeWidth(path, width) == 0)
                {
                    fpdf_edit.FPDFPageObjDestroy(path);
                    return false;
                }
                fpdf_edit.FPDFPageObjSetLineCap(path, fpdf_edit.FPDF_LINECAP_ROUND);
                fpdf_edit.FPDFPageObjSetLineJoin(path, fpdf_edit.FPDF_LINEJOIN_ROUND);
                fpdf_edit.FPDFPageInsertObject(page, path);
            }
            return true;
        });
    }

    /// <summary>
    /// A typed signature: <paramref name="text"/> on one line in the TrueType font
    /// <paramref name="font"/>, as large as fits in the box, centred, upright as the page is shown.
    /// </summary>
    public bool AddText(int pageIndex, PageRect box, string text, byte[] font, InkColor color)
    {
        text = (text ?? "").Trim();
        box = box.Normalized;
        if (text.Length == 0 || text.Length > MaxTextBoxChars || box.IsEmpty || font is not { Length: > 0 })
            return false;

        return PlaceOnPage(pageIndex, (page, placerFor, _) =>
        {
            if (LoadedFont(font) is not { } loaded)
                return false;
            // The text is made at size 100 to be measured, then scaled by Fit to the box.
            var o = FittedText(fpdf_edit.FPDFPageObjCreateTextObj(_document, loaded, 100f), text, color, placerFor, box);
            if (o is null)
                return false;
            fpdf_edit.FPDFPageInsertObject(page, o);
            return true;
        });
    }

    /// <summary>
    /// <paramref name="o"/>, a text object just made, holding <paramref name="text"/> in
    /// <paramref name="color"/>, measured where it was made and fitted to <paramref name="box"/> by
    /// <see cref="Fit"/>. Null when it couldn't be made, or when it has no extent to scale, in which
    /// case it is freed rather than left behind.
    /// </summary>
    private static FpdfPageobjectT? FittedText(FpdfPageobjectT? o, string text, InkColor color, Func<PageRect, Placer> placerFor, PageRect box)
    {
        if (o is null || o.__Instance == IntPtr.Zero)
            return null;
        // The wide buffer is passed by its first element, so it holds the whole string with a
        // terminator.
        var wide = ToWide(text);
        fpdf_edit.FPDFTextSetText(o, ref wide[0]);
        fpdf_edit.FPDFPageObjSetFillColor(o, color.R, color.G, color.B, 255);
        float left = 0, bottom = 0, right = 0, top = 0;
        if (fpdf_edit.FPDFPageObjGetBounds(o, ref left, ref bottom, ref right, ref top) == 0 || right <= left || top <= bottom)
        {
            fpdf_edit.FPDFPageObjDestroy(o);
            return null;
        }
        Fit(o, placerFor, left, bottom, right - left, top - bottom, box);
        return o;
    }

    /// <summary>
    /// A picture of a signature: <paramref name="width"/> by <paramref name="height"/> BGRA pixels
    /// with their alpha multiplied in, rows packed, stretched over the box; where the picture is
    /// see-through the page shows through.
    /// </summary>
    public bool AddImage(int pageIndex, PageRect box, int width, int height, byte[] pixels)
    {
        box = box.Normalized;
        if (box.IsEmpty || width <= 0 || height <= 0 || width > MaxImageSide || height > MaxImageSide
            || pixels is null || pixels.Length < (long)width * height * 4)
            return false;
        return AddPixels(pageIndex, box, new RenderedPage(0, width, height, width * 4, pixels));
    }

    /// <summary>
    /// A picture put on the page over the box: its JPEG as it is when it has one, else its pixels
    /// (BGRA, alpha multiplied in), keeping any see-through parts.
    /// </summary>
    public bool AddPicture(int pageIndex, PageRect box, PictureSource picture)
    {
        box = box.Normalized;
        if (box.IsEmpty || picture is null)
            return false;
        if (picture.Jpeg is { Length: > 0 } jpeg)
        {
            if (JpegInfo.Read(jpeg) is not { Width: > 0, Height: > 0 })
                return false;
            return PlaceOnPage(pageIndex, (page, placerFor, _) => InsertImage(page, placerFor(box),
                o => fpdf_edit.FPDFImageObjLoadJpegFileInline(o, jpeg) != 0));
        }
        if (picture.Pixels is not { Width: > 0, Height: > 0 } pixels || pixels.Width > MaxImageSide || pixels.Height > MaxImageSide
            || pixels.Stride < pixels.Width * 4 || pixels.Pixels.Length < (long)pixels.Stride * (pixels.Height - 1) + pixels.Width * 4)
            return false;
        return AddPixels(pageIndex, box, pixels);
    }

    /// <summary>
    /// The page's pictures: its image objects, each with its place on the page as shown and its
    /// size in pixels. An unreadable page has none.
    /// </summary>
    public IReadOnlyList<PagePicture> GetPictures(int pageIndex)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (GetPageSize(pageIndex) is not { } shown)
            return [];
        return WithPage(pageIndex, page => Pictures(page, pageIndex, shown)) ?? [];
    }

    /// <summary>
    /// Moves and sizes a picture read by <see cref="GetPictures"/> so it fills <paramref name="to"/>.
    /// False, with nothing changed, when the page no longer has that picture where it was.
    /// </summary>
    public bool MovePicture(PagePicture picture, PageRect to)
    {
        to = to.Normalized;
        if (picture is null || to.IsEmpty)
            return false;
        return PlaceOnPage(picture.PageIndex, (page, placerFor, shown) =>
        {
            if (FindPicture(page, picture, shown) is not { } o)
                return false;
            float l = 0, b = 0, r = 0, t = 0;
            if (fpdf_edit.FPDFPageObjGetBounds(o, ref l, ref b, ref r, ref t) == 0 || r <= l || t <= b)
                return false;
            // The box's corners in page space; a quarter-turned page swaps them about, so they are
            // put in order.
            var place = placerFor(to);
            var (ax, ay) = place(0, 0);
            var (bx, by) = place(1, 1);
            double left = Math.Min(ax, bx), right = Math.Max(ax, bx), bottom = Math.Min(ay, by), top = Math.Max(ay, by);
            double sx = (right - left) / (r - l), sy = (top - bottom) / (t - b);
            fpdf_edit.FPDFPageObjTransform(o, sx, 0, 0, sy, left - sx * l, bottom - sy * b);
            return true;
        });
    }

    /// <summary>
    /// Takes a picture read by <see cref="GetPictures"/> off its page. False, with nothing changed,
    /// when the page no longer has that picture where it was.
    /// </summary>
    public bool RemovePicture(PagePicture picture)
    {
        if (picture is null)
            return false;
        return PlaceOnPage(picture.PageIndex, (page, _, shown) =>
        {
            if (FindPicture(page, picture, shown) is not { } o || fpdf_edit.FPDFPageRemoveObject(page, o) == 0)
                return false;
            // Once off the page the object is ours to free.
            fpdf_edit.FPDFPageObjDestroy(o);
            return true;
        });
    }

    /// <summary>
    /// Words written into a box, wrapped at its width, in <paramref name="fontSize"/>-point Liberation
    /// Sans. On a page shown upright they form one of NorroNix's own paragraphs, so the paragraph
    /// editor can change them later.
    /// </summary>
    public TextBoxResult AddTextBox(int pageIndex, PageRect box, string text, double fontSize, InkColor color)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        text = CleanEditText(text);
        box = box.Normalized;
        if (text.Trim().Length == 0)
            return TextBoxResult.Failure("Type the words for the text box first.");
        if (text.Length > MaxTextBoxChars)
            return TextBoxResult.Failure($"That's more text than fits in one text box ({MaxTextBoxChars:N0} characters).");
        if (box.IsEmpty)
            return TextBoxResult.Failure("Drag out a box on the page for the words to go in.");
        // Sizes are held to 4 to 144 points.
        float size = (float)Math.Clamp(double.IsFinite(fontSize) ? fontSize : 12, 4, 144);

        TextBoxResult result = TextBoxResult.Failure("NorroNix couldn't read this page.");
        PlaceOnPage(pageIndex, (page, placerFor, _) =>
        {
            if (FallbackFont(TextBoxFace) is not { } font)
            {
                result = TextBoxResult.Failure("NorroNix couldn't load a font for the text box.");
                return false;
            }
            FpdfPageobjectT? NewText(string s)
            {
                var o = fpdf_edit.FPDFPageObjCreateTextObj(_document, font, size);
                if (o is null || o.__Instance == IntPtr.Zero) return null;
                var wide = ToWide(s);
                fpdf_edit.FPDFTextSetText(o, ref wide[0]);
                return o;
            }
            double Measure(string s)
            {
                if (s.Length == 0 || NewText(s) is not { } probe) return 0;
                float l = 0, b = 0, r = 0, t = 0;
                double width = fpdf_edit.FPDFPageObjGetBounds(probe, ref l, ref b, ref r, ref t) != 0 ? r - l : 0;
                fpdf_edit.FPDFPageObjDestroy(probe);
                return width;
            }

            // The box in page space: its top-left corner, the way the lines run, and the way down.
            var place = placerFor(box);
            var origin = place(0, 0);
            var across = place(1, 0);
            var down = place(0, 1);
            double boxWidth = Distance(origin, across), boxHeight = Distance(origin, down);
            if (boxWidth <= 0 || boxHeight <= 0)
            {
                result = TextBoxResult.Failure("Drag out a box on the page for the words to go in.");
                return false;
            }
            double ux = (across.X - origin.X) / boxWidth, uy = (across.Y - origin.Y) / boxWidth;
            double dx = (down.X - origin.X) / boxHeight, dy = (down.Y - origin.Y) / boxHeight;
            // Baselines 1.2 times the size apart; the first sits the font's ascent below the top
            // edge, and a line's descent reaches about a fifth of the size below its baseline.
            double gap = 1.2 * size, ascent = 0.905 * size, descent = 0.212 * size;
            var lines = TextLayout.WrapWithEnds(text, boxWidth, boxWidth, Measure);
            // Only a page shown upright gets the paragraph's mark, which the editor reads in page space.
            bool upright = Math.Abs(ux - 1) < 1e-9 && Math.Abs(uy) < 1e-9 && Math.Abs(dx) < 1e-9 && Math.Abs(dy + 1) < 1e-9;
            var layout = new Geometry(origin.X, origin.X, origin.X + boxWidth, gap, TextAlign.Left);
            int id = NextParagraphId(page);
            for (int k = 0; k < lines.Count; k++)
            {
                var (line, end) = lines[k];
                if (line.Length == 0) continue;
                if (NewText(line) is not { } o)
                {
                    result = TextBoxResult.Failure("NorroNix couldn't write the words. Nothing was changed.");
                    return false;
                }
                double depth = ascent + k * gap;
                fpdf_edit.FPDFPageObjTransform(o, ux, uy, -dx, -dy, origin.X + depth * dx, origin.Y + depth * dy);
                fpdf_edit.FPDFPageObjSetFillColor(o, color.R, color.G, color.B, 255);
                if (upright) WriteMark(_document, o, id, k, end, layout);
                fpdf_edit.FPDFPageInsertObject(page, o);
            }
            bool runsPast = ascent + (lines.Count - 1) * gap + descent > boxHeight;
            result = new TextBoxResult(true,
                runsPast ? "Text box added. The words run past the bottom of the box you drew." : "Text box added.",
                lines.Count, runsPast);
            return true;
        });
        return result;
    }

    // -------------------------------------------------------------------
    // The working parts
    // -------------------------------------------------------------------

    /// <summary>
    /// Changes one page through <paramref name="edit"/> and writes its content again. The edit is
    /// given the page, a placer for any box in fractions of the page as shown, and the shown size.
    /// When the edit fails nothing is written, and what it put on the page goes with the page.
    /// </summary>
    private bool PlaceOnPage(int pageIndex, Func<FpdfPageT, Func<PageRect, Placer>, (double Width, double Height), bool> edit)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (GetPageSize(pageIndex) is not { } shown)
            return false;
        bool done = WithPage(pageIndex, page =>
        {
            var raw = RawSize(page);
            Placer placerFor(PageRect box) => PlacerFor(raw, new PageRect(0, 0, shown.Width, shown.Height), box);
            return edit(page, placerFor, shown) && fpdf_edit.FPDFPageGenerateContent(page) != 0;
        });
        if (done)
            MarkModified();
        return done;
    }

    /// <summary>
    /// A new image object, filled by <paramref name="fill"/>, stretched over the box
    /// <paramref name="place"/> stands for with its top edge up as the page is shown.
    /// </summary>
    private bool InsertImage(FpdfPageT page, Placer place, Func<FpdfPageobjectT, bool> fill)
    {
        var o = fpdf_edit.FPDFPageObjNewImageObj(_document);
        if (o is null || o.__Instance == IntPtr.Zero)
            return false;
        if (!fill(o))
        {
            fpdf_edit.FPDFPageObjDestroy(o);
            return false;
        }
        // An image fills the unit square: its bottom-left corner goes to the box's bottom-left,
        // its bottom-right and top-left corners likewise.
        var (blx, bly) = place(0, 1);
        var (brx, bry) = place(1, 1);
        var (tlx, tly) = place(0, 0);
        fpdf_edit.FPDFPageObjTransform(o, brx - blx, bry - bly, tlx - blx, tly - bly, blx, bly);
        fpdf_edit.FPDFPageInsertObject(page, o);
        return true;
    }

    /// <summary>BGRA pixels with alpha multiplied in, put on the page as an image over the box.</summary>
    private unsafe bool AddPixels(int pageIndex, PageRect box, RenderedPage image)
    {
        // PDFium takes BGRA with plain alpha, so the colours are divided back out of it; a fully
        // see-through pixel stays see-through.
        int width = image.Width, height = image.Height;
        var plain = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int from = y * image.Stride + x * 4, to = (y * width + x) * 4;
                byte alpha = image.Pixels[from + 3];
                plain[to + 3] = alpha;
                if (alpha == 0) continue;
                for (int c = 0; c < 3; c++)
                    plain[to + c] = (byte)Math.Min(255, image.Pixels[from + c] * 255 / alpha);
            }
        }

        return PlaceOnPage(pageIndex, (page, placerFor, _) => InsertImage(page, placerFor(box), o =>
        {
            fixed (byte* first = plain)
            {
                var bitmap = fpdfview.FPDFBitmapCreateEx(width, height, fpdfview.FPDFBitmap_BGRA, (nint)first, width * 4);
                if (IsNull(bitmap))
                    return false;
                // The image takes its own copy of the pixels.
                try { return fpdf_edit.FPDFImageObjSetBitmap(o, bitmap!) != 0; }
                finally { fpdfview.FPDFBitmapDestroy(bitmap!); }
            }
        }));
    }

    /// <summary>The image objects of a page, in page order, where they are shown and their size in pixels.</summary>
    private static List<PagePicture> Pictures(FpdfPageT page, int pageIndex, (double Width, double Height) shown)
    {
        var pictures = new List<PagePicture>();
        for (int i = 0, n = Math.Min(fpdf_edit.FPDFPageCountObjects(page), MaxPageObjects); i < n; i++)
        {
            var obj = fpdf_edit.FPDFPageGetObject(page, i);
            if (obj is null || obj.__Instance == IntPtr.Zero || fpdf_edit.FPDFPageObjGetType(obj) != PageObjectImage) continue;
            float left = 0, bottom = 0, right = 0, top = 0;
            uint width = 0, height = 0;
            if (fpdf_edit.FPDFPageObjGetBounds(obj, ref left, ref bottom, ref right, ref top) == 0
                || fpdf_edit.FPDFImageObjGetImagePixelSize(obj, ref width, ref height) == 0) continue;
            pictures.Add(new PagePicture(pageIndex, i, ToDisplay(page, shown, left, bottom, right, top), (int)width, (int)height));
        }
        return pictures;
    }

    /// <summary>
    /// The image object <paramref name="picture"/> was read from, if the page still has it: an image
    /// at the same place in page order, of the same pixel size, where it was shown.
    /// </summary>
    private static FpdfPageobjectT? FindPicture(FpdfPageT page, PagePicture picture, (double Width, double Height) shown)
    {
        const double Slack = 0.002;
        if (picture.ObjectIndex < 0 || picture.ObjectIndex >= Math.Min(fpdf_edit.FPDFPageCountObjects(page), MaxPageObjects))
            return null;
        var here = Pictures(page, picture.PageIndex, shown).FirstOrDefault(p => p.ObjectIndex == picture.ObjectIndex);
        if (here is null || here.PixelWidth != picture.PixelWidth || here.PixelHeight != picture.PixelHeight
            || Math.Abs(here.Bounds.Left - picture.Bounds.Left) > Slack || Math.Abs(here.Bounds.Top - picture.Bounds.Top) > Slack
            || Math.Abs(here.Bounds.Right - picture.Bounds.Right) > Slack || Math.Abs(here.Bounds.Bottom - picture.Bounds.Bottom) > Slack)
            return null;
        return fpdf_edit.FPDFPageGetObject(page, picture.ObjectIndex);
    }

    /// <summary>The next paragraph id free on the page: one past the highest NorroNix has marked there.</summary>
    private static int NextParagraphId(FpdfPageT page)
    {
        int highest = 0;
        for (int i = 0, n = Math.Min(fpdf_edit.FPDFPageCountObjects(page), MaxPageObjects); i < n; i++)
        {
            var obj = fpdf_edit.FPDFPageGetObject(page, i);
            if (obj is null || obj.__Instance == IntPtr.Zero || fpdf_edit.FPDFPageObjGetType(obj) != ObjectText) continue;
            if (ReadMark(obj) is { } mark) highest = Math.Max(highest, mark.Id);
        }
        return highest + 1;
    }

    /// <summary>
    /// A TrueType font handed in by the caller, loaded into this document once and kept with the
    /// fallback fonts, which close with the document; null when PDFium can't load it.
    /// </summary>
    private FpdfFontT? LoadedFont(byte[] data)
    {
        string key = "font:" + Convert.ToHexString(SHA256.HashData(data));
        if (_fallbackFonts.TryGetValue(key, out var loaded))
            return loaded;
        var font = fpdf_edit.FPDFTextLoadFont(_document, data, (uint)data.Length, FontTrueType, 1);
        if (font is null || font.__Instance == IntPtr.Zero)
            return null;
        _fallbackFonts[key] = font;
        return font;
    }
}
