using System.Text;
using PDFiumCore;

namespace NorroNix.Engine;

// Small pieces the rest of the document is built on: PDFium's UTF-16 strings in and out, the
// page as shown against PDFium's page space, and the state that follows the open file.
public sealed partial class PdfDocument
{
    /// <summary>The longest UTF-16 string read back from PDFium, in bytes (two million
    /// characters); anything claiming more is treated as unreadable.</summary>
    const ulong MaxWideBytes = 4UL << 20;

    /// <summary>Fills <paramref name="buffer"/> with up to <paramref name="length"/> bytes of
    /// UTF-16 and returns how many bytes the whole string takes, terminator included; called
    /// first with a null buffer to ask for the size.</summary>
    internal unsafe delegate int WideReader(ushort* buffer, ulong length);

    /// <summary>The open document's handle, for PDFium calls that take it.</summary>
    internal FpdfDocumentT Handle => _document;

    /// <summary>
    /// <paramref name="text"/> as PDFium's FPDF_WIDESTRING: UTF-16 code units with a closing
    /// zero, so the array can be handed over by its first element. Null becomes an empty string.
    /// </summary>
    internal static ushort[] ToWide(string? text)
    {
        text ??= "";
        var wide = new ushort[text.Length + 1];
        for (int i = 0; i < text.Length; i++) wide[i] = text[i];
        return wide;
    }

    /// <summary>
    /// A UTF-16 string from one of PDFium's two-call getters that take a byte array: asked first
    /// with null for its size in bytes (terminator included), then with a buffer that size. An
    /// empty, failed or oversized answer gives an empty string.
    /// </summary>
    internal static string ReadWide(Func<byte[]?, ulong> read)
    {
        ulong needed = read(null);
        if (needed <= 2 || needed > MaxWideBytes) return "";
        var buffer = new byte[needed];
        ulong got = read(buffer);
        if (got <= 2 || got > needed) return "";
        // The last two bytes are the terminator; anything after an early zero is dropped too.
        var text = Encoding.Unicode.GetString(buffer, 0, (int)got - 2);
        int end = text.IndexOf('\0');
        return end < 0 ? text : text[..end];
    }

    /// <summary>
    /// The same for getters that write through a UTF-16 pointer, such as an annotation's string
    /// values and a form field's name, value and options.
    /// </summary>
    internal static unsafe string ReadWide(WideReader read)
    {
        int needed = read(null, 0);
        if (needed <= 2 || (ulong)needed > MaxWideBytes) return "";
        var buffer = new ushort[(needed + 1) / 2];
        int got;
        fixed (ushort* p = buffer)
            got = read(p, (ulong)buffer.Length * 2);
        if (got <= 2 || got > buffer.Length * 2) return "";
        int chars = got / 2 - 1;
        int end = Array.IndexOf(buffer, (ushort)0, 0, chars);
        var result = new char[end < 0 ? chars : end];
        for (int i = 0; i < result.Length; i++) result[i] = (char)buffer[i];
        return new string(result);
    }

    /// <summary>
    /// A point given in fractions of the page as shown — x to the right, y down, 0 to 1 across
    /// the page, rotation already applied — in PDFium's page space, in points with y up. The page
    /// is mapped onto a virtual device DeviceScale units wide so rounding to whole device units
    /// costs at most a hundred-thousandth of the page. Call inside <see cref="Pdfium"/>.
    /// </summary>
    static (double X, double Y) DisplayToPage(FpdfPageT page, (double Width, double Height) size, double x, double y)
    {
        int width = DeviceScale;
        // The device keeps the page's shape, so both axes have the same scale: 612 x 792 points
        // gives a device 100,000 by 129,412.
        int height = (int)Math.Clamp(Math.Round(DeviceScale * (size.Height / size.Width)), 1, 536_870_911);
        double pageX = 0, pageY = 0;
        fpdfview.FPDF_DeviceToPage(page, 0, 0, width, height, 0,
            (int)Math.Round(x * width), (int)Math.Round(y * height), ref pageX, ref pageY);
        return (pageX, pageY);
    }

    /// <summary>
    /// A rectangle in page space, in points with y up, as fractions of a page of the given shown
    /// size, y down. Used where only the size is known, not the page: it takes the page as
    /// unrotated with its box at the origin.
    /// </summary>
    static PageRect ShownRect((double Width, double Height) size, double left, double bottom, double right, double top) => new(
        Math.Min(left, right) / size.Width, (size.Height - Math.Max(top, bottom)) / size.Height,
        Math.Max(left, right) / size.Width, (size.Height - Math.Min(top, bottom)) / size.Height);

    /// <summary>Reads the page count again after the document underneath has changed.</summary>
    void RefreshPageCount() =>
        PageCount = Pdfium.Run(() => _disposed ? 0 : Math.Max(0, fpdfview.FPDF_GetPageCount(_document)));

    /// <summary>
    /// Closes the fonts loaded into this document for text it didn't have a font for. They belong
    /// to the document and must go before it closes. Call inside <see cref="Pdfium"/>.
    /// </summary>
    void ReleaseFallbackFonts()
    {
        foreach (var font in _fallbackFonts.Values)
            if (font is not null && font.__Instance != IntPtr.Zero) fpdf_edit.FPDFFontClose(font);
        _fallbackFonts.Clear();
    }
}
