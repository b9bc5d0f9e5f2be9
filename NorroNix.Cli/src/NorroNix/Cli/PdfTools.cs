using NorroNix.Engine;
using NorroNix.Licensing;

namespace NorroNix.Cli;

/// <summary>
/// What the tools do with a PDF, through the NorroNix Engine.
/// Each takes a path and returns a result or throws a <see cref="ToolException"/>
/// with a reason a person can act on, so the CLI can print it and the MCP server
/// can hand it to the AI as text to pass on.
/// </summary>
internal static class PdfTools
{
    /// <summary>Text read out in one go. Beyond this the reply is cut off and says so.</summary>
    public const int MaxTextChars = 200_000;

    /// <summary>What this build permits, read once per process.</summary>
    internal static Func<LicenseStatus?> License { get; set; } = LicenseOnce();

    /// <summary>A refusal with a reason a person can act on.</summary>
    public sealed class ToolException(string message) : Exception(message);

    // === reading ==========================================================

    public sealed record Info(
        string File, int Pages, string FirstPageSize, int FormFields, int Signatures,
        IReadOnlyList<string> SignatureStates, int Bookmarks);

    public static Info GetInfo(string path, string? password = null)
    {
        using PdfDocument document = Open(path, password);
        (double Width, double Height)? size = document.GetPageSize(0);
        // Every signer's state is listed, in the order the engine returns them.
        IReadOnlyList<SignatureInfo> signatures = document.GetSignatures();
        return new Info(
            File: Path.GetFullPath(path), Pages: document.PageCount,
            FirstPageSize: size is { } s
                ? $"{s.Width:0.#} x {s.Height:0.#} points ({s.Width / 72:0.##} x {s.Height / 72:0.##} in)"
                : "unknown",
            FormFields: document.GetFormFields().Count,
            Signatures: signatures.Count,
            SignatureStates: [.. signatures.Select(sig => $"{sig.SignerName}: {sig.State}")],
            Bookmarks: CountBookmarks(document.GetBookmarks()));
    }

    public sealed record PageText(int Page, string Text);
    public sealed record TextResult(IReadOnlyList<PageText> Pages, bool Truncated);

    /// <summary>The words on the given pages (1-based), or every page if none are named.</summary>
    public static TextResult ReadText(string path, IReadOnlyList<int>? pages = null, string? password = null)
    {
        using PdfDocument document = Open(path, password);
        List<int> indices = Pages(document, pages);
        List<PageText> result = [];
        int total = 0;
        foreach (int index in indices)
        {
            string text = document.GetPageText(index)?.Text ?? "";
            // The check comes before adding, so a page that would cross the limit is the last one
            // returned, and Truncated tells the caller that more text remains.
            if (total + text.Length > MaxTextChars)
            {
                // The last page is cut to whatever room is left, so the joined text is never
                // longer than MaxTextChars. With 199,990 characters already taken and a page of
                // 50, only 10 characters are kept. Max(0, ...) stops the slice from going
                // negative.
                result.Add(new PageText(index + 1, text[..Math.Max(0, MaxTextChars - total)]));
                return new TextResult(result, Truncated: true);
            }
            total += text.Length;
            result.Add(new PageText(index + 1, text));
        }
        return new TextResult(result, Truncated: false);
    }

    public sealed record Match(int Page, string Context);

    /// <summary>Case-insensitive by default, like the app's Find bar.</summary>
    public static IReadOnlyList<Match> Find(string path, string query, bool matchCase = false, string? password = null)
    {
        if (string.IsNullOrWhiteSpace(query))
            throw new ToolException("Say what to look for.");
        using PdfDocument document = Open(path, password);
        // Only the first 500 hits are processed, and the page text is fetched separately for each
        // hit that is kept.
        return [.. document.Find(query, matchCase)
            .Take(500)   // plenty to act on; a query like "e" matches hundreds of places
            .Select(m =>
            {
                NorroNix.Engine.PageText? text = document.GetPageText(m.PageIndex);
                // The context is up to 60 characters on each side of the hit, clamped to the
                // page's first and last character. A page with no characters falls back to the
                // query itself, so every match still carries some text.
                string around = text is { CharCount: > 0 }
                    ? text.TextBetween(Math.Max(0, m.StartChar - 60),
                                       Math.Min(text.CharCount - 1, m.StartChar + m.CharCount + 60))
                    : query;
                // Line breaks and runs of spaces become single spaces so each hit reads as one
                // line. The page is converted from 0-based to 1-based here.
                return new Match(m.PageIndex + 1,
                    string.Join(' ', around.Split(['\r', '\n', ' '], StringSplitOptions.RemoveEmptyEntries)));
            })];
    }

    public sealed record Field(
        string Name, string Label, string Kind, int Page, string Value,
        bool Checked, string ExportValue, IReadOnlyList<string> Options, bool ReadOnly, bool Required);

    /// <summary>Every fillable field, by the name <see cref="FillFields"/> matches on.</summary>
    public static IReadOnlyList<Field> ListFields(string path, string? password = null)
    {
        using PdfDocument document = Open(path, password);
        // Unknown fields and signature fields are left out, so only fields that FillFields can act
        // on are listed.
        return [.. document.GetFormFields()
            .Where(f => f.Kind is not (FormFieldKind.Unknown or FormFieldKind.Signature))
            .Select(f => new Field(f.Name, f.Label, f.Kind.ToString(), f.PageIndex + 1,
                f.Value, f.IsChecked, f.ExportValue, f.Options, f.IsReadOnly, f.IsRequired))];
    }

    public sealed record Comment(int Page, string Kind, string Text, string Author, string Date);

    public static IReadOnlyList<Comment> ListComments(string path, string? password = null)
    {
        using PdfDocument document = Open(path, password);
        // Comments from all pages are flattened in page order, and only the first 10,000 are kept.
        return [.. Enumerable.Range(0, document.PageCount)
            .SelectMany(document.GetComments)
            .Take(10_000)
            .Select(c => new Comment(c.PageIndex + 1, c.KindName, c.Text, c.Author, c.Modified))];
    }

    public sealed record Paragraph(
        int Index, int Page, string Text, string Font, double Size, int Lines,
        bool CanEdit, string CannotEdit, bool MixedStyles);

    /// <summary>The paragraphs on a page, numbered as EditParagraph takes them,
    /// with the reason any of them can't be edited.</summary>
    public static IReadOnlyList<Paragraph> ListParagraphs(string path, int page, string? password = null)
    {
        using PdfDocument document = Open(path, password);
        int index = PageIndex(document, page);
        // The number given to each paragraph is its position on the page from 0, the same index
        // EditParagraph uses.
        return [.. document.GetParagraphs(index)
            .Select((p, n) => new Paragraph(n, page, p.Text, p.FontDisplayName, p.FontSize,
                p.LineCount, p.CanEdit, p.CannotEdit, p.MixedStyles))];
    }

    // === writing ==========================================================
    //
    // Everything below takes a path and returns the path written. Each checks
    // its inputs first, so a refused request leaves nothing behind, and writes
    // through AtomicFile.

    /// <summary>What a writing tool returns: the full path written, what was done, and the size.</summary>
    public sealed record Written(string Output, string Message, long Bytes);

    public sealed record FillOutcome(string Name, bool Done, string Note);
    public sealed record FillResult(string Output, IReadOnlyList<FillOutcome> Fields);

    /// <summary>
    /// Fills the fields named by <paramref name="values"/>; everything else is
    /// left as it was. A name can match several widgets (a radio group).
    /// </summary>
    public static FillResult FillFields(
        string path, IReadOnlyDictionary<string, string> values, string output,
        bool overwrite = false, string? password = null)
    {
        CheckOutput(path, output, overwrite);
        using PdfDocument document = Open(path, password);
        IReadOnlyList<FormField> fields = document.GetFormFields();
        List<FillOutcome> outcomes = [];
        foreach ((string name, string value) in values)
        {
            List<FormField> matching = [.. fields.Where(f => f.Name == name)];
            if (matching.Count == 0)
            {
                outcomes.Add(new(name, false, "No field has this name. List the fields to see their names."));
                continue;
            }
            outcomes.Add(Fill(document, matching, name, value));
            // Filling one field can change what the engine reports for the others, so the list is
            // read again before the next name is matched; the widgets taken before this fill are
            // not reused.
            fields = document.GetFormFields();
        }
        return new FillResult(Save(document, output).Output, outcomes);
    }

    private static FillOutcome Fill(PdfDocument document, List<FormField> matching, string name, string value)
    {
        FormField first = matching[0];
        // Only the first widget's read-only flag is checked; the other widgets in a group share
        // that name.
        if (first.IsReadOnly)
            return new(name, false, "This field is read-only.");
        switch (first.Kind)
        {
            case FormFieldKind.Text:
                return new(name, document.SetFieldText(first, value), "");
            case FormFieldKind.Checkbox:
                // A checkbox is ticked by common yes-words, compared after trimming and ignoring
                // case, or by an exact match with its own export value. Anything else, including
                // an empty string, clears it.
                bool ticked = value.Trim().ToLowerInvariant() is "yes" or "true" or "on" or "x" or "1" or "checked"
                              || value == first.ExportValue;
                return new(name, document.SetFieldChecked(first, ticked), ticked ? "ticked" : "cleared");
            case FormFieldKind.Radio:
                // A radio group has one widget for each choice, so the value picks the widget
                // whose export value matches, ignoring case. The first widget is used only for the
                // read-only check and the field kind.
                FormField? chosen = matching.FirstOrDefault(f =>
                    string.Equals(f.ExportValue, value, StringComparison.OrdinalIgnoreCase));
                return chosen is not null
                    ? new(name, document.SetFieldChecked(chosen, true), "")
                    : new(name, false, "Choose one of: " + string.Join(", ", matching.Select(f => f.ExportValue)) + ".");
            case FormFieldKind.ComboBox:
            case FormFieldKind.ListBox:
                // Options are matched ignoring case, and the first match wins if two differ only
                // in case.
                int index = first.Options.ToList().FindIndex(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                    return new(name, document.SelectFieldOption(first, index), "");
                // A combo box takes its own value where a list cannot.
                return first.Kind == FormFieldKind.ComboBox && document.SetFieldText(first, value)
                    ? new(name, true, "typed in (not one of the list's options)")
                    : new(name, false, "Choose one of: " + string.Join(", ", first.Options) + ".");
            default:
                return new(name, false, $"A {first.Kind} field can't be filled here.");
        }
    }

    /// <summary>Replaces the text of one flowing-text paragraph, the way the app does.</summary>
    public static Written EditParagraph(
        string path, int page, int paragraph, string newText, string output,
        bool overwrite = false, string? password = null)
    {
        CheckOutput(path, output, overwrite);
        using PdfDocument document = Open(path, password);
        IReadOnlyList<PageParagraph> paragraphs = document.GetParagraphs(PageIndex(document, page));
        // The uint cast rejects negative numbers and numbers that are too large in one test. A
        // paragraph of -1 becomes a huge unsigned value, so it fails the check just as 5 does on a
        // page with 5 paragraphs.
        if ((uint)paragraph >= (uint)paragraphs.Count)
            throw new ToolException($"Page {page} has {paragraphs.Count} paragraphs, numbered from 0. List them to see which is which.");
        TextEditResult result = document.ReplaceParagraph(paragraphs[paragraph], newText);
        if (!result.Succeeded)
            throw new ToolException(result.Message);
        // The engine's own message replaces the generic "Saved." text.
        return Save(document, output) with { Message = result.Message };
    }

    /// <summary>Rotates the listed pages by whole turns (90, 180 or 270 degrees).</summary>
    public static Written RotatePages(string path, IReadOnlyList<int> pages, int degrees, string output,
        bool overwrite = false, string? password = null)
    {
        // This accepts any multiple of 90 except whole turns, including negatives and values above
        // 360. For example, -90 gives -1 quarter turn and 450 gives 5 quarter turns; 0 and 360 are
        // refused because they would change nothing.
        if (degrees % 90 != 0 || degrees % 360 == 0)
            throw new ToolException("Turn by 90, 180 or 270 degrees (negative turns anticlockwise).");
        return Change(path, output, overwrite, password,
            document => document.RotatePages(Indices(document, pages), degrees / 90),
            $"Turned {pages.Count} page(s) by {degrees} degrees.");
    }

    /// <summary>Removes the listed pages. The PDF needs at least one left.</summary>
    public static Written DeletePages(string path, IReadOnlyList<int> pages, string output,
        bool overwrite = false, string? password = null)
        => Change(path, output, overwrite, password, document =>
        {
            List<int> indices = Indices(document, pages);
            // Distinct is used because the same page may be named twice. For a 3-page PDF, pages
            // [1, 1, 2] are two distinct pages, so the request is allowed; pages [1, 2, 3] would
            // leave no page and are refused.
            if (indices.Distinct().Count() >= document.PageCount)
                throw new ToolException("A PDF needs at least one page; leave one.");
            return document.DeletePages(indices);
        }, $"Deleted {pages.Count} page(s).");

    /// <summary>Writes the listed pages, in the order given, as a PDF of their own.</summary>
    public static Written ExtractPages(string path, IReadOnlyList<int> pages, string output,
        bool overwrite = false, string? password = null)
    {
        CheckOutput(path, output, overwrite);
        using PdfDocument document = Open(path, password);
        byte[] bytes = document.ExtractPages(Indices(document, pages))
            ?? throw new ToolException("NorroNix couldn't extract those pages.");
        return Write(bytes, output, $"Saved {pages.Count} page(s) as a new PDF.");
    }

    /// <summary>Joins the listed PDFs, in order, into one.</summary>
    public static Written Combine(IReadOnlyList<string> paths, string output, bool overwrite = false)
    {
        if (paths.Count < 2)
            throw new ToolException("Give at least two PDFs to combine.");
        // Every input is checked against the output, so the output can't overwrite any of the PDFs
        // being joined. The license check runs once for each path.
        foreach (string p in paths) CheckOutput(p, output, overwrite);
        List<PdfDocument> documents = [];
        try
        {
            // Documents are added one at a time, so if opening one fails, the finally block still
            // disposes the ones already opened.
            foreach (string p in paths) documents.Add(Open(p, null));
            byte[] bytes = PdfDocument.Combine(documents)
                ?? throw new ToolException("NorroNix couldn't combine those PDFs.");
            return Write(bytes, output, $"Combined {paths.Count} PDFs ({documents.Sum(d => d.PageCount)} pages).");
        }
        finally
        {
            // Each document is disposed after the combined bytes are written, whether or not the
            // combine succeeded.
            foreach (PdfDocument d in documents) d.Dispose();
        }
    }

    /// <summary>The PDF as an editable Word document, the way the app exports one.</summary>
    public static Written ExportWord(string path, string output, bool overwrite = false, string? password = null)
    {
        CheckOutput(path, output, overwrite, ".docx");
        using PdfDocument document = Open(path, password);
        byte[] bytes;
        try
        {
            bytes = NorroNix.Engine.Export.PdfExport.Word(document, [.. Enumerable.Range(0, document.PageCount)]);
        }
        catch (InvalidOperationException ex)
        {
            // Engine refusals raised as InvalidOperationException are passed on as messages the
            // caller can act on; other exceptions are not caught here.
            throw new ToolException(ex.Message);
        }
        return Write(bytes, output, $"Exported {document.PageCount} page(s) to Word.");
    }

    /// <summary>A PDF/A copy of one file: the original is never modified.</summary>
    public static Written ArchiveCopy(string path, string output, bool overwrite = false, string? password = null)
    {
        CheckOutput(path, output, overwrite);
        using PdfDocument document = Open(path, password);
        PdfAResult result = document.CreateArchiveCopy();
        byte[]? bytes = result.Pdf;
        // The engine's message comes first, followed by any notes, joined by spaces.
        return bytes is null
            ? throw new ToolException(result.Message)
            : Write(bytes, output, string.Join(" ", new[] { result.Message }.Concat(result.Notes)));
    }

    /// <summary>A smaller copy, its pictures resaved at one of three levels:
    /// smallest, standard or high.</summary>
    public static Written Compress(string path, string output, string level = "standard",
        bool overwrite = false, string? password = null)
    {
        // The output is checked before the level, so a bad level is reported only after the
        // license and path checks pass.
        CheckOutput(path, output, overwrite);
        // The level is matched after trimming and ignoring case, and an empty level means
        // standard. Each level is a pair of values passed straight to CompressedCopy.
        var (dpi, quality) = level.Trim().ToLowerInvariant() switch
        {
            "smallest" => (96, 60),
            "high" or "high quality" => (220, 85),
            "standard" or "" => (150, 75),
            _ => throw new ToolException("Level must be smallest, standard or high."),
        };
        using PdfDocument document = Open(path, password);
        CompressResult result = document.CompressedCopy(dpi, quality, NorroNix.App.Imaging.Jpeg);
        byte[]? bytes = result.Pdf;
        return bytes is null
            ? throw new ToolException(result.Problem ?? "NorroNix couldn't compress this PDF.")
            : Write(bytes, output,
                $"From {result.Before:N0} to {result.After:N0} bytes ({result.PercentSmaller}% smaller); {result.PicturesShrunk} picture(s) resaved.");
    }

    /// <summary>A password-protected copy (AES-256).</summary>
    public static Written Protect(string path, string newPassword, string output,
        bool overwrite = false, string? password = null)
    {
        CheckOutput(path, output, overwrite);
        using PdfDocument document = Open(path, password);
        (byte[]? bytes, string? message) = document.ProtectedCopy(newPassword);
        return bytes is null
            ? throw new ToolException(message ?? "NorroNix couldn't protect this PDF.")
            : Write(bytes, output, "Saved a password-protected copy (AES-256).");
    }

    /// <summary>
    /// Permanent blacking out of each place these words (or numbers) appear:
    /// the words are removed from the file, not just covered, and those pages
    /// are rebuilt as pictures.
    /// </summary>
    /// <remarks>
    /// Words written as pictures (a scan, a signing-page image) are not reachable
    /// this way; redacting by dragging over an area catches those, in the app.
    /// </remarks>
    public sealed record Redacted(
        string Output, string Message, long Bytes, int Places, IReadOnlyList<int> Pages);

    public static Redacted Redact(
        string path, IReadOnlyList<string> words, string output,
        bool matchCase = false, bool overwrite = false, string? password = null)
    {
        CheckOutput(path, output, overwrite);
        // Words are trimmed, blanks are dropped and exact duplicates are removed. Duplicates that
        // differ only in case are kept, even when matching ignores case.
        List<string> terms = [.. words.Select(w => w.Trim()).Where(w => w.Length > 0).Distinct()];
        if (terms.Count == 0)
            throw new ToolException("Give the words or numbers to black out.");

        using PdfDocument document = Open(path, password);
        // Every term is searched separately, so places where two terms overlap are counted once
        // for each term. The count reported later is the number of matches, not the number of
        // distinct places.
        List<TextMatch> matches = [.. terms.SelectMany(t => document.Find(t, matchCase))];
        if (matches.Count == 0)
            throw new ToolException("None of those were found as text. A scanned page has no text until it's made searchable (Scan & OCR in the app); its areas can be redacted in the app.");

        // A hair beyond each word so a descender isn't left hanging off the bar.
        const double edge = 0.002;
        // Each match can cover several rectangles, for example a word broken across lines, and
        // each rectangle becomes its own mark. The edge is added in page-relative units and
        // clamped to the range 0 to 1; a left of 0.001 becomes 0, not -0.001.
        List<RedactionMark> marks = [.. matches.SelectMany(m => m.Rects.Select(r =>
            new RedactionMark(m.PageIndex, new PageRect(
                Math.Max(0, r.Left - edge), Math.Max(0, r.Top - edge),
                Math.Min(1, r.Right + edge), Math.Min(1, r.Bottom + edge)))))];

        // A non-null return is the engine's explanation of why redaction failed; null means it
        // succeeded.
        string? failure = document.ApplyRedactions(marks, NorroNix.App.Imaging.Jpeg);
        if (failure is not null)
            throw new ToolException(failure);

        // Pages come from the marks rather than the matches, are converted to 1-based, and are
        // sorted without repeats.
        List<int> pages = [.. marks.Select(m => m.PageIndex + 1).Distinct().Order()];
        // This uses SaveToBytes(true) directly rather than Save, so the save does not depend on
        // whether the document still has signatures after the pages are rebuilt.
        byte[] bytes = document.SaveToBytes(true)
            ?? throw new ToolException("NorroNix couldn't write the redacted PDF.");
        Written saved = Write(bytes, output,
            $"Blacked out {matches.Count} place(s) on {pages.Count} page(s). Those pages are now pictures, so their other words can't be searched until Scan & OCR is run on them in the app.");
        return new Redacted(saved.Output, saved.Message, saved.Bytes, matches.Count, pages);
    }

    // === shared mechanics =================================================

    private static Written Change(string path, string output, bool overwrite, string? password,
        Func<PdfDocument, bool> change, string message)
    {
        CheckOutput(path, output, overwrite);
        using PdfDocument document = Open(path, password);
        if (!change(document))
            throw new ToolException("NorroNix couldn't make that change. Check the page numbers.");
        return Save(document, output) with { Message = message };
    }

    /// <summary>
    /// Saves through AtomicFile. A document without signatures gets a clean
    /// save; a signed one is saved with <c>SaveToBytes(true)</c>.
    /// </summary>
    private static Written Save(PdfDocument document, string output)
    {
        // A document with no signatures gets the clean save, and only its bytes are used here.
        // A signed one goes through SaveToBytes(true) instead, as the Save summary describes.
        byte[]? bytes = document.GetSignatures().Count == 0
            ? document.SaveCleanBytes().Bytes
            : document.SaveToBytes(true);
        return bytes is null
            ? throw new ToolException("NorroNix couldn't write the PDF.")
            : Write(bytes, output, "Saved.");
    }

    private static Written Write(byte[] bytes, string output, string message)
    {
        string path = Path.GetFullPath(output);
        // AtomicFile is the only path that writes to disk. A false return means nothing usable was
        // written, and the reasons in the message cover the common cases.
        if (!NorroNix.Engine.Storage.AtomicFile.TryWrite(path, bytes))
            throw new ToolException($"NorroNix couldn't save to {path}. The folder may be read-only, " +
                "full, or the file open in another program.");
        return new(path, message, bytes.LongLength);
    }

    private static PdfDocument Open(string path, string? password)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ToolException("Say which PDF (a full path).");
        OpenResult result = PdfDocument.Open(Path.GetFullPath(path), password);
        // The message names only the file, not the full path, and adds the engine's reason for
        // failing to open it.
        return result.Document ?? throw new ToolException($"{Path.GetFileName(path)}: {result.Message}");
    }

    /// <summary>Evaluated once per process, as the app does at launch.</summary>
    private static Func<LicenseStatus?> LicenseOnce()
    {
        // Lazy runs the license lookup on first use and keeps the result, and the current time is
        // read only then. Later calls in the same process return that first answer.
        Lazy<LicenseStatus> status = new(() =>
            new LicenseStore().Status(OrganizationDetector.Detect(), DateTimeOffset.Now));
        return () => status.Value;
    }

    /// <summary>
    /// Refuses changing tools when the license doesn't permit changes, in terms
    /// a caller can pass on, then checks the output path.
    /// Reading tools deliberately do not call this.
    /// </summary>
    private static void CheckOutput(string input, string output, bool overwrite, string extension = ".pdf")
    {
        // A null status is treated as permitted; only a status that says changes are not allowed
        // refuses the request.
        LicenseStatus? status = License();
        if (status is not null && !status.CanChange)
            throw new ToolException(status.Banner +
                " Reading tools (info, text, find, fields, paragraphs) still work. " +
                "A Business License is available from support@norronix.example.");
        if (string.IsNullOrWhiteSpace(output) || !output.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            throw new ToolException($"Give an output path ending in {extension}.");
        string full = Path.GetFullPath(output);
        // Paths are compared ignoring case after both are made full, so a different spelling of
        // the same file is still caught.
        if (string.Equals(full, Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase))
            throw new ToolException("The output must be a different file from the PDF being read, so the original is never lost.");
        if (File.Exists(full) && !overwrite)
            throw new ToolException($"{full} already exists. Choose another name, or say to overwrite it.");
        // GetDirectoryName returns null for a root path, and in that case the folder check is
        // skipped.
        string? folder = Path.GetDirectoryName(full);
        if (folder is not null && !Directory.Exists(folder))
            throw new ToolException($"The folder {folder} doesn't exist.");
    }

    private static int PageIndex(PdfDocument document, int page)
    {
        // Pages are 1-based for callers and 0-based for the engine; this converts between them and
        // rejects anything out of range.
        if (page < 1 || page > document.PageCount)
            throw new ToolException($"This PDF has pages 1 to {document.PageCount}.");
        return page - 1;
    }

    private static List<int> Indices(PdfDocument document, IReadOnlyList<int> pages)
        => pages.Count == 0 ? throw new ToolException("Say which pages (numbered from 1).")
           : [.. pages.Select(p => PageIndex(document, p))];

    /// <summary>Named pages, or all of them when none are named.</summary>
    private static List<int> Pages(PdfDocument document, IReadOnlyList<int>? pages)
        => pages is { Count: > 0 } ? Indices(document, pages) : [.. Enumerable.Range(0, document.PageCount)];

    /// <summary>
    /// Counts bookmarks at every depth: each one counts as 1 plus all of its children, recursively.
    /// </summary>
    private static int CountBookmarks(IReadOnlyList<Bookmark> bookmarks)
        => bookmarks.Sum(b => 1 + CountBookmarks(b.Children));
}
