using PDFiumCore;

namespace NorroNix.Engine;

// Words read off a picture of a page (Scan & OCR) put back on the page as text that can't be
// seen, so the page looks the same but can be searched, selected and copied.
public sealed partial class PdfDocument
{
    /// <summary>
    /// Writes each recognised word onto the page as invisible text stretched over the box it was
    /// read from (fractions of the page as shown). False when there are none, more than
    /// <see cref="MaxOcrWordsPerPage"/>, or the page can't be changed.
    /// </summary>
    public bool AddRecognizedText(int pageIndex, IReadOnlyList<OcrWord> words)
    {
        var usable = (words ?? []).Where(w => !string.IsNullOrWhiteSpace(w.Text) && !w.Box.Normalized.IsEmpty).ToList();
        if (usable.Count == 0 || usable.Count > MaxOcrWordsPerPage)
            return false;
        return PlaceOnPage(pageIndex, (page, placerFor, _) =>
        {
            foreach (var word in usable)
            {
                var o = fpdf_edit.FPDFPageObjNewTextObj(_document, "Helvetica", 100f);
                if (o is null || o.__Instance == IntPtr.Zero)
                    return false;
                var wide = ToWide(word.Text.Trim());
                fpdf_edit.FPDFTextSetText(o, ref wide[0]);
                fpdf_edit.FPDFTextObjSetTextRenderMode(o, TextRenderInvisible);
                float left = 0, bottom = 0, right = 0, top = 0;
                if (fpdf_edit.FPDFPageObjGetBounds(o, ref left, ref bottom, ref right, ref top) == 0 || right <= left || top <= bottom)
                {
                    fpdf_edit.FPDFPageObjDestroy(o);
                    continue;
                }
                // The word's ink is stretched over the box: its bottom-left corner to the box's,
                // its width along the box's bottom edge and its height up the box's side.
                var place = placerFor(word.Box.Normalized);
                var (blx, bly) = place(0, 1);
                var (brx, bry) = place(1, 1);
                var (tlx, tly) = place(0, 0);
                double width = right - left, height = top - bottom;
                fpdf_edit.FPDFPageObjTransform(o, 1, 0, 0, 1, -left, -bottom);
                fpdf_edit.FPDFPageObjTransform(o, (brx - blx) / width, (bry - bly) / width,
                    (tlx - blx) / height, (tly - bly) / height, blx, bly);
                fpdf_edit.FPDFPageInsertObject(page, o);
            }
            return true;
        });
    }
}
