/*
 * Runs an accessibility audit on the open PDF and applies the fixes the user picks. Both paths
 * first save the document to bytes and reload them as a Cos object tree, so the checks read raw
 * dictionaries while rendering and page-object questions still go through PDFium on the live
 * document. CheckAccessibility builds a list of pass, fail or warning results, each naming a fix
 * and sometimes the affected pages. FixAccessibility can re-mark the content, then rewrites the
 * catalog, Info and page dictionaries. It re-opens the result and compares it page by page with
 * the current document before it replaces the loaded contents.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using PDFiumCore;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine
{
    public sealed partial class PdfDocument : IDisposable
    {
        public const int BookmarksFromPages = 10;
        private const int ObjectForm = 5;
        /// <summary>
        /// Bit tested against the permission flags that PDFium reports for the document; if it is
        /// clear, the screen-reader check fails.
        /// </summary>
        private const int PermissionAccessibility = 512;
        public const int MaxBookmarks = 10000;
        private const int MaxBookmarkDepth = 32;
        private const int MaxTitleChars = 1000;
        public const int MaxCommentChars = 10000;
        public const int MaxDrawingPoints = 50000;
        private const int AnnotText = 1;
        private const int AnnotFreeText = 3;
        private const int AnnotLine = 4;
        private const int AnnotSquare = 5;
        private const int AnnotCircle = 6;
        private const int AnnotPolygon = 7;
        private const int AnnotPolyline = 8;
        private const int AnnotHighlight = 9;
        private const int AnnotUnderline = 10;
        private const int AnnotSquiggly = 11;
        private const int AnnotStrikeOut = 12;
        private const int AnnotStamp = 13;
        private const int AnnotCaret = 14;
        private const int AnnotInk = 15;
        private const int AnnotPopup = 16;
        private const int AnnotFlagPrint = 4;
        private const int MaxCommentsPerPage = 5000;
        public const int MaxPicturePages = 2000;
        public const long MaxFileBytes = 2147483647L;
        public const int MaxRenderSide = 12000;
        public const long MaxRenderPixels = 100000000L;
        private const ulong ErrFile = 2UL;
        private const ulong ErrFormat = 3UL;
        private const ulong ErrPassword = 4UL;
        private const ulong ErrSecurity = 6UL;
        private const int FlagAnnotations = 1;
        private const int FlagLcdText = 2;
        private const int BitmapFormatBgra = 4;
        private FpdfDocumentT _document;
        private unsafe byte* _buffer;
        private int _length;
        private bool _disposed;
        public const int MaxInkPoints = 20000;
        public const int MaxImageSide = 4000;
        private const int FontTrueType = 2;
        private bool _contentsJoined;
        public const int MaxFormFields = 5000;
        private const int MaxFieldTextChars = 100000;
        private const int AnnotWidget = 20;
        private const int FieldFlagReadOnly = 1;
        private const int FieldFlagRequired = 2;
        private const int FieldFlagMultiline = 4096;
        private const int FieldFlagPassword = 8192;
        private FPDF_FORMFILLINFO _formInfo;
        private FpdfFormHandleT _form;
        public const int MaxTextBoxChars = 5000;
        private const int PageObjectImage = 3;
        private const int PageObjectText = 1;
        public const int MaxOcrWordsPerPage = 20000;
        private const int TextRenderInvisible = 3;
        public const int MaxPages = 100000;
        public const int MaxFieldLabelChars = 200;
        private const int FlagPrinting = 2048;
        public const int MaxPasswordBytes = 127;
        public const int RedactionDpi = 300;
        public const int MaxStampTitleChars = 40;
        private const int DeviceScale = 100000;
        public const int MaxEditChars = 20000;
        private const int MaxPageObjects = 100000;
        private const int MaxPagesScannedForFonts = 2000;
        private const int ObjectText = 1;
        private const int ObjectPath = 2;
        private const int RenderInvisible = 3;
        private const string MarkName = "NorroNixText";

        public IReadOnlyList<AccessibilityCheck> CheckAccessibility()
        {
            var checks = new List<AccessibilityCheck>();
            // Null when the document has a password or when saving or reloading fails; either way
            // only the single "Can be checked" failure is returned.
            CosDocument? cos = IsPasswordProtected ? null : SaveToBytes(true) is { } b ? TryLoad(b) : null;
            if (cos == null)
            {
                checks.Add(new AccessibilityCheck("Can be checked", AccessibilityStatus.Failed,
                    "This PDF has a password or couldn't be read, so it can't be checked. Remove the password first (Protect a PDF).", AccessibilityFix.None));
                return checks;
            }
            var catalog = cos.Catalog;
            var refs = cos.PageRefs(MaxPages).ToList();
            uint permissions = (uint)Pdfium.Run(() => fpdfview.FPDF_GetDocPermissions(_document));
            checks.Add((permissions & PermissionAccessibility) == 0
                ? new AccessibilityCheck("Screen readers allowed", AccessibilityStatus.Failed,
                    "The PDF's security settings stop screen readers reading it. Make a copy without those restrictions (Protect a PDF lets screen readers in).", AccessibilityFix.None)
                : new AccessibilityCheck("Screen readers allowed", AccessibilityStatus.Passed, "Nothing in the security settings blocks screen readers.", AccessibilityFix.None));
            // Both are needed: a StructTreeRoot, and a MarkInfo dictionary whose Marked entry is
            // the boolean true. A structure tree with Marked missing or false counts as untagged.
            bool tagged = cos.ResolveDict(catalog["StructTreeRoot"]) != null
                && cos.ResolveDict(catalog["MarkInfo"])?["Marked"] is CosBool { Value: true };
            checks.Add(tagged
                ? new AccessibilityCheck("Tagged", AccessibilityStatus.Passed, "The PDF has tags: screen readers know its headings, paragraphs and pictures, in reading order.", AccessibilityFix.None)
                : new AccessibilityCheck("Tagged", AccessibilityStatus.Failed, "The PDF has no tags, so screen readers can't tell headings from paragraphs and may read things in the wrong order. NorroNix can tag it.", AccessibilityFix.Tags));

            if (tagged)
            {
                var untagged = Enumerable.Range(0, PageCount)
                    .Where(i => WithPage(i, page =>
                    {
                        // Object scanning stops at MaxPageObjects, so objects past that index on a
                        // very large page are not looked at.
                        int n = Math.Min(fpdf_edit.FPDFPageCountObjects(page), MaxPageObjects);
                        for (int j = 0; j < n; j++)
                        {
                            var o = fpdf_edit.FPDFPageGetObject(page, j);
                            // A null or zero handle gets type 0, which matches neither text nor
                            // image and so is skipped.
                            int type = o is null || o.__Instance == IntPtr.Zero ? 0 : fpdf_edit.FPDFPageObjGetType(o);
                            // One text or image object without a structure mark, as judged by
                            // HasStructureMark, is enough to list the page, and the scan stops
                            // there.
                            if ((type == ObjectText || type == PageObjectImage) && !HasStructureMark(o!))
                                return true;
                        }
                        return false;
                    }))
                    .ToList();
                checks.Add(untagged.Count == 0
                    ? new AccessibilityCheck("All content tagged", AccessibilityStatus.Passed, "Every word and picture is in the tags.", AccessibilityFix.None)
                    : new AccessibilityCheck("All content tagged", AccessibilityStatus.Failed,
                        "Some words or pictures on " + Pages(untagged).ToLowerInvariant() + " aren't in the tags (added after tagging, perhaps), so screen readers skip them. Tagging again puts everything in.",
                        AccessibilityFix.Tags, untagged));
            }

            // A page counts as scanned when PageHasText finds no text but PDFium still reports at
            // least one page object, so truly blank pages are left out.
            var scanned = Enumerable.Range(0, PageCount)
                .Where(i => !PageHasText(i) && WithPage(i, page => fpdf_edit.FPDFPageCountObjects(page)) > 0).ToList();
            checks.Add(scanned.Count == 0
                ? new AccessibilityCheck("Text, not pictures of text", AccessibilityStatus.Passed, "Every page's words are real text.", AccessibilityFix.None)
                : new AccessibilityCheck("Text, not pictures of text", AccessibilityStatus.Failed,
                    Pages(scanned) + " " + (scanned.Count == 1 ? "is a picture" : "are pictures") + " of text (scanned), which screen readers can't read. Scan & OCR makes the words readable.",
                    AccessibilityFix.RecognizeText, scanned));

            var info = cos.ResolveDict(cos.Trailer["Info"]);
            string title = (cos.Resolve(info?["Title"]) as CosString)?.AsText().Trim() ?? "";
            // The title passes only when it is non-empty after trimming and the viewer preferences
            // set DisplayDocTitle to true; otherwise the message says which of the two is missing.
            bool displayTitle = cos.ResolveDict(catalog["ViewerPreferences"])?["DisplayDocTitle"] is CosBool { Value: true };
            checks.Add(title.Length > 0 && displayTitle
                ? new AccessibilityCheck("Title", AccessibilityStatus.Passed, $"The title is “{title}”.", AccessibilityFix.None)
                : new AccessibilityCheck("Title", AccessibilityStatus.Failed,
                    title.Length == 0
                        ? "The PDF has no title, so screen readers announce its file name instead."
                        : $"The title (“{title}”) isn't set to be shown, so screen readers announce the file name instead.",
                    AccessibilityFix.Title));

            string lang = (cos.Resolve(catalog["Lang"]) as CosString)?.AsText().Trim() ?? "";
            checks.Add(lang.Length > 0
                ? new AccessibilityCheck("Language", AccessibilityStatus.Passed, $"The language is set ({LanguageName(lang)}).", AccessibilityFix.None)
                : new AccessibilityCheck("Language", AccessibilityStatus.Failed,
                    "The PDF doesn't say what language it's in, so screen readers may pronounce it wrongly.", AccessibilityFix.Language));

            // Picture descriptions are checked only on tagged documents. The failure lists each
            // page holding an undescribed picture once, in ascending order.
            if (tagged)
            {
                var pictures = GetFigures(cos, refs);
                var missing = pictures.Where(f => string.IsNullOrWhiteSpace(f.Description)).ToList();
                checks.Add(missing.Count == 0
                    ? new AccessibilityCheck("Picture descriptions", AccessibilityStatus.Passed,
                        pictures.Count == 0 ? "There are no tagged pictures." : $"All {pictures.Count:N0} pictures are described.", AccessibilityFix.None)
                    : new AccessibilityCheck("Picture descriptions", AccessibilityStatus.Failed,
                        $"{missing.Count:N0} of {pictures.Count:N0} picture{(pictures.Count == 1 ? "" : "s")} {(missing.Count == 1 ? "has" : "have")} no description, so screen readers just say “picture”. Type a short description of each.",
                        AccessibilityFix.DescribePictures, missing.Select(f => f.PageIndex).Distinct().OrderBy(i => i).ToList()));
            }

            var unnamedFields = FieldsWithoutDescriptions(cos);
            // This check appears when some field has no description or the catalog has an AcroForm
            // dictionary, so a form whose fields are all described still shows a pass.
            if (unnamedFields.Count > 0 || cos.ResolveDict(catalog["AcroForm"]) != null)
                checks.Add(unnamedFields.Count == 0
                    ? new AccessibilityCheck("Form field descriptions", AccessibilityStatus.Passed, "Every form field has a description.", AccessibilityFix.None)
                    : new AccessibilityCheck("Form field descriptions", AccessibilityStatus.Failed,
                        $"{unnamedFields.Count:N0} form field{(unnamedFields.Count == 1 ? " has" : "s have")} no description, so screen readers say only an internal name. NorroNix can describe them from the words printed beside them.",
                        AccessibilityFix.FieldDescriptions));

            var badTab = new List<int>();
            int unlabelled = 0;
            for (int i = 0; i < refs.Count; i++)
            {
                var page = cos.ResolveDict(refs[i]);
                // Pages with no annotations, or with an empty Annots array, are skipped, so they
                // are never counted for tab order or links.
                if (page == null || cos.Resolve(page["Annots"]) is not CosArray annots || annots.Items is not { Count: > 0 }) continue;
                // Only a Tabs entry equal to the name S passes; a missing Tabs entry or any other
                // value puts the page on the failing list.
                if (!(cos.Resolve(page["Tabs"]) is CosName tabs && tabs.Value == "S")) badTab.Add(i);
                // Counts Link annotations whose Contents is missing, not a string, or a
                // zero-length string.
                unlabelled += annots.Items.Select(cos.ResolveDict).Count(a => a is not null
                    && cos.Resolve(a["Subtype"]) is CosName { Value: "Link" }
                    && !(cos.Resolve(a["Contents"]) is CosString { Bytes.Length: > 0 }));
            }
            // The last condition shows these two checks whenever any page has an Annots key, even
            // an empty array, so such a document gets two passes instead of no rows.
            if (badTab.Count > 0 || unlabelled > 0
                || refs.Any(r => cos.ResolveDict(r)?["Annots"] != null))
            {
                checks.Add(badTab.Count == 0
                    ? new AccessibilityCheck("Tab order", AccessibilityStatus.Passed, "Tab moves through links and fields in reading order.", AccessibilityFix.None)
                    : new AccessibilityCheck("Tab order", AccessibilityStatus.Failed, $"On {Pages(badTab)}, Tab may jump around links and fields out of reading order.", AccessibilityFix.TabOrder, badTab));
                checks.Add(unlabelled == 0
                    ? new AccessibilityCheck("Link descriptions", AccessibilityStatus.Passed, "Every link has a description.", AccessibilityFix.None)
                    : new AccessibilityCheck("Link descriptions", AccessibilityStatus.Warning, $"{unlabelled:N0} link{(unlabelled == 1 ? " has" : "s have")} no description of where {(unlabelled == 1 ? "it goes" : "they go")}.", AccessibilityFix.LinkDescriptions));
            }

            // A document of BookmarksFromPages pages or more is expected to have bookmarks.
            if (PageCount >= BookmarksFromPages)
            {
                // An outline counts as present only if the Outlines dictionary has a First entry;
                // an empty Outlines dictionary still draws the warning.
                bool hasMarks = cos.ResolveDict(catalog["Outlines"])?["First"] != null;
                checks.Add(hasMarks
                    ? new AccessibilityCheck("Bookmarks", AccessibilityStatus.Passed, "The document has bookmarks.", AccessibilityFix.None)
                    : new AccessibilityCheck("Bookmarks", AccessibilityStatus.Warning, $"A {PageCount:N0}-page document is easier to find your way around with bookmarks. NorroNix can make them from the headings.", AccessibilityFix.Bookmarks));
            }
            return checks;
        }
        /// <summary>
        /// Returns an empty list for a document with a password or one that can't be saved and
        /// reloaded.
        /// </summary>
        public IReadOnlyList<PdfFigure> GetFigures()
        {
            var cos = IsPasswordProtected ? null : SaveToBytes(true) is { } b ? TryLoad(b) : null;
            return cos is null ? new List<PdfFigure>() : GetFigures(cos, cos.PageRefs(MaxPages).ToList());
        }
        public (string Title, string Language) GetTitleAndLanguage()
        {
            // Both strings are trimmed. A missing, non-string or unreadable value gives an empty
            // string, as does a document with a password.
            CosDocument? cos = IsPasswordProtected ? null : SaveToBytes(true) is { } b ? TryLoad(b) : null;
            if (cos == null) return ("", "");
            string title = (cos.Resolve(cos.ResolveDict(cos.Trailer["Info"])?["Title"]) as CosString)?.AsText().Trim() ?? "";
            string lang = (cos.Resolve(cos.Catalog["Lang"]) as CosString)?.AsText().Trim() ?? "";
            return (title, lang);
        }
        public string SuggestedTitle()
        {
            // Only the first three pages are looked at, and the first page with any paragraphs
            // decides the result; later pages are not consulted.
            for (int i = 0; i < Math.Min(PageCount, 3); i++)
            {
                var paras = GetParagraphs(i);
                if (paras.Count == 0) continue;
                double body = BodySize(paras);
                // Prefers a short paragraph, at most two lines and at least three non-blank
                // characters, set clearly larger than the body text. With a body size of 10 the
                // paragraph needs a font size of 12 or more. If no paragraph qualifies, the page's
                // first paragraph is used.
                var first = paras.FirstOrDefault(p => p.LineCount <= 2
                    && p.FontSize >= body * 1.2 && p.Text.Trim().Length >= 3) ?? paras[0];
                // Splitting on null separators breaks on any whitespace, so runs of spaces and
                // line breaks become single spaces before the result is cut to 120 characters.
                string t = string.Join(' ', first.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                return t.Length <= 120 ? t : t[..120].TrimEnd();
            }
            return "";
        }
        /// <summary>
        /// Returns null on success and otherwise a message for the user; in every failure path the
        /// loaded document is left unchanged.
        /// </summary>
        public string? FixAccessibility(AccessibilityFixes fixes, IProgress<double>? progress = null, CancellationToken cancel = default)
        {
            ArgumentNullException.ThrowIfNull(fixes);
            if (IsPasswordProtected) return "This PDF has a password. Remove it first (Protect a PDF), then make it accessible.";
            if (SaveToBytes(true) is not { } original) return "NorroNix couldn't read this PDF.";
            // Field labels are read before anything is rewritten and keyed by field name. When
            // several fields share a name, the first label wins.
            var descriptions = fixes.FieldDescriptions
                ? GetFormFields().GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First().Label, StringComparer.Ordinal)
                : new Dictionary<string, string>();
            Tagging? tagging = null;
            byte[] bytes = original;
            if (fixes.Tags)
            {
                byte[] stripped;
                // Marks carrying MarkName are removed first, so MarkForTags starts from content
                // without this program's earlier marks.
                try { stripped = ContentEditor.StripStructureMarks(original, new HashSet<string>(StringComparer.Ordinal) { MarkName }); }
                catch (Exception ex) when (ex is CosException or FormatException or OverflowException or ArgumentException or IndexOutOfRangeException or InvalidDataException)
                { return "NorroNix couldn't read how this PDF's pages are drawn, so it couldn't tag it."; }
                // MarkForTags returns null on failure, and the pattern then fails, which ends the
                // fix with a message.
                if (MarkForTags(stripped, progress, cancel) is not var (marked, t)) return "NorroNix couldn't tag this PDF's pages.";
                bytes = marked;
                tagging = t;
            }
            byte[]? rebuilt;
            try
            {
                var cos = CosDocument.Load(bytes);
                var add = new Dictionary<int, CosObject>();
                // New objects take numbers counting up from the file's Size, or from 1 if Size is
                // zero. BuildStructure and BuildBookmarks advance the same counter by reference.
                int next = Math.Max(cos.Size, 1);
                CosRef root = cos.Trailer["Root"] as CosRef ?? throw new CosException("No catalog.");
                var catalog = cos.Catalog.ShallowCopy();
                var refs = cos.PageRefs(MaxPages).ToList();
                // The catalog and page dictionaries are shallow copies. Edits are made on them,
                // and the copies are passed to Compact through the add map as replacement objects.
                var dicts = refs.Select(r => (cos.ResolveDict(r) ?? throw new CosException("A page couldn't be read.")).ShallowCopy()).ToList();
                CosRef? addedInfo = null;
                if (fixes.Title is { } title && title.Trim().Length > 0)
                {
                    var info = cos.ResolveDict(cos.Trailer["Info"])?.ShallowCopy() ?? new CosDict();
                    info["Title"] = CosString.Text(title.Trim());
                    // An indirect Info object is replaced under its own number. Otherwise a new
                    // object is made and handed to Compact as addedInfo, which becomes the
                    // trailer's new Info reference.
                    if (cos.Trailer["Info"] is CosRef existing) add[existing.Number] = info;
                    else { addedInfo = new CosRef(next, 0); add[next++] = info; }
                    var prefs = cos.ResolveDict(catalog["ViewerPreferences"])?.ShallowCopy() ?? new CosDict();
                    prefs["DisplayDocTitle"] = new CosBool(true);
                    catalog["ViewerPreferences"] = prefs;
                }
                if (fixes.Language is { } lang && lang.Trim().Length > 0) catalog["Lang"] = CosString.Text(lang.Trim());
                // Tagging always sets the tab order to structure order and describes links, even
                // if those fixes were not picked.
                if (fixes.TabOrder || tagging != null)
                    foreach (var p in dicts.Where(p => p["Annots"] != null)) p["Tabs"] = new CosName("S");
                if (fixes.LinkDescriptions || tagging != null) DescribeLinks(cos, dicts, refs, add);
                if (fixes.FieldDescriptions) DescribeFields(cos, descriptions, add);
                if (tagging != null) BuildStructure(cos, tagging, refs, dicts, catalog, add, ref next);
                // Bookmarks are built only when the outline has no first entry. They use the
                // headings found during tagging, or FindHeadings when there was no tagging, and
                // none are made if no headings turn up.
                if (fixes.Bookmarks && cos.ResolveDict(catalog["Outlines"])?["First"] == null)
                    if ((tagging?.Headings ?? FindHeadings()) is { Count: > 0 } heads) catalog["Outlines"] = BuildBookmarks(heads, refs, add, ref next);
                // A page dictionary already put in the map by an earlier step keeps that version;
                // the remaining pages get their edited copies.
                for (int i = 0; i < refs.Count; i++) if (!add.ContainsKey(refs[i].Number)) add[refs[i].Number] = dicts[i];
                add[root.Number] = catalog;
                rebuilt = Compactor.Compact(bytes, null, null, add, addedInfo, null);
            }
            catch (Exception ex) when (ex is CosException or FormatException or OverflowException or ArgumentException or IndexOutOfRangeException or InvalidDataException)
            { rebuilt = null; }
            // Re-opens the rebuilt bytes as a separate document; if they won't open, nothing is
            // changed.
            PdfDocument? check = rebuilt is null ? null : Open(rebuilt, null).Document;
            if (check == null) return "NorroNix couldn't make those changes to this PDF.";
            using (check)
            {
                int checking = Math.Min(PageCount, 60);
                // Up to 60 pages are compared with SamePage, and progress runs from 0.85 to 1.0.
                // At page 30 of 60 it reports 0.85 + 0.15 × 30 / 60 = 0.925. Cancelling throws
                // here, before anything is replaced.
                if (check.PageCount != PageCount || Enumerable.Range(0, checking).Any(i => { cancel.ThrowIfCancellationRequested(); progress?.Report(0.85 + 0.15 * i / checking); return !SamePage(this, check, i); }))
                    return "Tagging would have changed how a page looks or reads, so nothing was changed.";
            }
            // Only after the comparison passes are the rebuilt bytes loaded into this document and
            // marked as modified.
            if (!ReplaceContents(rebuilt!, false)) return "NorroNix couldn't load the changed copy, so nothing was changed.";
            MarkModified();
            return null;
        }
    }
}
