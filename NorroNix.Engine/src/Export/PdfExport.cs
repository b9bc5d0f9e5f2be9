using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace NorroNix.Engine.Export;

/// <summary>
/// What a PDF's pages say, taken out into other formats: a Word document of their words and
/// paragraphs, plain text, and pictures of the pages. Exporting only reads; the PDF isn't
/// changed. A refusal a person can act on is an <see cref="InvalidOperationException"/> with a
/// message written for them; cancelling throws <see cref="OperationCanceledException"/>.
/// </summary>
public static class PdfExport
{
    const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// The pages' words as a Word document (.docx): each page's paragraphs, in reading order, at
    /// their own type size, bold and italic as their font is, with a page break between pages and
    /// the first page's paper size. Pictures and the exact layout aren't carried.
    /// <paramref name="progress"/> hears how many pages have been read.
    /// </summary>
    public static byte[] Word(PdfDocument document, IReadOnlyList<int> pages,
        IProgress<int>? progress = null, CancellationToken cancel = default)
    {
        var read = Read(document, pages, progress, cancel);
        var body = new StringBuilder();
        for (int i = 0; i < read.Count; i++)
        {
            // A page break starts every page after the first, so the pages stay apart even where
            // one has no words.
            if (i > 0) body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
            foreach (var (text, size, font) in read[i])
            {
                body.Append("<w:p><w:r>");
                // Bold and italic as the font's name says; Word sizes type in half points, from 1
                // to 1638 points.
                var face = FallbackFonts.ChooseFor(font, 0, 0, 0);
                var style = (face.Contains("Bold") ? "<w:b/>" : "") + (face.Contains("Italic") ? "<w:i/>" : "");
                if (size > 0)
                    style += $"<w:sz w:val=\"{Math.Clamp((int)Math.Round(size * 2), 2, 3276)}\"/>";
                if (style.Length > 0) body.Append("<w:rPr>").Append(style).Append("</w:rPr>");
                body.Append("<w:t xml:space=\"preserve\">").Append(Xml(text)).Append("</w:t></w:r></w:p>");
            }
        }
        // The paper is the first exported page's, in twentieths of a point, within Word's 22
        // inches a side; Letter when that page's size can't be read.
        var (width, height) = document.GetPageSize(pages[0]) ?? (612, 792);
        int twipsWide = Math.Clamp((int)Math.Round(width * 20), 2880, 31680);
        int twipsHigh = Math.Clamp((int)Math.Round(height * 20), 2880, 31680);
        body.Append($"<w:sectPr><w:pgSz w:w=\"{twipsWide}\" w:h=\"{twipsHigh}\"{(twipsWide > twipsHigh ? " w:orient=\"landscape\"" : "")}/>")
            .Append("<w:pgMar w:top=\"1440\" w:right=\"1440\" w:bottom=\"1440\" w:left=\"1440\" w:header=\"720\" w:footer=\"720\" w:gutter=\"0\"/></w:sectPr>");

        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The smallest package Word opens: what each part is, where the document is, and
            // the document itself.
            Add(zip, "[Content_Types].xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n"
                + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                + "</Types>");
            Add(zip, "_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                + "</Relationships>");
            Add(zip, "word/document.xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n"
                + $"<w:document xmlns:w=\"{WordNamespace}\"><w:body>" + body + "</w:body></w:document>");
        }
        return output.ToArray();

        static void Add(ZipArchive zip, string name, string content)
        {
            using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            stream.Write(new UTF8Encoding(false).GetBytes(content));
        }
    }

    /// <summary>
    /// The pages' words as plain text: each page's paragraphs a line apiece, with a blank line
    /// between paragraphs and between pages, lines ending in CR LF. <paramref name="progress"/>
    /// hears how many pages have been read.
    /// </summary>
    public static string Text(PdfDocument document, IReadOnlyList<int> pages,
        IProgress<int>? progress = null, CancellationToken cancel = default)
    {
        var read = Read(document, pages, progress, cancel);
        return string.Join("\r\n\r\n", read.Select(page => string.Join("\r\n\r\n", page.Select(p => p.Text))))
            + "\r\n";
    }

    /// <summary>
    /// How many pixels wide the page is at <paramref name="dpi"/> dots to the inch. Zero when the
    /// page can't be read, or when a picture that size would pass what a page is drawn at
    /// (<see cref="PdfDocument.MaxRenderSide"/> a side, <see cref="PdfDocument.MaxRenderPixels"/>
    /// in all), so it can't be drawn at that dpi.
    /// </summary>
    public static int WidthForDpi(PdfDocument document, int pageIndex, int dpi)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (dpi <= 0 || document.GetPageSize(pageIndex) is not { } size) return 0;
        // A page is measured in points, 72 to the inch: Letter at 150 dpi is 1275 pixels wide.
        double width = size.Width / 72 * dpi, height = size.Height / 72 * dpi;
        if (width > PdfDocument.MaxRenderSide || height > PdfDocument.MaxRenderSide
            || Math.Ceiling(width) * Math.Ceiling(height) > PdfDocument.MaxRenderPixels) return 0;
        return Math.Max(1, (int)Math.Round(width));
    }

    /// <summary>
    /// A drawn page as a PNG file, marked as <paramref name="dpi"/> dots to the inch. A page with
    /// only grays is written gray, an opaque one as RGB, one with see-through pixels as RGBA.
    /// </summary>
    public static byte[] Png(RenderedPage page, int dpi)
    {
        ArgumentNullException.ThrowIfNull(page);
        int width = page.Width, height = page.Height, stride = page.Stride;
        byte[] pixels = page.Pixels;
        if (width <= 0 || height <= 0 || stride < width * 4 || pixels.Length < (long)stride * (height - 1) + width * 4)
            throw new ArgumentException("The picture's size doesn't match its pixels.", nameof(page));

        bool gray = true, opaque = true;
        for (int y = 0; y < height && (gray || opaque); y++)
        {
            for (int x = 0, i = y * stride; x < width; x++, i += 4)
            {
                if (pixels[i + 3] != 255) opaque = false;
                if (pixels[i] != pixels[i + 1] || pixels[i + 1] != pixels[i + 2]) gray = false;
            }
        }
        gray &= opaque;
        // PNG colour types: 0 gray, 2 RGB, 6 RGBA.
        int channels = gray ? 1 : opaque ? 3 : 4;
        byte colorType = gray ? (byte)0 : opaque ? (byte)2 : (byte)6;
        int rowBytes = width * channels;

        // Each row is filtered the PNG way, trying the five filters and keeping the one whose
        // bytes sum smallest as signed values, which is what packs best.
        var filtered = new byte[(long)(rowBytes + 1) * height];
        var previous = new byte[rowBytes];
        var current = new byte[rowBytes];
        var trial = new byte[rowBytes];
        var best = new byte[rowBytes];
        for (int y = 0; y < height; y++)
        {
            // Pixels are BGRA with the colour premultiplied by alpha; PNG wants RGBA straight.
            for (int x = 0, i = y * stride, o = 0; x < width; x++, i += 4)
            {
                byte b = pixels[i], g = pixels[i + 1], r = pixels[i + 2], a = pixels[i + 3];
                if (gray) { current[o++] = r; continue; }
                if (!opaque && a < 255)
                {
                    r = Unpremultiply(r, a); g = Unpremultiply(g, a); b = Unpremultiply(b, a);
                }
                current[o++] = r; current[o++] = g; current[o++] = b;
                if (!opaque) current[o++] = a;
            }
            byte chosen = 0;
            long bestCost = long.MaxValue;
            for (byte filter = 0; filter <= 4; filter++)
            {
                long cost = 0;
                for (int i = 0; i < rowBytes; i++)
                {
                    int left = i >= channels ? current[i - channels] : 0;
                    int up = previous[i];
                    int upLeft = i >= channels ? previous[i - channels] : 0;
                    int predicted = filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) >> 1,
                        4 => Paeth(left, up, upLeft),
                        _ => 0,
                    };
                    byte value = (byte)(current[i] - predicted);
                    trial[i] = value;
                    // The byte's size as a signed value: 255 counts as 1, 128 as 128.
                    cost += value < 128 ? value : 256 - value;
                }
                if (cost < bestCost)
                {
                    bestCost = cost;
                    chosen = filter;
                    (best, trial) = (trial, best);
                }
            }
            long at = (long)y * (rowBytes + 1);
            filtered[at] = chosen;
            Array.Copy(best, 0, filtered, at + 1, rowBytes);
            (previous, current) = (current, previous);
        }

        byte[] packed;
        using (var buffer = new MemoryStream())
        {
            using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(filtered);
            packed = buffer.ToArray();
        }

        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bits per channel
        header[9] = colorType;
        // header[10..12]: deflate, adaptive filtering, no interlace - all zero.
        Chunk(png, "IHDR", header);
        if (dpi > 0)
        {
            // Pixels per metre on both axes, with unit 1 (the metre): 300 dpi is 11811.
            var physical = new byte[9];
            uint perMetre = (uint)Math.Round(dpi / 0.0254);
            BinaryPrimitives.WriteUInt32BigEndian(physical, perMetre);
            BinaryPrimitives.WriteUInt32BigEndian(physical.AsSpan(4), perMetre);
            physical[8] = 1;
            Chunk(png, "pHYs", physical);
        }
        // The picture data in pieces of a megabyte, which every reader takes.
        for (int offset = 0; offset < packed.Length; offset += 1 << 20)
            Chunk(png, "IDAT", packed.AsSpan(offset, Math.Min(1 << 20, packed.Length - offset)));
        Chunk(png, "IEND", []);
        return png.ToArray();

        static byte Unpremultiply(byte value, byte alpha)
            => alpha == 0 ? (byte)0 : (byte)Math.Min(255, (value * 255 + alpha / 2) / alpha);

        static int Paeth(int left, int up, int upLeft)
        {
            int p = left + up - upLeft;
            int toLeft = Math.Abs(p - left), toUp = Math.Abs(p - up), toUpLeft = Math.Abs(p - upLeft);
            return toLeft <= toUp && toLeft <= toUpLeft ? left : toUp <= toUpLeft ? up : upLeft;
        }
    }

    /// <summary>One PNG chunk: its length, its type, its data and the CRC of type and data.</summary>
    static void Chunk(Stream png, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        png.Write(word);
        Span<byte> name = stackalloc byte[4];
        Encoding.ASCII.GetBytes(type, name);
        png.Write(name);
        png.Write(data);
        uint crc = Crc32(Crc32(0xFFFFFFFFu, name), data) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(word, crc);
        png.Write(word);
    }

    /// <summary>The CRC-32 PNG and zip use (polynomial 0xEDB88320, reflected), one table entry
    /// per byte value.</summary>
    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static uint Crc32(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>
    /// Each page's paragraphs as text with their type size (0 where it isn't known), page by
    /// page in the order asked for. Refused when no page is asked for, a page isn't in the PDF,
    /// or none of the pages has any words.
    /// </summary>
    static List<List<(string Text, double Size, string Font)>> Read(PdfDocument document, IReadOnlyList<int> pages,
        IProgress<int>? progress, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(pages);
        if (pages.Count == 0) throw new InvalidOperationException("Choose at least one page to export.");
        foreach (int page in pages)
            if ((uint)page >= (uint)document.PageCount)
                throw new InvalidOperationException($"This PDF has pages 1 to {document.PageCount:N0}, so page {page + 1:N0} can't be exported.");

        var read = new List<List<(string Text, double Size, string Font)>>(pages.Count);
        bool anyWords = false;
        for (int n = 0; n < pages.Count; n++)
        {
            cancel.ThrowIfCancellationRequested();
            var paragraphs = Paragraphs(document, pages[n]);
            anyWords |= paragraphs.Count > 0;
            read.Add(paragraphs);
            progress?.Report(n + 1);
        }
        if (!anyWords)
            throw new InvalidOperationException(
                (pages.Count == 1 ? "That page has" : "Those pages have")
                + " no words to export: they're pictures of text, such as scanned pages. Make them searchable first (Scan & OCR), then export again, or export them as pictures.");
        return read;
    }

    /// <summary>
    /// A page's paragraphs, as the editor finds them. Where they miss words the page's text has
    /// (text the editor doesn't gather into paragraphs), the page's lines are used instead, each
    /// line a paragraph, so no word is left out.
    /// </summary>
    static List<(string Text, double Size, string Font)> Paragraphs(PdfDocument document, int pageIndex)
    {
        string pageText = document.GetPageText(pageIndex)?.Text ?? "";
        var found = document.GetParagraphs(pageIndex)
            .Select(p => (Text: Clean(p.Text), Size: p.FontSize, Font: p.FontName))
            .Where(p => p.Text.Length > 0)
            .ToList();
        // Letters and digits are what's compared; spaces and line breaks differ between the two
        // readings.
        static int Letters(string text) => text.Count(char.IsLetterOrDigit);
        if (Letters(string.Concat(found.Select(p => p.Text))) >= Letters(pageText)) return found;
        return pageText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => (Text: Clean(line), Size: 0d, Font: ""))
            .Where(p => p.Text.Length > 0)
            .ToList();
    }

    /// <summary>
    /// A paragraph as one run of text: its line breaks and runs of spaces become single spaces,
    /// and characters a Word or text file can't hold (control characters, lone surrogates) go.
    /// </summary>
    static string Clean(string text)
    {
        var clean = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                clean.Append(c).Append(text[++i]);
                continue;
            }
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                if (clean.Length > 0 && clean[^1] != ' ') clean.Append(' ');
                continue;
            }
            if (char.IsSurrogate(c) || c is '\uFFFE' or '\uFFFF') continue;
            clean.Append(c);
        }
        return clean.ToString().TrimEnd();
    }

    /// <summary>Text made safe to stand between XML tags.</summary>
    static string Xml(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
