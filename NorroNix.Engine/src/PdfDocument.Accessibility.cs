using PDFiumCore;
using NorroNix.Engine.Inspection;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine;

public sealed partial class PdfDocument : IDisposable
{
    /// <summary>Set <paramref name="figure"/>'s description to <paramref name="description"/>, or remove one if it's
    /// empty. Returns null on success, or a message saying why it couldn't be done.</summary>
    public string? DescribeFigure(PdfFigure figure, string description)
    {
        description = description?.Trim() ?? "";
        if (description.Length > MaxTitleChars)
            return "Keep a picture's description under 1,000 characters; a sentence or two is best.";
        // Password-protected documents are never re-saved, so they fall through to the "couldn't
        // find" message.
        var saved = IsPasswordProtected ? null : SaveToBytes(markContent: true);
        var cos = saved == null ? null : TryLoad(saved);
        if (cos?.GetObject(figure.Element) is not CosDict element)
            return "NorroNix couldn't find that picture in the PDF.";
        var replacement = element.ShallowCopy();
        // A null value removes /Alt, so an empty description clears it.
        replacement["Alt"] = description.Length == 0 ? null : CosString.Text(description);
        var bytes = Compactor.Compact(saved!, null, null, new Dictionary<int, CosObject> { [figure.Element] = replacement }, null, null);
        if (bytes == null || !ReplaceContents(bytes, false))
            return "NorroNix couldn't save the description.";
        MarkModified();
        return null;
    }

    /// <summary>
    /// The same repairs as <see cref="FixAccessibility(AccessibilityFixes, IProgress{double}?, CancellationToken)"/>,
    /// told step by step: <paramref name="step"/> hears what is being done and how far along it is
    /// (done of total), and <paramref name="isCancelled"/> is asked each time whether to stop, which
    /// ends the work with an <see cref="OperationCanceledException"/> and nothing changed.
    /// </summary>
    public string? FixAccessibility(AccessibilityFixes fixes, Action<string, int, int>? step, Func<bool>? isCancelled = null)
    {
        const int Steps = 1000;
        using var stop = new CancellationTokenSource();
        var progress = new StepProgress(fraction =>
        {
            if (isCancelled?.Invoke() == true) stop.Cancel();
            // Marking the pages takes the first 80%, writing the tags up to 85%, and checking the
            // rebuilt pages against these the rest.
            string what = fraction < 0.8 ? "Marking the pages" : fraction < 0.85 ? "Writing the tags" : "Checking the pages";
            step?.Invoke(what, (int)Math.Round(Math.Clamp(fraction, 0, 1) * Steps), Steps);
        });
        return FixAccessibility(fixes, progress, stop.Token);
    }

    /// <summary>Progress told straight away, on the thread doing the work.</summary>
    private sealed class StepProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    internal sealed record TagElement(string Role, List<int> Mcids, int PageIndex, int Order);

    /// <summary>What tagging a copy found: the structure elements, how many MCIDs each page gave out, and the headings.</summary>
    internal sealed record Tagging(List<TagElement> Elements, int[] McidCounts, List<Heading> Headings);

    /// <summary>Marks each page's paragraphs in a copy of the document so structure tags can be added to them, and
    /// gathers the elements and headings those tags are made from. Returns null if the copy can't be opened, marked or saved.</summary>
    internal (byte[], Tagging)? MarkForTags(byte[] plain, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        using var copy = Open(plain, null).Document;
        if (copy == null) return null;
        var elements = new List<TagElement>();
        var headings = new List<Heading>();
        var counts = new int[copy.PageCount];
        // The body size is taken from at most the first 30 pages, keeping long documents quick;
        // heading levels on later pages are judged against that same size.
        double body = BodySize(Enumerable.Range(0, Math.Min(copy.PageCount, 30)).SelectMany(i => copy.GetParagraphs(i)));
        for (int page = 0; page < copy.PageCount; page++)
        {
            cancel.ThrowIfCancellationRequested();
            // Marking takes the first 80% of the progress range; the rest is left for the steps
            // that follow.
            progress?.Report(0.8 * page / copy.PageCount);
            var paragraphs = copy.GetParagraphs(page);
            var owner = new Dictionary<int, int>();
            // Each object belongs to the first paragraph that lists it.
            for (int index = 0; index < paragraphs.Count; index++)
                foreach (int id in paragraphs[index].Objects) owner.TryAdd(id, index);
            // Each paragraph's tag: a heading level when it reads as a title, otherwise a plain paragraph.
            string[] roles = paragraphs.Select(p => HeadingLevel(p, body) switch { 1 => "H1", 2 => "H2", _ => "P" }).ToArray();
            // Each paragraph tagged as a heading is remembered too, so the outline comes from the same reading of the page.
            foreach (var (paragraph, role) in paragraphs.Select((p, i) => (paragraph: p, role: roles[i]))
                .Where(x => x.role != "P"))
                headings.Add(new(role == "H1" ? 1 : 2,
                    string.Join(' ', paragraph.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)), page));
            // Without a known page size, US Letter in points is assumed.
            var shown = copy.GetPageSize(page) ?? (Width: 612d, Height: 792d);
            bool hasText = copy.PageHasText(page);
            var paragraphElements = new Dictionary<int, TagElement>();
            if (!copy.EditPage(page, (p, placer) =>
            {
                int objectCount = PDFiumCore.fpdf_edit.FPDFPageCountObjects(p);
                for (int n = 0; n < objectCount; n++)
                {
                    var target = PDFiumCore.fpdf_edit.FPDFPageGetObject(p, n);
                    if (target == null || target.__Instance == IntPtr.Zero) continue;
                    int type = PDFiumCore.fpdf_edit.FPDFPageObjGetType(target);
                    // An object takes its paragraph's tag; text in no paragraph goes into one P after them,
                    // and each picture is a Figure of its own. Other objects get no mark.
                    int i = owner.TryGetValue(n, out int owned) ? owned
                        : type == PageObjectText ? paragraphs.Count : type == PageObjectImage ? paragraphs.Count + 1 + n : -1;
                    if (i < 0) continue;
                    // Objects already inside someone else's structure are left alone, and so is
                    // optional content, whose mark can't be removed without changing what's shown.
                    if (HasStructureMark(target) || !RemoveTagMarks(target)) continue;
                    float l = 0, b = 0, r = 0, t = 0;
                    if (PDFiumCore.fpdf_edit.FPDFPageObjGetBounds(target, ref l, ref b, ref r, ref t) == 0) continue;
                    var bounds = placer(new PageRect(l, b, r, t));
                    var paragraph = i < paragraphs.Count ? paragraphs[i] : null;
                    string role = paragraph != null ? roles[i] : type == PageObjectText ? "P" : "Figure";
                    string kind = type == PageObjectText ? "Text" : "Graphic";
                    var mark = PDFiumCore.fpdf_edit.FPDFPageObjAddMark(target, MarkName);
                    PDFiumCore.fpdf_edit.FPDFPageObjMarkSetStringParam(copy.Handle, target, mark, "Role", role);
                    PDFiumCore.fpdf_edit.FPDFPageObjMarkSetStringParam(copy.Handle, target, mark, "Type", kind);
                    PDFiumCore.fpdf_edit.FPDFPageObjMarkSetStringParam(copy.Handle, target, mark, "BBox",
                        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bounds.X1:F2},{bounds.Y1:F2},{bounds.X2:F2},{bounds.Y2:F2}"));
                    // MCIDs count up per page across all paragraphs, so each marked object on a
                    // page gets a distinct id and the page's parent tree array can be indexed by
                    // it.
                    PDFiumCore.fpdf_edit.FPDFPageObjMarkSetIntParam(copy.Handle, target, mark, "MCID", counts[page]);
                    PDFiumCore.fpdf_edit.FPDFPageObjMarkSetIntParam(copy.Handle, target, mark, "Order", i);
                    PDFiumCore.fpdf_edit.FPDFPageObjMarkSetIntParam(copy.Handle, target, mark, "Lang", (int)ParagraphLanguage(paragraph?.Text ?? ""));
                    // Sizes are stored as integers in hundredths of a point, since marks carry
                    // whole numbers here; a 612-point width becomes 61200.
                    PDFiumCore.fpdf_edit.FPDFPageObjMarkSetIntParam(copy.Handle, target, mark, "Shown", (int)Math.Round(shown.Width * 100));
                    PDFiumCore.fpdf_edit.FPDFPageObjMarkSetIntParam(copy.Handle, target, mark, "ShownH", (int)Math.Round(shown.Height * 100));
                    PDFiumCore.fpdf_edit.FPDFPageObjMarkSetIntParam(copy.Handle, target, mark, "PageH", (int)Math.Round((paragraph?.PageHeight ?? 0) * 100));
                    var element = paragraphElements.TryGetValue(i, out var made) ? made : paragraphElements[i] = new(role, new List<int>(), page, i);
                    // An element joins the list only on its first object, so a paragraph with
                    // several objects gives one element holding all their MCIDs.
                    if (element.Mcids.Count == 0) elements.Add(element);
                    element.Mcids.Add(counts[page]++);
                }
                return true;
            }) && copy.WithPage(page, p => PDFiumCore.fpdf_edit.FPDFPageCountObjects(p)) > 0) return null;
        }
        byte[]? halfTagged = copy.SaveToBytes(markContent: true);
        if (halfTagged == null) return null;
        return (halfTagged, new Tagging(elements, counts, headings));
    }

    /// <summary>True if <paramref name="obj"/> carries a mark other than this export's own or optional content's.</summary>
    private static bool HasStructureMark(PDFiumCore.FpdfPageobjectT obj)
    {
        for (int i = 0; i < PDFiumCore.fpdf_edit.FPDFPageObjCountMarks(obj); i++)
        {
            var mark = PDFiumCore.fpdf_edit.FPDFPageObjGetMark(obj, (uint)i);
            if (mark == null || mark.__Instance == IntPtr.Zero) continue;
            string? name = MarkNameOf(mark);
            if (name != MarkName && name != "OC") return true;
        }
        return false;
    }

    /// <summary>Removes the marks other than this export's own from <paramref name="obj"/>; false if it holds
    /// optional content, whose mark must stay.</summary>
    private static bool RemoveTagMarks(PDFiumCore.FpdfPageobjectT obj)
    {
        // The loop runs backwards so that removing a mark doesn't shift the indexes of marks not
        // yet visited.
        for (int i = PDFiumCore.fpdf_edit.FPDFPageObjCountMarks(obj) - 1; i >= 0; i--)
        {
            var mark = PDFiumCore.fpdf_edit.FPDFPageObjGetMark(obj, (uint)i);
            if (mark == null || mark.__Instance == IntPtr.Zero) continue;
            string? name = MarkNameOf(mark);
            if (name == "OC") return false;
            if (name != MarkName) PDFiumCore.fpdf_edit.FPDFPageObjRemoveMark(obj, mark);
        }
        return true;
    }

    /// <summary>True if a form holds anything that draws text; nested forms are looked in too, up to 10,000 objects each.</summary>
    private static bool FormHasText(PDFiumCore.FpdfPageobjectT form)
    {
        for (int i = 0, n = Math.Min(PDFiumCore.fpdf_edit.FPDFFormObjCountObjects(form), 10_000); i < n; i++)
        {
            var child = PDFiumCore.fpdf_edit.FPDFFormObjGetObject(form, (uint)i);
            if (child == null || child.__Instance == IntPtr.Zero) continue;
            int type = PDFiumCore.fpdf_edit.FPDFPageObjGetType(child);
            if (type == ObjectText || (type == ObjectForm && FormHasText(child))) return true;
        }
        return false;
    }

    /// <summary>
    /// Only short text of at most two lines counts as a heading. With a 10-point body, 15 points or
    /// more is level 1, 12 up to 15 is level 2, and anything smaller is a paragraph. A body of 0
    /// means nothing is a heading.
    /// </summary>
    private static int HeadingLevel(PageParagraph paragraph, double body) => body <= 0 || paragraph.LineCount > 2
        || paragraph.Text.Trim().Length < 2 || paragraph.Text.Trim().Length > MaxFieldLabelChars ? 0
        : paragraph.FontSize >= body * 1.5 ? 1
        : paragraph.FontSize >= body * 1.2 ? 2 : 0;

    /// <summary>The text size at the middle of <paramref name="paragraphs"/>' characters when ordered by size, which is
    /// what counts as the body a heading rises above; 0 when there's no text to compare with.</summary>
    private static double BodySize(IEnumerable<PageParagraph> paragraphs)
    {
        // Text under 4 points is ignored so that tiny marks or hidden text don't drag the body
        // size down.
        var weights = paragraphs.Where(p => p.FontSize >= 4 && p.Text.Trim().Length > 0)
            .Select(p => (size: p.FontSize, chars: p.Text.Trim().Length)).OrderBy(x => x.size).ToList();
        // The result is a median weighted by character count. For sizes 10 (300 chars) and 18 (20
        // chars), half is 160, which is reached within the size-10 text, so 10 is returned.
        double half = weights.Sum(x => (long)x.chars) / 2d;
        long remaining = 0;
        foreach (var (size, chars) in weights)
            if ((remaining += chars) >= half) return size;
        return 0;
    }

    private List<Heading> FindHeadings()
    {
        double body = BodySize(Enumerable.Range(0, Math.Min(PageCount, 30)).SelectMany(i => GetParagraphs(i)));
        var headings = new List<Heading>();
        // At most 2,000 headings are gathered; the page loop stops once the cap is reached.
        for (int page = 0; page < PageCount && headings.Count < 2000; page++)
            foreach (var paragraph in GetParagraphs(page))
                if (HeadingLevel(paragraph, body) is > 0 and var level)
                    headings.Add(new(level, string.Join(' ', paragraph.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)), page));
        return headings;
    }

    private static void BuildStructure(CosDocument cos, Tagging tagging, List<CosRef> pageRefs, List<CosDict> pages,
        CosDict catalog, Dictionary<int, CosObject> overrides, ref int next)
    {
        // Three object numbers are reserved up front so the tree root, the Document element and
        // the parent tree can reference each other before any of them is written.
        int treeRoot = next++, root = next++, nums = next++;
        var rootRef = new CosRef(root, 0);
        var kids = new List<CosObject>();
        var numbers = new List<CosObject>();
        int structParentCount = pageRefs.Count;
        for (int pageIndex = 0; pageIndex < pageRefs.Count; pageIndex++)
        {
            // Each MCID's element, for the parent tree entry the page's /StructParents points at.
            var byMcid = new CosObject?[tagging.McidCounts[pageIndex]];
            foreach (var element in tagging.Elements.Where(e => e.PageIndex == pageIndex).OrderBy(e => e.Order))
            {
                // An element with no MCIDs would be empty, so it gets no structure element.
                if (element.Mcids.Count == 0) continue;
                int id = next++;
                overrides[id] = new CosDict
                {
                    ["Type"] = new CosName("StructElem"), ["S"] = new CosName(element.Role), ["P"] = rootRef,
                    ["Pg"] = pageRefs[pageIndex],
                    ["K"] = element.Mcids.Count == 1 ? CosNumber.Of(element.Mcids[0])
                        : new CosArray(element.Mcids.Select(m => (CosObject)CosNumber.Of(m)))
                };
                kids.Add(new CosRef(id, 0));
                foreach (int m in element.Mcids) byMcid[m] = new CosRef(id, 0);
            }
            // Links and form fields tie back to the page by annotation, each in its own structure element holding an
            // object reference to it; the parent tree maps each annotation's /StructParent to that element.
            var annots = cos.Resolve(pages[pageIndex]["Annots"]) as CosArray;
            if (annots != null) foreach (var annotRef in annots.Items.OfType<CosRef>())
            {
                var annot = cos.ResolveDict(annotRef);
                if (annot == null || cos.Resolve(annot["Subtype"]) is not CosName { Value: "Link" or "Widget" } subtype) continue;
                int element = next++;
                // Annotation /StructParent keys start after the last page key, because pages take
                // keys 0 to page count minus one; ParentTreeNextKey is then one past the highest
                // key used.
                int numSlot = structParentCount++;
                overrides[element] = new CosDict
                {
                    ["Type"] = new CosName("StructElem"), ["S"] = new CosName(subtype.Value == "Link" ? "Link" : "Form"),
                    ["P"] = rootRef, ["Pg"] = pageRefs[pageIndex],
                    ["K"] = new CosDict { ["Type"] = new CosName("OBJR"), ["Obj"] = annotRef, ["Pg"] = pageRefs[pageIndex] }
                };
                kids.Add(new CosRef(element, 0));
                // An annotation may already be replaced by an earlier override, such as a form
                // field edit; the copy starts from that replacement so its changes aren't lost.
                var existing = overrides.TryGetValue(annotRef.Number, out var replaced) ? replaced : annot;
                var tagged = (existing as CosDict ?? annot).ShallowCopy();
                tagged["StructParent"] = CosNumber.Of(numSlot);
                overrides[annotRef.Number] = tagged;
                numbers.Add(CosNumber.Of(numSlot));
                numbers.Add(new CosRef(element, 0));
            }
            pages[pageIndex]["StructParents"] = CosNumber.Of(pageIndex);
            numbers.Add(CosNumber.Of(pageIndex));
            // MCIDs with no element get null, so the array stays indexable by MCID.
            numbers.Add(new CosArray(byMcid.Select(o => o ?? CosNull.Instance)));
        }
        overrides[rootRef.Number] = new CosDict
        {
            ["Type"] = new CosName("StructElem"), ["S"] = new CosName("Document"),
            ["P"] = new CosRef(treeRoot, 0), ["K"] = new CosArray(kids)
        };
        // The number tree's keys must be ascending, but annotation keys are added between page
        // keys, so the flat list is sorted first.
        overrides[nums] = new CosDict { ["Nums"] = new CosArray(SortedNums(numbers)) };
        overrides[treeRoot] = new CosDict
        {
            ["Type"] = new CosName("StructTreeRoot"), ["K"] = rootRef,
            ["ParentTree"] = new CosRef(nums, 0), ["ParentTreeNextKey"] = CosNumber.Of(structParentCount)
        };
        catalog["StructTreeRoot"] = new CosRef(treeRoot, 0);
        catalog["MarkInfo"] = new CosDict { ["Marked"] = new CosBool(true) };
    }

    /// <summary>Pairs a number tree's entries from a flat key/value list and returns them in key order, since the
    /// annotation entries are added in between the pages'.</summary>
    private static IEnumerable<CosObject> SortedNums(List<CosObject> nums)
    {
        var pairs = new List<(long key, CosObject value)>();
        for (int i = 0; i + 1 < nums.Count; i += 2)
            pairs.Add(((nums[i] as CosNumber)?.AsLong ?? 0, nums[i + 1]));
        foreach (var (key, value) in pairs.OrderBy(p => p.key)) { yield return CosNumber.Of(key); yield return value; }
    }

    private static CosRef BuildBookmarks(List<Heading> headings, List<CosRef> pageRefs,
        Dictionary<int, CosObject> overrides, ref int next)
    {
        int root = next++;
        var rootRef = new CosRef(root, 0);
        // Top level first; a second-level heading goes under the top-level one before it, siblings are linked by
        // Prev and Next, and a parent with children starts collapsed, its Count negative.
        var groups = new List<(int Id, CosDict Item, List<(int Id, CosDict Item)> Children)>();
        foreach (var heading in headings.Take(2000))
        {
            // Titles are cut to the same length limit used for headings.
            string title = heading.Title.Length > MaxFieldLabelChars ? heading.Title[..MaxFieldLabelChars] : heading.Title;
            var item = new CosDict
            {
                ["Title"] = CosString.Text(title),
                ["Dest"] = new CosArray(new CosObject[] { pageRefs[heading.PageIndex], new CosName("XYZ"), CosNull.Instance, CosNull.Instance, CosNull.Instance })
            };
            int id = next++;
            // A level-2 heading before any level-1 heading has no parent to go under, so it
            // becomes top level.
            if (heading.Level == 2 && groups.Count > 0) { item["Parent"] = new CosRef(groups[^1].Id, 0); groups[^1].Children.Add((id, item)); }
            else { item["Parent"] = rootRef; groups.Add((id, item, new())); }
            overrides[id] = item;
        }
        Link(groups.Select(g => (g.Id, g.Item)).ToList());
        foreach (var group in groups.Where(g => g.Children.Count > 0))
        {
            var parent = group.Item;
            Link(group.Children);
            parent["First"] = new CosRef(group.Children[0].Id, 0);
            parent["Last"] = new CosRef(group.Children[^1].Id, 0);
            // A negative Count makes the parent start collapsed, with its children hidden.
            parent["Count"] = CosNumber.Of(-group.Children.Count);
        }
        overrides[root] = new CosDict
        {
            ["Type"] = new CosName("Outlines"), ["First"] = new CosRef(groups[0].Id, 0),
            ["Last"] = new CosRef(groups[^1].Id, 0), ["Count"] = CosNumber.Of(groups.Count)
        };
        return rootRef;

        static void Link(List<(int Id, CosDict Item)> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) items[i].Item["Prev"] = new CosRef(items[i - 1].Id, 0);
                if (i + 1 < items.Count) items[i].Item["Next"] = new CosRef(items[i + 1].Id, 0);
            }
        }
    }
}
