using NorroNix.Engine.Cos;

namespace NorroNix.Engine;

// Redaction: the marked areas blacked out for good. The pages that carry marks are drawn at
// RedactionDpi, blacked out and put back as pictures, and the file is rewritten around them by
// the Redactor, so the words under the marks are gone from the file, not just covered.
public sealed partial class PdfDocument
{
    /// <summary>The JPEG quality a redacted page is kept at: high enough that the words left on
    /// it stay sharp to read and to recognise again.</summary>
    const int RedactionQuality = 90;

    /// <summary>
    /// Blacks out everything under the marks. Each page with a mark becomes a picture of how it
    /// looks with the marks filled black, its annotations and form fields go, the words under the
    /// marks (and the values of fields they cover) are blanked anywhere else the file keeps them,
    /// and scripts, attached files and identifying metadata are taken out. What nothing in the
    /// file points at any more, such as what the redacted pages used to draw with, is left out.
    /// The rewritten file is opened and checked before it replaces this one. Null when it worked,
    /// otherwise what went wrong; then nothing was changed.
    /// </summary>
    public string? ApplyRedactions(IReadOnlyList<RedactionMark> marks, JpegEncoder jpeg)
    {
        ArgumentNullException.ThrowIfNull(marks);
        ArgumentNullException.ThrowIfNull(jpeg);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var kept = marks.Where(m => !m.Box.IsEmpty && (uint)m.PageIndex < (uint)PageCount).ToList();
        if (kept.Count == 0) return "Mark what to black out first.";
        // The rewrite reads the file's own objects, which a password keeps locked.
        if (IsPasswordProtected)
            return "This PDF has a password. Remove it first (Protect a PDF), black out what you need, then protect it again.";

        // The words are read before anything changes, while the text is still there.
        var words = RedactedWords(kept);
        var original = SaveToBytes(true);
        if (original is null) return "NorroNix couldn't read this PDF to black it out. Nothing was changed.";

        var pictures = new List<FlattenedPage>();
        foreach (var onPage in kept.GroupBy(m => m.PageIndex).OrderBy(g => g.Key))
        {
            int index = onPage.Key;
            if (GetPageSize(index) is not { } size)
                return $"Page {index + 1} couldn't be read, so nothing was blacked out.";
            // The page as shown (turned, if it is), at RedactionDpi or as near as the picture
            // limits allow.
            int width = RedactionWidth(size.Width, size.Height, (int)Math.Ceiling(size.Width / 72 * RedactionDpi));
            var picture = RenderPage(index, width);
            if (picture is null)
                return $"Page {index + 1} couldn't be drawn, so nothing was blacked out.";
            foreach (var mark in onPage) BlackOut(picture, mark.Box);
            byte[]? encoded = jpeg(picture, IsGray(picture), RedactionQuality);
            // The picture's colour space is written from the JPEG itself, so it must be gray or
            // RGB and exactly the size drawn.
            if (encoded is null || JpegInfo.Read(encoded) is not { Components: 1 or 3 } info
                || info.Width != picture.Width || info.Height != picture.Height)
                return $"Page {index + 1} couldn't be turned into a picture, so nothing was blacked out.";
            pictures.Add(new FlattenedPage(index, encoded, info.Width, info.Height, info.Components == 1,
                size.Width, size.Height));
        }

        byte[]? redacted;
        try
        {
            var cos = CosDocument.Load(original);
            var overrides = new Dictionary<int, CosObject>(Redactor.Overrides(cos, pictures, words));
            // The old content of a redacted page is no longer pointed at, but a rewrite keeps
            // every numbered object; freeing the numbers nothing reaches takes its words out.
            foreach (int number in Unreached(cos, overrides)) overrides[number] = CosNull.Instance;
            redacted = Compactor.Compact(original, null, null, overrides, null, null);
        }
        catch (Exception ex) when (ex is CosException or FormatException or OverflowException
            or ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            redacted = null;
        }
        if (redacted is null) return "NorroNix couldn't rewrite this PDF without the marked words, so nothing was blacked out.";

        using (var check = Open(redacted).Document)
        {
            if (check is null || check.PageCount != PageCount)
                return "The blacked-out PDF didn't come out right, so nothing was changed.";
            // A redacted page is a picture now, with no text left to read; the other pages read
            // as they did (the first 50 are compared).
            var flattened = pictures.Select(p => p.PageIndex).ToHashSet();
            for (int i = 0; i < PageCount; i++)
            {
                string text = check.GetPageText(i)?.Text ?? "";
                bool wrong = flattened.Contains(i)
                    ? text.Trim().Length > 0
                    : i < 50 && text != (GetPageText(i)?.Text ?? "");
                if (wrong) return "The blacked-out PDF didn't come out right, so nothing was changed.";
            }
        }
        if (!ReplaceContents(redacted, replaceFormCache: true))
            return "NorroNix couldn't load the blacked-out PDF, so nothing was changed.";
        return null;
    }

    /// <summary>
    /// The object numbers below the file's size (or past it, for added objects) that nothing
    /// reaches from the catalog or the document information, reading each object as the
    /// overrides leave it.
    /// </summary>
    static List<int> Unreached(CosDocument cos, IReadOnlyDictionary<int, CosObject> overrides)
    {
        var reached = new HashSet<int>();
        var pending = new Stack<CosObject>();
        pending.Push(cos.Trailer["Root"] ?? CosNull.Instance);
        pending.Push(cos.Trailer["Info"] ?? CosNull.Instance);
        while (pending.Count > 0)
        {
            switch (pending.Pop())
            {
                case CosRef r:
                    // Each number is followed once, so objects pointing at each other end.
                    if (!reached.Add(r.Number)) break;
                    if ((overrides.TryGetValue(r.Number, out var replaced) ? replaced : cos.GetObject(r.Number)) is { } target)
                        pending.Push(target);
                    break;
                case CosArray array:
                    foreach (var item in array.Items) pending.Push(item);
                    break;
                case CosDict dict:
                    foreach (var (_, value) in dict.Entries) pending.Push(value);
                    break;
                case CosStream stream:
                    pending.Push(stream.Dictionary);
                    break;
                case CosNewStream added:
                    pending.Push(added.Dictionary);
                    break;
            }
        }
        int size = Math.Max(cos.Size, overrides.Count == 0 ? 0 : overrides.Keys.Max() + 1);
        var unreached = new List<int>();
        for (int number = 1; number < size; number++)
            if (!reached.Contains(number)) unreached.Add(number);
        return unreached;
    }
}
