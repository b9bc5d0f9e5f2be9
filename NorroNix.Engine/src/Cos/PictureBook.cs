using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace NorroNix.Engine.Cos;

/// <summary>Pictures packed as image-only PDF pages: each page shows one picture (JPEG bytes
/// pass through as DCT data, raw pixels as Flate data, in RGB or Gray) scaled to fit inside the
/// requested margin and centred on the page. The book carries no text, so offsets and digests
/// depend only on the pixels and settings.</summary>
internal static class PictureBook
{
    /// <summary>Serializes plain COS objects: a catalog, a page tree, and per page a page
    /// object, its content stream and its image XObject, followed by a classic xref table.</summary>
    public static byte[] Write(IReadOnlyList<(PictureData Picture, double PageWidth, double PageHeight, double Margin)> pages)
    {
        var offsets = new SortedDictionary<int, long>();
        using var output = new MemoryStream();
        void WriteObject(int number, string head, byte[]? stream = null)
        {
            // Offsets are recorded before each header so the xref entries point at the object
            // start.
            offsets[number] = output.Position;
            output.Write(Encoding.Latin1.GetBytes($"{number} 0 obj\n{head}"));
            if (stream is not null)
            {
                output.Write(Encoding.Latin1.GetBytes("\nstream\n"));
                output.Write(stream);
                output.Write(Encoding.Latin1.GetBytes("\nendstream"));
            }
            output.Write(Encoding.Latin1.GetBytes("\nendobj\n"));
        }
        // The comment line after the header holds four bytes above 127, which marks the file as
        // binary to tools that sniff for text.
        output.Write(Encoding.ASCII.GetBytes("%PDF-1.7\n%").Concat(new byte[] { 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }).ToArray());

        var kids = new List<int>();
        int next = 3;
        foreach (var (picture, pageWidth, pageHeight, margin) in pages)
        {
            // Objects 1 and 2 are reserved for the catalog and page tree, so each page takes the
            // next three numbers; they are written last, after the pages.
            int pageNumber = next++, contentNumber = next++, imageNumber = next++;
            kids.Add(pageNumber);
            // Clamping the inner box to at least one point keeps the scale positive when the
            // margins meet or cross.
            var (innerWidth, innerHeight) = (Math.Max(1, pageWidth - 2 * margin), Math.Max(1, pageHeight - 2 * margin));
            // The smaller ratio fits both sides; a 200x100 picture in a 500x500 box scales by 2.5
            // to 500x250, centred at y 125 on a 500-point page with no margin.
            double scale = Math.Min(innerWidth / picture.Width, innerHeight / picture.Height);
            double width = picture.Width * scale, height = picture.Height * scale;
            double x = (pageWidth - width) / 2, y = (pageHeight - height) / 2;
            // The matrix maps the image's unit square onto the scaled box; invariant culture keeps
            // the decimal point a dot.
            byte[] content = Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture,
                $"q {width:0.###} 0 0 {height:0.###} {x:0.###} {y:0.###} cm /P0 Do Q"));
            WriteObject(pageNumber, string.Create(CultureInfo.InvariantCulture,
                $"<</Type/Page/Parent 2 0 R/MediaBox[0 0 {pageWidth:0.###} {pageHeight:0.###}]/Resources<</XObject<</P0 {imageNumber} 0 R>>>>/Contents {contentNumber} 0 R>>"));
            WriteObject(contentNumber, $"<</Length {content.Length}>>", content);
            string colorSpace = picture.Gray ? "/DeviceGray" : "/DeviceRGB";
            string filter = picture.IsJpeg ? "/DCTDecode" : "/FlateDecode";
            WriteObject(imageNumber,
                $"<</Type/XObject/Subtype/Image/Width {picture.Width}/Height {picture.Height}/ColorSpace{colorSpace}/BitsPerComponent 8/Filter{filter}/Length {picture.Data.Length}>>",
                picture.Data);
        }
        WriteObject(1, "<</Type/Catalog/Pages 2 0 R>>");
        WriteObject(2, $"<</Type/Pages/Kids[{string.Join(" ", kids.Select(k => $"{k} 0 R"))}]/Count {kids.Count}>>");

        long xrefOffset = output.Position;
        // Size counts object 0 plus every number handed out, so it equals the next unused number.
        int count = next;
        var xref = new StringBuilder($"xref\n0 {count}\n0000000000 65535 f \n");
        for (int number = 1; number < count; number++)
            xref.Append(offsets.TryGetValue(number, out long offset) ? $"{offset:D10} 00000 n \n" : "0000000000 00000 f \n");
        xref.Append(string.Create(CultureInfo.InvariantCulture, $"trailer\n<</Size {count}/Root 1 0 R>>\nstartxref\n{xrefOffset}\n%%EOF\n"));
        output.Write(Encoding.ASCII.GetBytes(xref.ToString()));
        return output.ToArray();
    }

    /// <summary>Zlib-compresses raw interleaved pixels at the optimal level, the carrier form
    /// for non-JPEG pictures.</summary>
    public static byte[] Deflate(byte[] pixels)
    {
        using var buffer = new MemoryStream();
        // The zlib stream must be disposed before reading the buffer so its final block and
        // checksum are flushed.
        using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(pixels);
        return buffer.ToArray();
    }
}

/// <summary>A book page's picture: raw DCT bytes for a JPEG, or raw interleaved 8-bit
/// pixels (RGB, or Gray when <see cref="Gray"/>).</summary>
internal sealed record PictureData(byte[] Data, bool IsJpeg, int Width, int Height, bool Gray);

/// <summary>One flattened page: its image bytes, pixel size, whether it is Gray, and its
/// size in points.</summary>
internal sealed record FlattenedPage(
    int PageIndex,
    byte[]? Jpeg,
    int PixelWidth,
    int PixelHeight,
    bool Gray,
    double WidthPoints,
    double HeightPoints);
