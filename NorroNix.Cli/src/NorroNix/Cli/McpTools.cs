/*
 * Offers PDF operations as MCP tools. Each public method is one tool: its name, description and
 * parameter descriptions come from its attributes, and its body hands the arguments straight to
 * the matching PdfTools method through Run. Run serializes whatever that method returns into
 * indented camelCase JSON, which becomes the tool's text reply, and turns a PdfTools.ToolException
 * into an McpException so the host sees the message as a tool error. Tools that only read are
 * marked ReadOnly, and those that write an output file are marked Destructive = false. The shared
 * Json options are the only state.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace NorroNix.Cli;

/// <summary>
/// The same PDF work the command line does, offered to MCP hosts (Goose, Claude Desktop, Cursor
/// and any other that speaks the protocol). Each tool is one operation on a PDF by its full path.
/// </summary>
[McpServerToolType]
public static class McpTools
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and WriteIndented
    /// spreads each reply over several lines. The field is internal, so other code in the assembly
    /// can use the same settings.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Runs the PDF operation and serializes its result. Only PdfTools.ToolException is translated;
    /// any other exception leaves this method unchanged.
    /// </summary>
    private static string Run<T>(Func<T> work)
    {
        try
        {
            // work() is called inside the try, so a ToolException raised during the PDF operation
            // itself reaches the catch below.
            return JsonSerializer.Serialize(work(), Json);
        }
        catch (PdfTools.ToolException e)
        {
            // An MCP tool's failure message goes back to whoever's asking.
            throw new McpException(e.Message);
        }
    }

    /// <summary>
    /// The MCP read-only hint tells hosts that calling it changes nothing. password defaults to
    /// null, so a host can leave it out for an unprotected file.
    /// </summary>
    [McpServerTool(Name = "pdf_info", ReadOnly = true), Description(
        "How many pages a PDF has, its page size, how many form fields, signatures (and whether each "
        + "is valid) and bookmarks.")]
    public static string Info(
        [Description("Full path of the PDF.")] string path,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.GetInfo(path, password));

    /// <summary>
    /// A null pages array is passed on as is. The 200,000-character cut described to the host is
    /// not applied in this wrapper; it happens beyond it.
    /// </summary>
    [McpServerTool(Name = "pdf_read_text", ReadOnly = true), Description(
        "The text of a PDF, page by page (all pages, or the ones given). Very long documents are cut "
        + "off at 200,000 characters; ask for fewer pages to read further.")]
    public static string ReadText(
        [Description("Full path of the PDF.")] string path,
        [Description("Page numbers to read, counting from 1. Leave empty for every page.")] int[]? pages = null,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.ReadText(path, pages, password));

    /// <summary>
    /// query goes through untouched. matchCase defaults to false, so a search ignores case unless
    /// the host asks otherwise. The 500-place cap is not enforced here.
    /// </summary>
    [McpServerTool(Name = "pdf_find", ReadOnly = true), Description(
        "Finds words in a PDF; returns each place they occur with its page number and the text around "
        + "it (up to 500 places).")]
    public static string Find(
        [Description("Full path of the PDF.")] string path,
        [Description("The words to look for.")] string query,
        [Description("Match capital and small letters exactly.")] bool matchCase = false,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.Find(path, query, matchCase, password));

    /// <summary>
    /// The full names it returns are the keys pdf_fill_fields expects in its values dictionary, so
    /// a host lists the fields first and fills them afterwards.
    /// </summary>
    [McpServerTool(Name = "pdf_list_fields", ReadOnly = true), Description(
        "The fillable form fields in a PDF: each one's full name (used to fill it), its label as "
        + "printed on the form, kind, page, current value, options for lists, and whether it is "
        + "read-only or required. Radio groups list one entry per button, with the button's value.")]
    public static string ListFields(
        [Description("Full path of the PDF.")] string path,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.ListFields(path, password));

    /// <summary>
    /// Takes only the path and an optional password, and returns whatever PdfTools.ListComments
    /// reports, serialized by Run.
    /// </summary>
    [McpServerTool(Name = "pdf_list_comments", ReadOnly = true), Description(
        "The comments in a PDF (highlights, underlines, strike-outs, sticky notes, drawings and others), "
        + "page by page, with each one's note text, author and date. Use it to read a reviewer's "
        + "feedback.")]
    public static string ListComments(
        [Description("Full path of the PDF.")] string path,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.ListComments(path, password));

    /// <summary>
    /// overwrite is only passed along; this wrapper makes no check on the output path or on whether
    /// that file exists.
    /// </summary>
    [McpServerTool(Name = "pdf_export_word", Destructive = false), Description(
        "Saves a PDF's words and paragraphs as a Word document (.docx), with sizes, bold and italic, a "
        + "page break between pages. Pictures and the exact layout aren't included. The PDF is left alone.")]
    public static string ExportWord(
        [Description("Full path of the PDF.")] string path,
        [Description("Full path for the Word document (ending .docx).")] string output,
        [Description("Replace the output file if it already exists.")] bool overwrite = false,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.ExportWord(path, output, overwrite, password));

    /// <summary>
    /// The method is named Archive but calls PdfTools.ArchiveCopy. A refusal reaches the host as an
    /// error through Run only when it is raised as a ToolException.
    /// </summary>
    [McpServerTool(Name = "pdf_archive", Destructive = false), Description(
        "Saves a PDF/A-2b archive copy of a PDF, the form courts, government records and long-term "
        + "archives ask for: every font embedded, colours tied to sRGB, metadata in XMP, and nothing "
        + "that runs scripts or reaches outside the file. The copy is checked before it's written; if "
        + "something stands in the way (a font with no free stand-in, say) nothing is written and the "
        + "reason is given. A digital signature can't carry over to a copy; the signed original stays "
        + "as it is.")]
    public static string Archive(
        [Description("Full path of the PDF.")] string path,
        [Description("Full path for the archive copy (ending .pdf). Must not be the original.")] string output,
        [Description("Replace the output file if it already exists.")] bool overwrite = false,
        [Description("The PDF's password, if it has one (an archive copy can't have one, so it's removed).")] string? password = null)
        => Run(() => PdfTools.ArchiveCopy(path, output, overwrite, password));

    /// <summary>
    /// level arrives as free text, with "standard" used when the host leaves it out. The three
    /// spellings are listed only in the description, and no check of them happens in this wrapper.
    /// </summary>
    [McpServerTool(Name = "pdf_compress", Destructive = false), Description(
        "Saves a smaller copy of a PDF, for email or upload: oversized pictures are resaved as JPEG "
        + "(level: smallest = 96 dpi, standard = 150 dpi, high = 220 dpi) and the rest is squeezed "
        + "without loss. Words are never changed. Says how much smaller it got. Signed and "
        + "password-protected PDFs are refused.")]
    public static string Compress(
        [Description("Full path of the PDF.")] string path,
        [Description("Full path for the smaller copy (ending .pdf). Must not be the original.")] string output,
        [Description("smallest, standard (the default) or high.")] string level = "standard",
        [Description("Replace the output file if it already exists.")] bool overwrite = false,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.Compress(path, output, level, overwrite, password));

    /// <summary>
    /// Two passwords travel separately: newPassword is the one the copy will need, and password
    /// opens the source. newPassword comes before output, both here and in the PdfTools.Protect
    /// call, so the argument order must stay in step with that method.
    /// </summary>
    [McpServerTool(Name = "pdf_protect", Destructive = false), Description(
        "Saves a copy of a PDF that needs a password to open (AES-256, the strongest PDF protection). "
        + "Make sure the person knows the password: nobody can open the copy without it.")]
    public static string Protect(
        [Description("Full path of the PDF.")] string path,
        [Description("The password the copy will need.")] string newPassword,
        [Description("Full path for the protected copy (ending .pdf). Must not be the original.")] string output,
        [Description("Replace the output file if it already exists.")] bool overwrite = false,
        [Description("The original PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.Protect(path, newPassword, output, overwrite, password));

    /// <summary>
    /// words is required and has no default, and an empty array reaches PdfTools.Redact unchanged.
    /// matchCase is passed before overwrite, matching that method's parameter order.
    /// </summary>
    [McpServerTool(Name = "pdf_redact", Destructive = false), Description(
        "Saves a copy of a PDF with every occurrence of the given words or numbers blacked out for "
        + "good (for example a name, an account number or a Social Security number). Pages with a "
        + "redaction become pictures, so nothing under the black boxes survives; the redacted words "
        + "are also blanked wherever else the file stores them (bookmarks, comments, form values, "
        + "document properties), and hidden information (document properties, metadata, attached files, "
        + "scripts, the XFA form copy) is removed from the copy. The redacted pages' other words can't "
        + "be searched in the copy until Scan & OCR is run in the NorroNix app. The original is left "
        + "alone. Tell the person to check the copy before sharing it.")]
    public static string Redact(
        [Description("Full path of the PDF.")] string path,
        [Description("The words or numbers to black out, each exactly as it appears.")] string[] words,
        [Description("Full path for the redacted copy (ending .pdf). Must not be the original.")] string output,
        [Description("Only black out exact capitalisation.")] bool matchCase = false,
        [Description("Replace the output file if it already exists.")] bool overwrite = false,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.Redact(path, words, output, matchCase, overwrite, password));

    /// <summary>
    /// values is bound from a JSON object whose values are strings. Checkbox yes/no answers and
    /// radio choices therefore arrive as text, keyed by the full names from pdf_list_fields.
    /// </summary>
    [McpServerTool(Name = "pdf_fill_fields", Destructive = false), Description(
        "Fills form fields and saves the result as a new PDF (the original is left alone). "
        + "Text fields take text; lists take one of their options; checkboxes take yes or no; radio "
        + "groups take the value of the button to choose. Says which fields were filled and why any "
        + "weren't. It does not sign.")]
    public static string FillFields(
        [Description("Full path of the PDF to fill.")] string path,
        [Description("Field full names (from pdf_list_fields) and the values to put in them.")] Dictionary<string, string> values,
        [Description("Full path for the filled PDF (ending .pdf). Must not be the original.")] string output,
        [Description("Replace the output file if it already exists.")] bool overwrite = false,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.FillFields(path, values, output, overwrite, password));

    /// <summary>
    /// page counts from 1 while the returned paragraph numbers start at 0. The page and one of
    /// those numbers are what pdf_edit_paragraph takes back.
    /// </summary>
    [McpServerTool(Name = "pdf_list_paragraphs", ReadOnly = true), Description(
        "The paragraphs on one page, numbered from 0, with their text, font, size and whether they can "
        + "be edited (and if not, why). Use the number with pdf_edit_paragraph.")]
    public static string ListParagraphs(
        [Description("Full path of the PDF.")] string path,
        [Description("Page number, counting from 1.")] int page,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.ListParagraphs(path, page, password));

    /// <summary>
    /// Expects a paragraph number that pdf_list_paragraphs gave for the same page of the same file.
    /// text is passed unaltered, so an empty string reaches PdfTools.EditParagraph as the
    /// remove-the-paragraph case.
    /// </summary>
    [McpServerTool(Name = "pdf_edit_paragraph", Destructive = false), Description(
        "Replaces the words of one paragraph and saves the result as a new PDF. The new words are set "
        + "in the PDF's own font, size and colour, wrapped to the paragraph's width; a letter the font "
        + "can't draw is borrowed from a matching font (the reply says which). Use a newline for a line "
        + "break; empty text removes the paragraph. Everything else on the page is left exactly as it was.")]
    public static string EditParagraph(
        [Description("Full path of the PDF.")] string path,
        [Description("Page number, counting from 1.")] int page,
        [Description("The paragraph's number on that page, from pdf_list_paragraphs.")] int paragraph,
        [Description("The new words for the paragraph.")] string text,
        [Description("Full path for the edited PDF (ending .pdf). Must not be the original.")] string output,
        [Description("Replace the output file if it already exists.")] bool overwrite = false,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.EditParagraph(path, page, paragraph, text, output, overwrite, password));

    /// <summary>
    /// degrees is a plain int, and a value such as -90 is passed through as is. This wrapper does
    /// not check that the value is a multiple of 90.
    /// </summary>
    [McpServerTool(Name = "pdf_rotate_pages", Destructive = false), Description(
        "Turns pages by 90, 180 or 270 degrees (negative turns anticlockwise) and saves the result as a new PDF.")]
    public static string RotatePages(
        [Description("Full path of the PDF.")] string path,
        [Description("Page numbers to turn, counting from 1.")] int[] pages,
        [Description("Degrees: 90, 180 or 270; negative turns anticlockwise.")] int degrees,
        [Description("Full path for the result (ending .pdf). Must not be the original.")] string output,
        [Description("Replace the output file if it already exists.")] bool overwrite = false,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.RotatePages(path, pages, degrees, output, overwrite, password));

    /// <summary>
    /// The rule that at least one page must remain is not checked here; pages goes unchanged to
    /// PdfTools.DeletePages.
    /// </summary>
    [McpServerTool(Name = "pdf_delete_pages", Destructive = false), Description(
        "Saves a new PDF without the given pages (at least one page must remain). The original is left alone.")]
    public static string DeletePages(
        [Description("Full path of the PDF.")] string path,
        [Description("Page numbers to leave out, counting from 1.")] int[] pages,
        [Description("Full path for the result (ending .pdf). Must not be the original.")] string output,
        [Description("Replace the output file if it already exists.")] bool overwrite = false,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.DeletePages(path, pages, output, overwrite, password));

    /// <summary>
    /// The pages array's order is kept as passed, so [3, 1] asks for page 3 first. Unlike most
    /// writing tools, the output description here does not forbid the original's path.
    /// </summary>
    [McpServerTool(Name = "pdf_extract_pages", Destructive = false), Description(
        "Saves the given pages, in the order given, as a new PDF.")]
    public static string ExtractPages(
        [Description("Full path of the PDF.")] string path,
        [Description("Page numbers to take, counting from 1, in the order wanted.")] int[] pages,
        [Description("Full path for the new PDF (ending .pdf).")] string output,
        [Description("Replace the output file if it already exists.")] bool overwrite = false,
        [Description("The PDF's password, if it has one.")] string? password = null)
        => Run(() => PdfTools.ExtractPages(path, pages, output, overwrite, password));

    /// <summary>
    /// The only tool without a password parameter, so protected inputs can't be unlocked through
    /// it. The order of paths sets the page order, and the minimum of two is not checked in this
    /// wrapper.
    /// </summary>
    [McpServerTool(Name = "pdf_combine", Destructive = false), Description(
        "Joins several PDFs, in the order given, into one new PDF. Form fields keep working.")]
    public static string Combine(
        [Description("Full paths of the PDFs to join, in order (at least two).")] string[] paths,
        [Description("Full path for the combined PDF (ending .pdf).")] string output,
        [Description("Replace the output file if it already exists.")] bool overwrite = false)
        => Run(() => PdfTools.Combine(paths, output, overwrite));

}
