using System.Text;

namespace NorroNix.Tests;

/// <summary>Small PDFs written by hand for the tests: a few hundred bytes of PDF text.</summary>
internal static class TestPdf
{
    /// <summary>
    /// Pages whose lines of text are set in Helvetica, one page per string ('\n' starts a line).
    /// Objects: 1 catalog, 2 page tree, 3 font, then a page and its content per page (4, 5, 6, 7, ...),
    /// then <paramref name="extra"/> objects. <paramref name="catalog"/> and <paramref name="page"/> add
    /// entries to the catalog and to the first page's dictionary.
    /// </summary>
    public static byte[] Pages(string[] texts, string catalog = "", string page = "", params string[] extra)
    {
        var objects = new List<string>
        {
            $"<< /Type /Catalog /Pages 2 0 R {catalog} >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", texts.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {texts.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        for (var i = 0; i < texts.Length; i++)
        {
            var lines = texts[i].Split('\n').Select((l, n) => $"1 0 0 1 72 {720 - 30 * n} Tm ({l}) Tj");
            var content = "BT /F1 24 Tf " + string.Join(" ", lines) + " ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R {(i == 0 ? page : "")} >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        objects.AddRange(extra);
        return Build(objects);
    }

    public static byte[] Pages(params string[] texts) => Pages(texts, "", "");

    /// <summary>Numbers the objects from 1, with object 1 the catalog, and writes the cross-reference table.</summary>
    public static byte[] Build(IReadOnlyList<string> objects)
    {
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    public static string Write(byte[] pdf, string? folder = null)
    {
        var path = Path.Combine(folder ?? Directory.CreateTempSubdirectory("norronix").FullName, "test.pdf");
        File.WriteAllBytes(path, pdf);
        return path;
    }
}
