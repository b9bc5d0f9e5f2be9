/*
 * Defines a fixed catalogue of twenty-one tools, each keyed by a short string id. The id constants
 * are the only link between the two lists: All builds one Tool per id, together with its title,
 * description, ToolCategory and icon name, and Recommended names a subset by id alone. Both lists
 * are static, read-only and built once when the class is first used.
 */
using System.Collections.Generic;

namespace NorroNix.App;

internal static class Tools
{
    /// <summary>
    /// Each constant is used by exactly one entry in All. Changing a value here changes it in both
    /// All and Recommended, because both lists refer to the constants rather than repeating the
    /// strings.
    /// </summary>
    public const string OpenId = "open";
    public const string FindId = "find";
    public const string PrintId = "print";
    /// <summary>
    /// Multi-word ids are hyphenated lowercase, so "fill-sign" and "prepare-form" do not match the
    /// constant names spelled out.
    /// </summary>
    public const string FillSignId = "fill-sign";
    public const string CertificateId = "certificate";
    public const string OrganizeId = "organize";
    public const string EditId = "edit";
    public const string AskId = "ask";
    public const string CombineId = "combine";
    public const string ExportId = "export";
    public const string CommentsId = "comments";
    public const string StampId = "stamp";
    public const string ProtectId = "protect";
    public const string CompressId = "compress";
    public const string ArchiveId = "archive";
    public const string OcrId = "ocr";
    public const string RedactId = "redact";
    public const string PrepareFormId = "prepare-form";
    public const string CreateId = "create";
    public const string CompareId = "compare";
    public const string AccessibilityId = "accessibility";

    /// <summary>
    /// Entries follow their own order, not the order of the constants, and categories are
    /// interleaved. For example, Accessibility (Read) sits between Edit entries, and Protect (Edit)
    /// follows the Convert entries. Anything grouped by ToolCategory must filter the list rather
    /// than rely on runs. Every entry passes true as its last argument, and Accessibility and
    /// Certificate share the "badge-check" icon.
    /// </summary>
    public static readonly IReadOnlyList<Tool> All =
    [
        new Tool(OpenId, "Open a PDF", "Read, search and print any PDF", ToolCategory.Read, "book-open-text", true),
        new Tool(FindId, "Find text", "Search for words in the open PDF", ToolCategory.Read, "search", true),
        new Tool(PrintId, "Print", "Print the open PDF", ToolCategory.Read, "printer", true),
        new Tool(AskId, "Ask about this PDF", "Ask SymeVo what it says, or to fill it in", ToolCategory.Read, "sparkles", true),
        new Tool(FillSignId, "Fill & Sign", "Fill in forms and sign them", ToolCategory.ESign, "signature", true),
        new Tool(EditId, "Edit a PDF", "Change the words already on the page", ToolCategory.Edit, "file-pen-line", true),
        new Tool(OrganizeId, "Organize pages", "Rotate, reorder, delete, extract and split pages", ToolCategory.Edit, "layout-grid", true),
        new Tool(CombineId, "Combine files", "Merge several PDFs into one", ToolCategory.Edit, "combine", true),
        new Tool(CommentsId, "Add comments", "Highlight, underline, sticky notes and drawing", ToolCategory.Edit, "message-square", true),
        new Tool(AccessibilityId, "Check accessibility", "Make a PDF work with screen readers (Section 508)", ToolCategory.Read, "badge-check", true),
        new Tool(CompareId, "Compare two PDFs", "See what changed between two versions", ToolCategory.Read, "columns-2", true),
        new Tool(CreateId, "Create a PDF", "From pictures, a scanner, or Word, Excel and PowerPoint", ToolCategory.Convert, "file-plus", true),
        new Tool(OcrId, "Scan & OCR", "Make a scanned PDF searchable", ToolCategory.Convert, "scan-text", true),
        new Tool(ExportId, "Export a PDF", "Save as Word, text or pictures", ToolCategory.Convert, "file-output", true),
        new Tool(CompressId, "Compress a PDF", "Make a large PDF smaller", ToolCategory.Convert, "minimize-2", true),
        new Tool(ArchiveId, "Save an archive copy", "PDF/A, for courts, records and archives", ToolCategory.Convert, "save", true),
        new Tool(ProtectId, "Protect a PDF", "Add a password, or remove one", ToolCategory.Edit, "lock", true),
        new Tool(RedactId, "Redact a PDF", "Black out private information for good", ToolCategory.Edit, "eye-off", true),
        new Tool(PrepareFormId, "Prepare a form", "Add fields others can fill in", ToolCategory.ESign, "text-cursor-input", true),
        new Tool(StampId, "Add a stamp", "Approved, Paid, Draft and more", ToolCategory.ESign, "stamp", true),
        new Tool(CertificateId, "Use a certificate", "Sign with a digital certificate", ToolCategory.ESign, "badge-check", true),
    ];

    /// <summary>
    /// Holds ids, not Tool objects, so getting a Tool means matching the id against the first
    /// argument of an entry in All. All five ids here have such an entry.
    /// </summary>
    public static readonly IReadOnlyList<string> Recommended = [OpenId, FillSignId, EditId, OrganizeId, CombineId];
}
