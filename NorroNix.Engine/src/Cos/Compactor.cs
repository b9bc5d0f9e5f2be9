namespace NorroNix.Engine.Cos;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>
/// Rewrites a PDF with every compressible stream deflated (FlateDecode) - lossless, so nothing
/// about the document's content, structure, or anchors changes.
/// </summary>
internal static partial class Compactor
{
    public static byte[]? Compact(byte[] pdf, PdfEncryption? encryption = null) =>
        Compact(pdf, encryption, null, null, null, null);

    private static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        using (var z = new ZLibStream(output, CompressionLevel.Optimal, true))
            z.Write(data);
        return output.ToArray();
    }

    private static byte[] Header(byte[] pdf, string? forced)
    {
        if (forced != null)
            return [.. Encoding.ASCII.GetBytes("%PDF-" + forced + "\n%"), 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n'];

        // Keep the file's declared version (1.7 when none can be read), clamped below at 1.5.
        string version = "1.7";
        string head = Encoding.ASCII.GetString(pdf, 0, Math.Min(pdf.Length, 1024));
        int at = head.IndexOf("%PDF-", StringComparison.Ordinal);
        // The three characters after the prefix must all lie inside the first 1024 bytes, so
        // "%PDF-1.4" parses as 1.4.
        if (at >= 0 && at + 8 <= head.Length && double.TryParse(
                head.AsSpan(at + 5, 3), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            version = Math.Max(v, 1.5).ToString("0.0", CultureInfo.InvariantCulture);
        return [.. Encoding.ASCII.GetBytes("%PDF-" + version + "\n%"), 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n'];
    }

    /// <summary>
    /// An override replaces the stored object of the same number; any other number falls back to
    /// the loaded document.
    /// </summary>
    private static CosObject? ObjectFor(int number, IReadOnlyDictionary<int, CosObject>? overrides, CosDocument cos) =>
        overrides != null && overrides.TryGetValue(number, out CosObject? o) ? o : cos.GetObject(number);
}
