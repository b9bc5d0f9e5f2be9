using NorroNix.Engine.Cos;
using PDFiumCore;

namespace NorroNix.Engine;

// Organising pages: turning, removing, moving and adding them in the open PDF, and making new
// PDFs from some or all of the pages of open ones. PDFium does the page work; after a change
// the page count is read again and the text read so far is dropped, since page numbers and
// rotation both shape it.
public sealed partial class PdfDocument
{
    /// <summary>
    /// Turns the listed pages by whole quarter turns, clockwise; negative turns go anticlockwise,
    /// so -1 is a quarter turn left. A page listed twice is turned once. The turn is written to
    /// each page's own /Rotate, so it is kept when the PDF is saved. False when a page isn't in
    /// the document or couldn't be read.
    /// </summary>
    public bool RotatePages(IReadOnlyList<int> indices, int quarterTurns)
    {
        ArgumentNullException.ThrowIfNull(indices);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var pages = indices.Distinct().ToList();
        if (pages.Count == 0 || pages.Any(i => (uint)i >= (uint)PageCount)) return false;
        // Any number of turns comes down to 0 to 3 clockwise: -1 becomes 3, 5 becomes 1.
        int turn = ((quarterTurns % 4) + 4) % 4;
        // One job for all the pages, so nothing else sees some of them turned and others not.
        bool turned = Pdfium.Run(() => pages.All(index => WithPage(index, page =>
        {
            int now = ((fpdf_edit.FPDFPageGetRotation(page) % 4) + 4) % 4;
            fpdf_edit.FPDFPageSetRotation(page, (now + turn) % 4);
            return true;
        })));
        MarkModified();
        return turned;
    }

    /// <summary>
    /// Removes the listed pages. A PDF keeps at least one page, so a list that names every page
    /// is refused, as is one naming a page that isn't there.
    /// </summary>
    public bool DeletePages(IReadOnlyList<int> indices)
    {
        ArgumentNullException.ThrowIfNull(indices);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Last page first, so the pages still to go keep their numbers while the others are
        // taken out.
        var pages = indices.Distinct().OrderDescending().ToList();
        if (pages.Count == 0 || pages.Count >= PageCount || pages.Any(i => (uint)i >= (uint)PageCount)) return false;
        bool deleted = Pdfium.Run(() =>
        {
            if (_disposed) return false;
            int before = fpdfview.FPDF_GetPageCount(_document);
            foreach (int index in pages) fpdf_edit.FPDFPageDelete(_document, index);
            return fpdfview.FPDF_GetPageCount(_document) == before - pages.Count;
        });
        RefreshPageCount();
        MarkModified();
        return deleted;
    }

    /// <summary>
    /// Moves the listed pages, in the order listed, so that the first of them becomes page
    /// <paramref name="destination"/> once they have been taken out: with 10 pages, moving pages
    /// 0 and 1 to 3 gives 2, 3, 4, 0, 1, 5, ... Each page may be listed once.
    /// </summary>
    public bool MovePages(IReadOnlyList<int> indices, int destination)
    {
        ArgumentNullException.ThrowIfNull(indices);
        ObjectDisposedException.ThrowIf(_disposed, this);
        int[] pages = [.. indices];
        if (pages.Length == 0 || pages.Distinct().Count() != pages.Length
            || pages.Any(i => (uint)i >= (uint)PageCount)
            || destination < 0 || destination > PageCount - pages.Length) return false;
        bool moved = Pdfium.Run(() => !_disposed
            && fpdf_edit.FPDF_MovePages(_document, ref pages[0], (ulong)pages.Length, destination) != 0);
        if (moved) MarkModified();
        return moved;
    }

    /// <summary>
    /// Adds an empty page of the given size, in points, so that it becomes page
    /// <paramref name="at"/> (the page count puts it at the end).
    /// </summary>
    public bool InsertBlankPage(int at, double width, double height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if ((uint)at > (uint)PageCount || !IsUsable(width) || !IsUsable(height) || PageCount >= MaxPages) return false;
        bool added = Pdfium.Run(() =>
        {
            if (_disposed) return false;
            var page = fpdf_edit.FPDFPageNew(_document, at, width, height);
            if (IsNull(page)) return false;
            // The page is in the document's page tree now; the handle is only let go.
            fpdfview.FPDF_ClosePage(page!);
            return true;
        });
        RefreshPageCount();
        MarkModified();
        return added;
    }

    /// <summary>
    /// Copies every page of <paramref name="source"/>, in its order, into this PDF so that its
    /// first page becomes page <paramref name="at"/> (the page count puts them at the end). The
    /// source isn't changed.
    /// </summary>
    public bool InsertPages(int at, PdfDocument source)
    {
        ArgumentNullException.ThrowIfNull(source);
        ObjectDisposedException.ThrowIf(_disposed, this);
        ObjectDisposedException.ThrowIf(source._disposed, source);
        if ((uint)at > (uint)PageCount || source.PageCount == 0 || PageCount + source.PageCount > MaxPages) return false;
        int expected = PageCount + source.PageCount;
        // A null page range takes every page.
        bool inserted = Pdfium.Run(() => !_disposed && !source._disposed
            && fpdf_ppo.FPDF_ImportPages(_document, source._document, null, at) != 0);
        RefreshPageCount();
        MarkModified();
        // The copied widgets still point at fields of the source's form, which this one doesn't
        // list yet: the form repair joins them in.
        if (inserted && PageCount == expected && SaveToBytes(incremental: false) is { } merged
            && FormRepair.Fix(merged, [new(at, source.PageCount, () => source.SaveToBytes() ?? [])]) is var repaired
            && !ReferenceEquals(repaired, merged))
            ReplaceContents(repaired, replaceFormCache: true);
        return inserted && PageCount == expected;
    }

    /// <summary>
    /// The listed pages, in the order given, as a PDF of their own; a page listed twice is there
    /// twice. This PDF isn't changed. Null when a page isn't in the document or the new PDF
    /// couldn't be made.
    /// </summary>
    public byte[]? ExtractPages(IReadOnlyList<int> indices)
    {
        ArgumentNullException.ThrowIfNull(indices);
        ObjectDisposedException.ThrowIf(_disposed, this);
        int[] pages = [.. indices];
        if (pages.Length == 0 || pages.Length > MaxPages || pages.Any(i => (uint)i >= (uint)PageCount)) return null;
        return MadeFrom(made => Pdfium.Run(() => !_disposed
            && fpdf_ppo.FPDF_ImportPagesByIndex(made, _document, ref pages[0], (ulong)pages.Length, 0) != 0), pages.Length);
    }

    /// <summary>
    /// Every page of every document, document by document in the order given, as one new PDF.
    /// The documents aren't changed. <paramref name="progress"/> hears how many documents have
    /// been added so far. Null when there's nothing to combine, the pages are more than one PDF
    /// takes, it is cancelled, or the PDF couldn't be made.
    /// </summary>
    public static byte[]? Combine(IReadOnlyList<PdfDocument> documents, IProgress<int>? progress = null,
        CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(documents);
        long total = documents.Sum(d => (long)d.PageCount);
        if (documents.Count == 0 || total == 0 || total > MaxPages) return null;
        var imports = new List<FormRepair.Import>();
        foreach (var document in documents)
            imports.Add(new(imports.Sum(i => i.Count), document.PageCount, () => document.SaveToBytes() ?? []));
        var combined = MadeFrom(made =>
        {
            int at = 0;
            for (int i = 0; i < documents.Count; i++)
            {
                if (cancel.IsCancellationRequested) return false;
                var source = documents[i];
                ObjectDisposedException.ThrowIf(source._disposed, source);
                // One job per document, so the viewer can still draw between them on a long
                // combine.
                if (!Pdfium.Run(() => !source._disposed
                    && fpdf_ppo.FPDF_ImportPages(made, source._document, null, at) != 0)) return false;
                at += source.PageCount;
                progress?.Report(i + 1);
            }
            return !cancel.IsCancellationRequested;
        }, (int)total);
        // Each document's fields come along with its pages, joined into the new PDF's form.
        return combined is null ? null : FormRepair.Fix(combined, imports);
    }

    /// <summary>
    /// A new PDF: an empty document is filled by <paramref name="fill"/> (which runs its own
    /// PDFium jobs), written out in full, and opened again to check it holds
    /// <paramref name="expectedPages"/> pages. Null when any step fails.
    /// </summary>
    static unsafe byte[]? MadeFrom(Func<FpdfDocumentT, bool> fill, int expectedPages)
    {
        var created = Pdfium.Run(() => fpdf_edit.FPDF_CreateNewDocument());
        if (IsNull(created)) return null;
        var document = created!;
        byte[]? bytes;
        // Held as a document of its own, with no file buffer behind it, so saving and closing go
        // the usual way.
        using (var made = new PdfDocument(document, null, 0, 0))
        {
            if (!fill(document)) return null;
            made.RefreshPageCount();
            if (made.PageCount != expectedPages) return null;
            bytes = made.SaveToBytes(incremental: false);
        }
        if (bytes is null) return null;
        using var check = Open(bytes).Document;
        return check?.PageCount == expectedPages ? bytes : null;
    }
}
