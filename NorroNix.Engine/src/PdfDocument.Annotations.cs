/*
 * Works on one PDF in two forms: the parsed object model (CosDocument) and the PDFium handle
 * behind this instance. The static walkers fill in missing descriptions. They put a shallow copy
 * of each changed link or form-field dictionary into an overrides map keyed by object number, so
 * the original dictionaries stay as they are. They can also list form fields that still have no
 * description. GetFigures reads Figure elements from the structure tree and measures each one from
 * its page's marked-content bounds. The instance methods read bookmarks and comments through
 * PDFium, and add, edit or delete annotations; after a successful change, MarkModified is called.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using PDFiumCore;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine;

/// <summary>A PDF file opened in memory.</summary>
public sealed partial class PdfDocument : IDisposable
{
    /// <summary>
    /// Gives each Link annotation that has no non-empty Contents a spoken label: its URI, its
    /// target page, or just "Link". The label goes into a copy stored in overrides.
    /// </summary>
    private static void DescribeLinks(
        CosDocument cos,
        List<CosDict> pages,
        List<CosRef> pageRefs,
        Dictionary<int, CosObject> overrides)
    {
        // Maps each page's object number to its zero-based index. ToDictionary throws
        // ArgumentException if two entries in pageRefs share a number.
        var pageOf = pageRefs
            .Select((r, i) => (r.Number, i))
            .ToDictionary(x => x.Number, x => x.i);

        foreach (var page in pages)
        {
            // A page whose Annots is absent, or does not resolve to an array, is skipped.
            if (cos.Resolve(page["Annots"]) is not CosArray annots)
            {
                continue;
            }
            // Only indirect references are taken, because the override is keyed by the
            // annotation's object number; inline dictionaries have none.
            foreach (var annotRef in annots.Items.OfType<CosRef>())
            {
                if (cos.ResolveDict(annotRef) is not { } annot
                    || cos.Resolve(annot["Subtype"]) is not CosName { Value: "Link" })
                {
                    continue;
                }
                // An existing description is kept, but an empty Contents string counts as missing.
                if (cos.Resolve(annot["Contents"]) is CosString { Bytes.Length: > 0 })
                {
                    continue;
                }

                var action = cos.ResolveDict(annot["A"]);
                // The annotation's own Dest is used first, and the action's D only when Dest is
                // absent.
                var destination = cos.Resolve(annot["Dest"]) ?? cos.Resolve(action?["D"]);
                var uri = cos.Resolve(action?["URI"]) as CosString;
                string label;
                // A URI wins over a page target. For a Dest of [12 0 R /XYZ …] where object 12 is
                // the third page, the label is "Link to page 3". A named destination is not an
                // array whose first item is a reference, so it falls through to plain "Link".
                if (uri is not null)
                {
                    label = "Link to " + uri.AsText();
                }
                else if (destination is CosArray { Items: [CosRef pageRef, ..] }
                         && pageOf.TryGetValue(pageRef.Number, out var target))
                {
                    label = $"Link to page {target + 1}";
                }
                else
                {
                    label = "Link";
                }
                // The label is capped at 300 characters, so a very long URI is cut.
                label = label.Length > 300 ? label[..300] : label;

                var replacement = annot.ShallowCopy();
                replacement["Contents"] = CosString.Text(label);
                // If the same annotation is referenced from several pages, the later copy replaces
                // the earlier one under the same number.
                overrides[annotRef.Number] = replacement;
            }
        }
    }

    /// <summary>
    /// Walks the AcroForm field tree and builds each field's fully qualified name. For each named
    /// field with an empty or absent TU, it sets TU from the labels entry with that name, writing a
    /// copy into overrides.
    /// </summary>
    private static void DescribeFields(
        CosDocument cos,
        Dictionary<string, string> labels,
        Dictionary<int, CosObject> overrides)
    {
        void Walk(CosObject item, string parent, int depth)
        {
            // Direct (non-reference) kids are skipped because an override needs an object number.
            // This depth cap is the only stop for a cycle in Kids.
            if (depth > MaxBookmarkDepth || item is not CosRef r
                || cos.ResolveDict(r) is not { } field)
            {
                return;
            }
            var partial = (cos.Resolve(field["T"]) as CosString)?.AsText();
            // A field without T takes its parent's name unchanged. With parent "address" and T
            // "city" the name is "address.city"; at the top level, "" and "name" give "name".
            var fullName = partial is null ? parent : parent.Length == 0 ? partial : parent + "." + partial;
            // The label is trimmed, and a blank label is ignored rather than written.
            if (partial is not null
                && cos.Resolve(field["TU"]) is not CosString { Bytes.Length: > 0 }
                && labels.TryGetValue(fullName, out var label)
                && label.Trim().Length > 0)
            {
                var replacement = field.ShallowCopy();
                replacement["TU"] = CosString.Text(label.Trim());
                overrides[r.Number] = replacement;
            }
            // The walk goes into Kids whether or not this field got a label.
            if (cos.Resolve(field["Kids"]) is CosArray kids)
            {
                foreach (var kid in kids.Items)
                {
                    Walk(kid, fullName, depth + 1);
                }
            }
        }
        // Without an AcroForm dictionary or a Fields array there is nothing to describe.
        if (cos.ResolveDict(cos.Catalog["AcroForm"]) is not { } acroForm
            || cos.Resolve(acroForm["Fields"]) is not CosArray fields)
        {
            return;
        }
        foreach (var field in fields.Items)
        {
            Walk(field, "", 0);
        }
    }

    /// <summary>
    /// Walks the fields and names them exactly as DescribeFields does. It collects, in tree order,
    /// the full name of each field with its own T and no non-empty TU; repeated names are kept. A
    /// document without a form gives an empty list.
    /// </summary>
    private static List<string> FieldsWithoutDescriptions(CosDocument cos)
    {
        var missing = new List<string>();
        void Walk(CosObject item, string parent, int depth)
        {
            if (depth > MaxBookmarkDepth || item is not CosRef r
                || cos.ResolveDict(r) is not { } field)
            {
                return;
            }
            var partial = (cos.Resolve(field["T"]) as CosString)?.AsText();
            var fullName = partial is null ? parent : parent.Length == 0 ? partial : parent + "." + partial;
            if (partial is not null
                && cos.Resolve(field["TU"]) is not CosString { Bytes.Length: > 0 })
            {
                missing.Add(fullName);
            }
            if (cos.Resolve(field["Kids"]) is CosArray kids)
            {
                foreach (var kid in kids.Items)
                {
                    Walk(kid, fullName, depth + 1);
                }
            }
        }
        if (cos.ResolveDict(cos.Catalog["AcroForm"]) is not { } acroForm
            || cos.Resolve(acroForm["Fields"]) is not CosArray fields)
        {
            return missing;
        }
        foreach (var field in fields.Items)
        {
            Walk(field, "", 0);
        }
        return missing;
    }

    private List<PdfFigure> GetFigures(CosDocument cos, List<CosRef> pageRefs)
    {
        var figures = new List<PdfFigure>();
        if (cos.ResolveDict(cos.Catalog["StructTreeRoot"]) is not { } root)
        {
            return figures;
        }
        // roles may be null; roles?[role] then yields null and the mapping loop below does not
        // run.
        var roles = cos.ResolveDict(root["RoleMap"]);
        var pageIndex = pageRefs.Select((r, i) => (r.Number, i)).ToDictionary(x => x.Number, x => x.i);

        // One entry for each figure found: its object number, page index, marked-content ids and
        // Alt text ("" when absent).
        var found = new List<(int Element, int Page, HashSet<int> Ids, string Text)>();
        // Only indirect objects are tracked; direct objects cannot be revisited by reference.
        var seen = new HashSet<int>();

        // Goes down the structure tree carrying the page each element inherits from the elements
        // above it, and records every Figure (after the role map) that is an object of its own:
        // its number, page, marked-content ids and description. The seen set and the depth cap
        // stop a cyclic or very deep tree.
        void Walk(CosObject k, int? page, int depth)
        {
            if (depth > MaxBookmarkDepth || (k is CosRef r && !seen.Add(r.Number)))
            {
                return;
            }
            switch (cos.Resolve(k))
            {
                case CosArray kids:
                    foreach (var kid in kids.Items)
                    {
                        Walk(kid, page, depth + 1);
                    }
                    break;
                // Marked-content and object references carry no S, so only elements get here.
                case CosDict element when cos.Resolve(element["S"]) is CosName type:
                    // An element's own Pg replaces the inherited page. Because page is reassigned
                    // here, its descendants inherit the new value.
                    if (element["Pg"] is CosRef pg && pageIndex.TryGetValue(pg.Number, out var onPage))
                    {
                        page = onPage;
                    }
                    // For example, RoleMap /Photo → /Image and /Image → /Figure yield Figure after
                    // two hops. A name mapped to itself ends the loop, and the loop stops after 8
                    // hops.
                    var role = type.Value;
                    // A custom role maps to a standard one, possibly through a few steps.
                    for (var hop = 0; hop < 8 && cos.Resolve(roles?[role]) is CosName mapped && mapped.Value != role; hop++)
                    {
                        role = mapped.Value;
                    }
                    // Figures that are direct objects, or whose page is still unknown, are not
                    // recorded.
                    if (role == "Figure" && k is CosRef figure && page is { } figurePage)
                    {
                        var ids = new HashSet<int>();
                        CollectMcids(cos, element["K"] ?? CosNull.Instance, ids, 0);
                        found.Add((figure.Number, figurePage, ids,
                            (cos.Resolve(element["Alt"]) as CosString)?.AsText() ?? ""));
                    }
                    // The walk still descends into a figure's children, so a figure nested inside
                    // another is also found.
                    Walk(element["K"] ?? CosNull.Instance, page, depth + 1);
                    break;
            }
        }
        Walk(root["K"] ?? CosNull.Instance, null, 0);

        // Figures are grouped by page so each page is opened only once to measure marked content.
        foreach (var group in found.GroupBy(x => x.Page))
        {
            // An unknown page size falls back to 612 by 792.
            var shown = GetPageSize(group.Key) ?? (612d, 792d);
            var bounds = WithPage(group.Key, page => MarkedContentBounds(page, shown))
                ?? new Dictionary<int, PageRect>();
            foreach (var (element, _, ids, text) in group)
            {
                // The figure's extent is the union of the rectangles of those of its ids that have
                // bounds on the page. For ids {3, 4} it is rect 3 united with rect 4. When none
                // match, DefaultIfEmpty yields a default PageRect, and the figure is still listed.
                var extent = ids
                    .Where(bounds.ContainsKey)
                    .Select(id => bounds[id])
                    .DefaultIfEmpty()
                    .Aggregate((a, b) => a.Union(b));
                figures.Add(new PdfFigure(element, group.Key, extent, text));
            }
        }
        // The result is sorted by page, then by top edge within a page.
        return figures.OrderBy(f => f.PageIndex).ThenBy(f => f.Bounds.Top).ToList();
    }

    /// <summary>
    /// Gathers marked-content ids from a K value. A number is an id itself, an array is searched
    /// item by item, and a dictionary adds only its MCID entry. Dictionaries without MCID, such as
    /// object references or child elements, add nothing.
    /// </summary>
    private static void CollectMcids(
        CosDocument cos, CosObject k, HashSet<int> mcids, int depth)
    {
        if (depth > 16)
        {
            return;
        }
        switch (cos.Resolve(k))
        {
            case CosNumber n:
                // The long value is cast to int, so a number outside the int range is truncated.
                mcids.Add((int)n.AsLong);
                break;
            case CosArray items:
                foreach (var item in items.Items)
                {
                    CollectMcids(cos, item, mcids, depth + 1);
                }
                break;
            case CosDict d when d["MCID"] is { } mcid:
                CollectMcids(cos, mcid, mcids, depth + 1);
                break;
        }
    }

    /// <summary>
    /// Returns null only for the listed exception types; any other exception from Load propagates.
    /// </summary>
    private static CosDocument? TryLoad(byte[] bytes)
    {
        try
        {
            return CosDocument.Load(bytes);
        }
        catch (Exception e) when (e is CosException or FormatException or OverflowException
            or ArgumentException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Treats a page as unchanged when its extracted text is equal and two renders at 400 have the
    /// same size with a mean absolute pixel-entry difference below 1.5. A total difference of 1200
    /// over 1000 entries gives 1.2 (same), while 2000 gives 2.0 (different). If the first render is
    /// null, the second is never made.
    /// </summary>
    private static bool SamePage(PdfDocument original, PdfDocument changed, int index)
    {
        if (original.GetPageText(index)?.Text != changed.GetPageText(index)?.Text)
        {
            return false;
        }
        var before = original.RenderPage(index, 400);
        var after = before is null ? null : changed.RenderPage(index, 400);
        if (before is null || after is null || before.Width != after.Width || before.Height != after.Height)
        {
            return false;
        }
        long difference = 0;
        for (var i = 0; i < before.Pixels.Length; i++)
        {
            difference += Math.Abs(before.Pixels[i] - after.Pixels[i]);
        }
        // With zero pixel entries, 0/0 is NaN, the comparison is false, and the page counts as
        // changed.
        return (double)difference / before.Pixels.Length < 1.5;
    }

    /// <summary>
    /// Formats zero-based page indexes as one-based text, such as "Page 3" or "Pages 1, 2, 5".
    /// </summary>
    private static string Pages(IReadOnlyList<int> pages) =>
        pages.Count == 1 ? $"Page {pages[0] + 1}" : $"Pages {PagesList(pages)}";

    /// <summary>
    /// Up to eight pages are listed in full. Ten pages give "1, 2, 3, 4, 5, 6 and 4 more"; the
    /// count uses N0 in the current culture.
    /// </summary>
    private static string PagesList(IReadOnlyList<int> pages) =>
        pages.Count <= 8
            ? string.Join(", ", pages.Select(p => (p + 1).ToString(CultureInfo.InvariantCulture)))
            : $"{string.Join(", ", pages.Take(6).Select(p => (p + 1).ToString(CultureInfo.InvariantCulture)))} and {pages.Count - 6:N0} more";

    /// <summary>The document's language, in words rather than a code an author never chose.</summary>
    public static string LanguageName(string tag)
    {
        // An unknown tag is returned unchanged instead of throwing.
        try
        {
            return CultureInfo.GetCultureInfo(tag).DisplayName;
        }
        catch (CultureNotFoundException)
        {
            return tag;
        }
    }

    public IReadOnlyList<Bookmark> GetBookmarks()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // _disposed is checked again inside the callback, so a document disposed before the
        // callback runs yields an empty list.
        return Pdfium.Run(() => _disposed ? [] : ReadChildren(null, 0, []));
    }

    /// <summary>
    /// Reads the bookmark tree depth first. The seen set of native handles is shared by the whole
    /// tree, so the total count across all levels is capped at MaxBookmarks.
    /// </summary>
    private List<Bookmark> ReadChildren(FpdfBookmarkT? parent, int depth, HashSet<nint> seen)
    {
        var children = new List<Bookmark>();
        if (depth >= MaxBookmarkDepth)
        {
            return children;
        }
        // seen.Add returns false for a handle met before, which ends this sibling chain and stops
        // a cyclic next-sibling link.
        for (var child = fpdf_doc.FPDFBookmarkGetFirstChild(_document, parent);
            child is not null && child.__Instance != IntPtr.Zero && seen.Count < MaxBookmarks
                && seen.Add(child.__Instance);
            child = fpdf_doc.FPDFBookmarkGetNextSibling(_document, child))
        {
            // Children are read before their parent's Bookmark is built, so handles enter seen in
            // document order.
            var nested = ReadChildren(child, depth + 1, seen);
            children.Add(new Bookmark(BookmarkTitle(child), BookmarkPage(child), nested));
        }
        return children;
    }

    /// <summary>
    /// The first call with no buffer returns the UTF-16LE byte length including the two-byte
    /// terminator. Length 2 or less means an empty title. More than 2002 bytes, i.e. over 1000
    /// characters, gives "(untitled)". Otherwise, for a length of 12, the last 2 bytes are dropped
    /// and the other 10 are read as 5 characters.
    /// </summary>
    private static unsafe string BookmarkTitle(FpdfBookmarkT bookmark)
    {
        var length = fpdf_doc.FPDFBookmarkGetTitle(bookmark, IntPtr.Zero, 0);
        if (length <= 2 || length > 2002)
        {
            return length > 2 ? "(untitled)" : "";
        }
        var buffer = new byte[(int)length];
        fixed (byte* destination = buffer)
        {
            fpdf_doc.FPDFBookmarkGetTitle(bookmark, (IntPtr)destination, length);
        }
        return MemoryMarshal.Cast<byte, char>(buffer.AsSpan(0, buffer.Length - 2)).ToString().Trim();
    }

    /// <summary>
    /// Uses the bookmark's own destination first, then its action's destination. It returns -1 when
    /// neither exists (for example, a URI action) or when the index is not below PageCount.
    /// </summary>
    private int BookmarkPage(FpdfBookmarkT bookmark)
    {
        var destination = fpdf_doc.FPDFBookmarkGetDest(_document, bookmark);
        if (destination is null || destination.__Instance == IntPtr.Zero)
        {
            var action = fpdf_doc.FPDFBookmarkGetAction(bookmark);
            if (action is not null && action.__Instance != IntPtr.Zero)
            {
                destination = fpdf_doc.FPDFActionGetDest(_document, action);
            }
        }
        if (destination is null || destination.__Instance == IntPtr.Zero)
        {
            return -1;
        }
        var index = fpdf_doc.FPDFDestGetDestPageIndex(_document, destination);
        return index >= 0 && index < PageCount ? index : -1;
    }

    public IReadOnlyList<PageComment> GetComments(int pageIndex)
    {
        // A null page size means the index is not a usable page, and the result is then empty.
        if (GetPageSize(pageIndex) is not { } size)
        {
            return Array.Empty<PageComment>();
        }
        return WithPage(pageIndex, page =>
        {
            var count = fpdf_annot.FPDFPageGetAnnotCount(page);
            var comments = new List<PageComment>();
            // The cap counts only kept comments, so skipped links and form fields do not use it
            // up.
            for (var i = 0; i < count && comments.Count < MaxCommentsPerPage; i++)
            {
                if (fpdf_annot.FPDFPageGetAnnot(page, i) is not { } annot)
                {
                    continue;
                }
                // The handle is closed in finally, which also runs when a non-comment is skipped
                // by continue.
                try
                {
                    var subtype = fpdf_annot.FPDFAnnotGetSubtype(annot);
                    // Links, form fields and pop-ups are not comments.
                    if (KindOf(subtype) is null) continue;
                    // Ink annotations are described by their strokes; every other kind is
                    // described by quads.
                    var quads = subtype == AnnotInk ? null : GetAnnotQuads(annot, size);
                    var inkStrokes = subtype == AnnotInk ? GetInkStrokes(annot, size) : null;
                    // Text is first taken from beneath the quads. If none is found, subtype 5
                    // alone falls back to its Contents passed through Base14.Text; others get
                    // null.
                    var text = quads is null
                        ? null
                        : GetCommentText(page, size, quads) is var lifted && !string.IsNullOrEmpty(lifted)
                            ? lifted
                            : subtype == 5 ? Base14.Text(AnnotString(annot, "Contents")) : null;
                    comments.Add(new PageComment(
                        pageIndex, i, subtype, GetCommentRect(annot, size), text, quads, GetCommentColor(annot),
                        AnnotString(annot, "Contents"), AnnotString(annot, "T"),
                        ParsePdfDate(AnnotString(annot, "M")) ?? ParsePdfDate(AnnotString(annot, "CreationDate")),
                        inkStrokes));
                }
                finally
                {
                    fpdf_annot.FPDFPageCloseAnnot(annot);
                }
            }
            // Sorting does not change each comment's Index, which remains its position among the
            // page's annotations and is what DeleteComment removes.
            return (IReadOnlyList<PageComment>)comments.OrderBy(c => c.Rect.Top).ToList();
        }) ?? Array.Empty<PageComment>();
    }

    public bool AddTextMarkup(
        int pageIndex, CommentKind kind, IReadOnlyList<PageRect> lines,
        InkColor color, string? note = null, string? author = null)
    {
        var subtype = kind switch
        {
            CommentKind.Highlight => AnnotHighlight,
            CommentKind.Underline => AnnotUnderline,
            CommentKind.StrikeOut => AnnotStrikeOut,
            CommentKind.Squiggly => AnnotSquiggly,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), "Only highlight, underline, strike out and squiggly mark text."),
        };
        // Empty rectangles are dropped and at most 10000 lines are kept. Nothing usable, or an
        // invalid page, returns false without touching the page.
        var usable = lines.Where(l => !l.IsEmpty).Take(10000).ToList();
        if (usable.Count == 0 || GetPageSize(pageIndex) is not { } size)
        {
            return false;
        }
        return AddComment(pageIndex, subtype, color, note, author, (page, annot) =>
        {
            var quads = new List<(double X, double Y)>();
            foreach (var line in usable)
            {
                // Each line becomes one quad whose corners, in the order top-left, top-right,
                // bottom-left, bottom-right, are converted from display to page coordinates.
                var topLeft = DisplayToPage(page, size, line.Left, line.Top);
                var topRight = DisplayToPage(page, size, line.Right, line.Top);
                var bottomLeft = DisplayToPage(page, size, line.Left, line.Bottom);
                var bottomRight = DisplayToPage(page, size, line.Right, line.Bottom);
                var quad = new FS_QUADPOINTSF
                {
                    X1 = (float)topLeft.X, Y1 = (float)topLeft.Y,
                    X2 = (float)topRight.X, Y2 = (float)topRight.Y,
                    X3 = (float)bottomLeft.X, Y3 = (float)bottomLeft.Y,
                    X4 = (float)bottomRight.X, Y4 = (float)bottomRight.Y,
                };
                try
                {
                    if (fpdf_annot.FPDFAnnotAppendAttachmentPoints(annot, quad) == 0)
                    {
                        // Returning false aborts the build, and AddComment then removes the
                        // half-made annotation.
                        return false;
                    }
                    quads.AddRange(new[] { topLeft, topRight, bottomLeft, bottomRight });
                }
                finally
                {
                    quad?.Dispose();
                }
            }
            // The annotation's rectangle is set from every collected corner point.
            return SetRect(annot, quads, 1);
        });
    }

    public bool AddNote(int pageIndex, double x, double y, string text, string? author = null)
    {
        if (string.IsNullOrWhiteSpace(text) || GetPageSize(pageIndex) is not { } size)
        {
            return false;
        }
        return AddComment(pageIndex, AnnotText, new InkColor(255, 212, 0), text, author, (page, annot) =>
        {
            // x and y are clamped to 0..1. The note rectangle spans from the anchor to 20 units
            // further in x and 20 lower in y.
            var anchor = DisplayToPage(page, size, Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
            return SetRect(annot, new[] { anchor, (anchor.X + 20, anchor.Y - 20) }, 0);
        });
    }

    public bool AddDrawing(
        int pageIndex, IReadOnlyList<IReadOnlyList<(double X, double Y)>> strokes,
        InkColor color, double lineWidth, string? author = null)
    {
        // Strokes with fewer than two points are dropped. A total above MaxDrawingPoints rejects
        // the whole drawing rather than cutting it.
        var usable = strokes.Where(s => s.Count >= 2).ToList();
        if (usable.Count == 0
            || usable.Sum(s => s.Count) > MaxDrawingPoints
            || GetPageSize(pageIndex) is not { } size)
        {
            return false;
        }
        // For example, a requested width of 30 becomes 20 and 0.1 becomes 0.5.
        var width = Math.Clamp(lineWidth, 0.5, 20);
        return AddComment(pageIndex, AnnotInk, color, null, author, (page, annot) =>
        {
            var extents = new List<(double X, double Y)>();
            foreach (var stroke in usable)
            {
                var points = stroke.Select(p => DisplayToPage(page, size,
                    Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1))).ToList();
                unsafe
                {
                    // Holds two floats (x, y) per point; it is freed in finally even when adding
                    // the stroke fails.
                    var buffer = (float*)NativeMemory.Alloc((nuint)(points.Count * 2), sizeof(float));
                    try
                    {
                        for (var i = 0; i < points.Count; i++)
                        {
                            buffer[i * 2] = (float)points[i].X;
                            buffer[i * 2 + 1] = (float)points[i].Y;
                        }
                        // The stroke call returns a negative value on failure, which aborts the
                        // drawing.
                        if (NativeAnnotations.FPDFAnnot_AddInkStroke(annot.__Instance, buffer, (nuint)points.Count) < 0)
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        NativeMemory.Free(buffer);
                    }
                }
                extents.AddRange(points);
            }
            // The border width is set after all strokes are added and is passed to SetRect with
            // the stroke points.
            fpdf_annot.FPDFAnnotSetBorder(annot, 0, 0, (float)width);
            return SetRect(annot, extents, width);
        });
    }

    public bool SetCommentText(PageComment comment, string text)
    {
        ArgumentNullException.ThrowIfNull(comment);
        // Null becomes "", and text longer than MaxCommentChars is cut. The modified date is
        // updated along with Contents.
        text = (text ?? "").Length > MaxCommentChars ? text[..MaxCommentChars] : text ?? "";
        var done = WithComment(comment, (_, annot) =>
            SetAnnotString(annot, "Contents", text) && SetAnnotString(annot, "M", PdfDate(DateTimeOffset.Now)));
        if (done)
        {
            MarkModified();
        }
        return done;
    }

    public bool DeleteComment(PageComment comment)
    {
        ArgumentNullException.ThrowIfNull(comment);
        var done = WithPage(comment.PageIndex, page =>
        {
            // IsSameComment also gives the index of the comment's popup; a negative index means
            // there is none to remove.
            if (!IsSameComment(page, comment, out var popup))
            {
                return false;
            }
            // Higher indexes first, since removing one shifts the rest down.
            return new[] { comment.Index, popup }
                .Where(i => i >= 0)
                .OrderByDescending(i => i)
                .All(i => fpdf_annot.FPDFPageRemoveAnnot(page, i) != 0);
        });
        if (done)
        {
            MarkModified();
        }
        return done;
    }

    /// <summary>
    /// Fills in an annotation's geometry after creation; returning false makes AddComment roll the
    /// annotation back.
    /// </summary>
    private delegate bool AnnotBuilder(FpdfPageT page, FpdfAnnotationT annot);

    /// <summary>
    /// Creates an annotation, then sets its colour, the print flag, the caller's geometry, its
    /// dates, and an optional note and author. The handle is always closed. If any step fails, the
    /// page's last annotation is removed, since that is where the new one was appended.
    /// </summary>
    private bool AddComment(
        int pageIndex, int subtype, InkColor color, string? note, string? author, AnnotBuilder build)
    {
        var done = WithPage(pageIndex, page =>
        {
            var annot = fpdf_annot.FPDFPageCreateAnnot(page, subtype);
            if (annot is null || annot.__Instance == IntPtr.Zero)
            {
                return false;
            }
            var written = false;
            try
            {
                // One timestamp serves as both M and CreationDate, so a new comment's two dates
                // are equal.
                var now = PdfDate(DateTimeOffset.Now);
                // The && chain stops at the first step that fails, and the steps after it do not
                // run.
                written = fpdf_annot.FPDFAnnotSetColor(
                              annot, FPDFANNOT_COLORTYPE.FPDFANNOT_COLORTYPE_Color,
                              color.R, color.G, color.B, 255) != 0
                    && fpdf_annot.FPDFAnnotSetFlags(annot, AnnotFlagPrint) != 0
                    && build(page, annot)
                    && SetAnnotString(annot, "M", now)
                    && SetAnnotString(annot, "CreationDate", now)
                    && (string.IsNullOrWhiteSpace(note)
                        || SetAnnotString(annot, "Contents", note.Length > MaxCommentChars ? note[..MaxCommentChars] : note))
                    && (string.IsNullOrWhiteSpace(author) || SetAnnotString(annot, "T", author.Trim()));
            }
            finally
            {
                fpdf_annot.FPDFPageCloseAnnot(annot);
            }
            if (!written)
            {
                var count = fpdf_annot.FPDFPageGetAnnotCount(page);
                if (count > 0)
                {
                    fpdf_annot.FPDFPageRemoveAnnot(page, count - 1);
                }
            }
            return written;
        });
        // Only after success does a 16-size render of the page run and the document get marked as
        // modified.
        if (done)
        {
            RenderPage(pageIndex, 16);
            MarkModified();
        }
        return done;
    }
}
