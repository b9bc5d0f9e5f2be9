using PDFiumCore;

namespace NorroNix.Engine.Forms;

/// <summary>
/// Finds the words printed beside a form field — "Name:", "Date of birth" — which is what a
/// person reads as the field's label when the file gives it none. Call inside
/// <see cref="Internals.Pdf.Pdfium"/>, with the field's page loaded as text.
/// </summary>
internal static class FieldLabels
{
    /// <summary>How far to the left of a field its label is looked for, in points.</summary>
    private const double LeftReach = 250;

    /// <summary>
    /// The label for a field whose box is <paramref name="left"/>..<paramref name="right"/> by
    /// <paramref name="bottom"/>..<paramref name="top"/> in page space (points, y up): the
    /// words on the same line just to its left, or failing that the line just above it. Empty
    /// when neither has any. Trailing colons, asterisks and fill-in underscores are dropped, and
    /// the label is cut to <paramref name="maxChars"/>.
    /// </summary>
    public static string Near(FpdfTextpageT textPage, double left, double bottom, double right, double top, int maxChars)
    {
        double height = Math.Max(top - bottom, 1);
        // Same line: a band as tall as the field, reaching left from just before its edge.
        var label = Clean(LastLine(PdfDocument.BoundedText(textPage,
            left - LeftReach, top + height * 0.2, left - 1, bottom - height * 0.2)));
        // The line above: from a little left of the field to its right edge, up to one and a
        // half field heights (at least 14 points) above it.
        if (label.Length == 0)
            label = Clean(LastLine(PdfDocument.BoundedText(textPage,
                left - 10, top + Math.Max(height * 1.5, 14), right, top + 1)));
        return label.Length > maxChars ? label[..maxChars].TrimEnd() : label;
    }

    /// <summary>The last non-blank line: nearest the field both to its left and above it.</summary>
    private static string LastLine(string text) =>
        text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";

    private static string Clean(string line)
    {
        var words = string.Join(' ', line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return words.TrimEnd(':', '*', '_', '.', ' ').TrimStart('_', ' ');
    }
}
