/*
 * Opens PDFs from a path or from bytes by copying them into native memory that PDFium loads
 * without copying, renders pages into BGRA pixel arrays, and builds compressed copies and PDFs
 * made from pictures. Every PDFium call runs as a job through Pdfium.Run, and each job checks
 * _disposed again inside itself. The document owns the native buffer held in _buffer and _length:
 * a failed open frees it, ReplaceContents swaps it only after the new file has loaded, and Dispose
 * frees it after the closing job. WithPage loads a page, brackets the callback with form
 * notifications and closes the page, and WithComment and RenderPage build on it. CompressedCopy
 * renders each image that can shrink alone on a page, re-encodes it as JPEG and reopens the result
 * to check it.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using PDFiumCore;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine;

// The one place that touches PDFium. Everything below it takes the lock.
public sealed partial class PdfDocument : IDisposable
{
    /// <summary>
    /// Takes ownership of the native buffer, which stays allocated until Dispose or ReplaceContents
    /// frees it; form setup runs on the PDFium queue once the handle and buffer are stored.
    /// </summary>
    unsafe PdfDocument(FpdfDocumentT document, byte* buffer, int length, int pageCount)
    {
        _document = document;
        _buffer = buffer;
        _length = length;
        PageCount = pageCount;
        Pdfium.Run(InitForms);
    }

    /// <summary>
    /// GetPageSize and WithPage treat this as the upper bound for page indexes, and Open clamps a
    /// negative count from PDFium to 0 before it lands here.
    /// </summary>
    public int PageCount { get; private set; }

    /// <summary>The path the document was opened from; null for one opened from bytes.</summary>
    public string? SourcePath { get; private set; }

    /// <summary>
    /// Existence and size are checked before reading, so an oversized file is refused without being
    /// loaded into memory. I/O and permission errors map to CouldNotRead and malformed paths map to
    /// FileNotFound. SourcePath is set only on success.
    /// </summary>
    public static OpenResult Open(string path, string? password = null)
    {
        byte[] bytes;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return OpenResult.Failure(OpenStatus.FileNotFound);
            if (info.Length > MaxFileBytes) return OpenResult.Failure(OpenStatus.TooLarge);
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return OpenResult.Failure(OpenStatus.CouldNotRead);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return OpenResult.Failure(OpenStatus.FileNotFound);
        }
        var opened = Open(bytes, password);
        if (opened.Succeeded) opened.Document.SourcePath = path;
        return opened;
    }

    /// <summary>
    /// On failure the native copy is freed and PDFium's last error is mapped to a status. A
    /// password error gives NeedsPassword when no password or an empty one was given, and
    /// WrongPassword otherwise.
    /// </summary>
    public static unsafe OpenResult Open(ReadOnlySpan<byte> pdf, string? password = null)
    {
        // Empty input never reaches PDFium and is reported as damaged.
        if (pdf.IsEmpty) return OpenResult.Failure(OpenStatus.NotAPdfOrDamaged);

        // PDFium reads from a buffer it doesn't copy, so the caller's memory must
        // outlive the document. A native copy does that.

        int length = pdf.Length;
        var buffer = (byte*)NativeMemory.Alloc((nuint)length);
        pdf.CopyTo(new Span<byte>(buffer, length));

        // The error code is read in the same job, straight after the failed load, so it belongs to
        // that load.
        var (document, lastError, pageCount) = Pdfium.Run<(FpdfDocumentT? Document, ulong Error, int Pages)>(() =>
        {
            var loaded = fpdfview.FPDF_LoadMemDocument64((nint)buffer, (ulong)length, password);
            if (IsNull(loaded)) return (null, fpdfview.FPDF_GetLastError(), 0);
            return (loaded, 0UL, fpdfview.FPDF_GetPageCount(loaded));
        });
        if (document is null)
        {
            // Only the failure path frees here; on success the buffer passes to the constructor.
            NativeMemory.Free(buffer);
            return OpenResult.Failure(lastError switch
            {
                fpdfview.FPDF_ERR_PASSWORD => string.IsNullOrEmpty(password) ? OpenStatus.NeedsPassword : OpenStatus.WrongPassword,
                fpdfview.FPDF_ERR_SECURITY => OpenStatus.UnsupportedSecurity,
                fpdfview.FPDF_ERR_FILE => OpenStatus.CouldNotRead,
                _ => OpenStatus.NotAPdfOrDamaged
            });
        }

        return OpenResult.Success(new PdfDocument(document, buffer, length, Math.Max(0, pageCount)));
    }

    /// <summary>
    /// Returns the size in PDF points, 1/72 inch. Out-of-range indexes, pages that fail to load and
    /// any non-finite or non-positive dimension give null. The uint cast turns a negative index
    /// into a huge value, so -1 becomes 4294967295 and one comparison rejects both ends.
    /// </summary>
    public (double Width, double Height)? GetPageSize(int pageIndex)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if ((uint)pageIndex >= (uint)PageCount) return null;
        return Pdfium.Run<(double Width, double Height)?>(() =>
        {
            // Checked again inside the job, as in WithPage.
            if (_disposed) return null;
            // Loaded without form notifications, because only the dimensions are read; the finally
            // closes the page even if a read throws.
            var page = fpdfview.FPDF_LoadPage(_document, pageIndex);
            if (IsNull(page)) return null;
            try
            {
                double width = fpdfview.FPDF_GetPageWidthF(page);
                double height = fpdfview.FPDF_GetPageHeightF(page);
                return IsUsable(width) && IsUsable(height) ? (width, height) : null;
            }
            finally
            {
                fpdfview.FPDF_ClosePage(page);
            }
        });
    }

    /// <summary>
    /// Width is capped at MaxRenderSide and height follows the page's aspect ratio. Null comes back
    /// for a bad page, a non-positive width, a height over the cap or a total over MaxRenderPixels.
    /// </summary>
    public unsafe RenderedPage? RenderPage(int pageIndex, int widthPixels)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (GetPageSize(pageIndex) is not { } size || widthPixels <= 0) return null;

        int width = Math.Min(widthPixels, MaxRenderSide);
        // For a 612×792 page at 1000 pixels wide: 1000 × 792/612 = 1294.1, later rounded to 1294.
        double heightExact = width * (size.Height / size.Width);
        if (!IsUsable(heightExact)
            || heightExact > MaxRenderSide
            || width * (long)Math.Ceiling(heightExact) > MaxRenderPixels) return null;

        // A very wide page cannot round to zero rows: 100 pixels across a 14400×1 page gives
        // 0.007, which becomes 1.
        int height = Math.Max(1, (int)Math.Round(heightExact));
        // Four bytes per BGRA pixel with no row padding; the array size is multiplied as long.
        int stride = width << 2;
        var pixels = new byte[(long)stride * height];

        // The buffer must be fixed for the whole of FPDF_RenderPageBitmap, and PDFium
        // writes into it from a worker thread. Fixing inside the delegate locks the
        // one queue job's worth of time: we wait for the render, and nothing else can run.
        if (!WithPage(pageIndex, page =>
        {
            fixed (byte* buffer = pixels)
            {
                // The bitmap wraps the pinned managed array as external memory, so PDFium writes
                // straight into pixels; destroying the bitmap in the finally leaves the array
                // alone.
                var bitmap = fpdfview.FPDFBitmapCreateEx(width, height, fpdfview.FPDFBitmap_BGRA, (nint)buffer, stride);
                if (IsNull(bitmap)) return false;
                try
                {
                    // White, unless the PDF paints its own page.
                    fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    const int flags = fpdfview.FPDF_ANNOT | fpdfview.FPDF_LCD_TEXT;
                    fpdfview.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, flags);
                    // Form fields are drawn on top after the page itself, only when a form handle
                    // exists, with the same geometry and flags so they line up.
                    if (_form is not null)
                        fpdf_formfill.FPDF_FFLDraw(_form, bitmap, page, 0, 0, width, height, 0, flags);
                    return true;
                }
                finally
                {
                    fpdfview.FPDFBitmapDestroy(bitmap);
                }
            }
        })) return null;

        // Reached only when the callback returned true; WithPage's default of false for a bad
        // index or unloadable page also ends in null above.
        return new RenderedPage(pageIndex, width, height, stride, pixels);
    }

    // The file exactly as it was opened. Signing needs the bytes that were checked,
    // not a re-save, or the signature is over a file that isn't the one on disk.
    internal unsafe byte[] OriginalBytes()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Copies whatever native buffer is current into a managed array. After ReplaceContents,
        // that buffer holds the replacement file.
        return new Span<byte>(_buffer, _length).ToArray();
    }

    /// <summary>
    /// Maps a font name to a set of ints; access is guarded by locking the dictionary itself, and
    /// ReplaceContents clears it unless keepFontUse or incremental is set.
    /// </summary>
    Dictionary<string, HashSet<int>> _fontUse = new();
    readonly ConcurrentDictionary<int, PageText> _textCache = new();
    /// <summary>
    /// PDFium font handles by name; ReleaseFallbackFonts runs before the document they were made
    /// for is closed, both in ReplaceContents and in Dispose.
    /// </summary>
    readonly Dictionary<string, FpdfFontT> _fallbackFonts = new();

    // The new file becomes the one that's open, field values and all, so a long form
    // can be filled and then marked up or saved again. Incremental says the new file is this
    // one's own contents with an update appended (an edit, or the copy saved before it), so
    // what was recorded against the contents — font use, joined content streams — still holds.
    // ReplaceFormCache says the form's fields changed, so what was worked out about them is
    // dropped and read afresh.
    unsafe bool ReplaceContents(byte[] pdf, bool keepFontUse = false, bool incremental = false, bool replaceFormCache = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (pdf.Length == 0) return false;
        int length = pdf.Length;
        var buffer = (byte*)NativeMemory.Alloc((nuint)length);
        pdf.CopyTo(new Span<byte>(buffer, length));
        // The replacement loads first. Fonts are released, forms exited and the old document
        // closed only after that succeeds, so a failed load leaves the open document untouched and
        // frees just the new buffer.
        if (!Pdfium.Run(() =>
        {
            if (_disposed) return false;
            var replacement = fpdfview.FPDF_LoadMemDocument64((nint)buffer, (ulong)length, null);
            if (IsNull(replacement)) return false;
            ReleaseFallbackFonts();
            ExitForms();
            fpdfview.FPDF_CloseDocument(_document);
            _document = replacement;
            InitForms();
            return true;
        }))
        {
            NativeMemory.Free(buffer);
            return false;
        }
        // The old buffer is freed only once the job has closed the PDFium document that read from
        // it.
        NativeMemory.Free(_buffer);
        _buffer = buffer;
        _length = length;
        if (!keepFontUse && !incremental)
            lock (_fontUse) _fontUse.Clear();
        if (!incremental) _contentsJoined = false;
        if (replaceFormCache) lock (_fieldLabels) _fieldLabels.Clear();
        // The page count is read again because the new file can have a different number of pages.
        RefreshPageCount();
        MarkModified();
        return true;
    }

    public unsafe void Dispose()
    {
        // A second call returns at once.
        if (_disposed) return;

        // PDFium is shared by every document, so closing is a run through its queue —
        // and it's the last job ever given to this document, so the render thread is
        // idle when the buffer it was reading from is freed.
        Pdfium.Run(() =>
        {
            // Set inside the job, so jobs queued behind this one see it in their own checks and
            // return without touching the closed handle.
            _disposed = true;
            ReleaseFallbackFonts();
            ExitForms();
            fpdfview.FPDF_CloseDocument(_document);
        });
        // Freed after Pdfium.Run returns, once the closing job has finished.
        NativeMemory.Free(_buffer);
        _buffer = null;
    }

    /// <summary>
    /// Gives default, meaning null, false or 0, for an out-of-range index, a disposed document or
    /// an unloadable page, and callers read default as failure. FORM_OnAfterLoadPage runs before
    /// the callback and FORM_OnBeforeClosePage runs in the finally before the page closes.
    /// </summary>
    T WithPage<T>(int pageIndex, Func<FpdfPageT, T> use)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if ((uint)pageIndex >= (uint)PageCount) return default!;
        return Pdfium.Run(() =>
        {
            if (_disposed) return default!;
            var page = fpdfview.FPDF_LoadPage(_document, pageIndex);
            if (IsNull(page)) return default!;
            if (_form is not null) fpdf_formfill.FORM_OnAfterLoadPage(page, _form);
            try
            {
                return use(page);
            }
            finally
            {
                if (_form is not null) fpdf_formfill.FORM_OnBeforeClosePage(page, _form);
                fpdfview.FPDF_ClosePage(page);
            }
        });
    }

    /// <summary>
    /// Rejects NaN, infinities, zero and negatives.
    /// </summary>
    static bool IsUsable(double value) => double.IsFinite(value) && value > 0;
    /// <summary>
    /// A wrapper can be non-null around a zero native pointer; both cases count as null.
    /// </summary>
    static bool IsNull(FpdfDocumentT? handle) => handle is null || handle.__Instance == nint.Zero;
    static bool IsNull(FpdfPageT? handle) => handle is null || handle.__Instance == nint.Zero;
    static bool IsNull(FpdfBitmapT? handle) => handle is null || handle.__Instance == nint.Zero;

    /// <summary>
    /// Finds the comment again by index and checks that it still matches before calling change, so
    /// a stale index changes nothing. The annotation is closed in the finally.
    /// </summary>
    bool WithComment(PageComment comment, Func<FpdfPageT, FpdfAnnotationT, bool> change) =>
        WithPage(comment.PageIndex, page =>
        {
            if (!IsSameComment(page, comment, out _)) return false;
            var annotation = fpdf_annot.FPDFPageGetAnnot(page, comment.Index);
            try { return change(page, annotation); }
            finally { fpdf_annot.FPDFPageCloseAnnot(annotation); }
        });

    /// <summary>
    /// A match needs the index in range, a subtype that maps to the same kind and identical
    /// Contents text. popupIndex is the linked Popup annotation's index, or -1 when there is none
    /// or nothing matched.
    /// </summary>
    static bool IsSameComment(FpdfPageT page, PageComment comment, out int popupIndex)
    {
        popupIndex = -1;
        if (comment.Index < 0 || comment.Index >= fpdf_annot.FPDFPageGetAnnotCount(page)) return false;
        var annotation = fpdf_annot.FPDFPageGetAnnot(page, comment.Index);
        if (annotation is null || annotation.__Instance == IntPtr.Zero) return false;
        try
        {
            if (KindOf(fpdf_annot.FPDFAnnotGetSubtype(annotation)) is not { } kind || kind != comment.Kind
                || AnnotString(annotation, "Contents") != comment.Text) return false;
            var popup = fpdf_annot.FPDFAnnotGetLinkedAnnot(annotation, "Popup");
            if (popup is not null && popup.__Instance != IntPtr.Zero)
            {
                popupIndex = fpdf_annot.FPDFPageGetAnnotIndex(page, popup);
                fpdf_annot.FPDFPageCloseAnnot(popup);
            }
            return true;
        }
        finally { fpdf_annot.FPDFPageCloseAnnot(annotation); }
    }

    /// <summary>
    /// The five shape subtypes collapse to Shape and caret maps to Other. Any other subtype is
    /// null, which IsSameComment treats as a mismatch.
    /// </summary>
    internal static CommentKind? KindOf(int subtype) => subtype switch
    {
        fpdf_annot.FPDF_ANNOT_HIGHLIGHT => CommentKind.Highlight,
        fpdf_annot.FPDF_ANNOT_UNDERLINE => CommentKind.Underline,
        fpdf_annot.FPDF_ANNOT_STRIKEOUT => CommentKind.StrikeOut,
        fpdf_annot.FPDF_ANNOT_SQUIGGLY => CommentKind.Squiggly,
        fpdf_annot.FPDF_ANNOT_TEXT => CommentKind.Note,
        fpdf_annot.FPDF_ANNOT_FREETEXT => CommentKind.TextBox,
        fpdf_annot.FPDF_ANNOT_INK => CommentKind.Drawing,
        fpdf_annot.FPDF_ANNOT_LINE or fpdf_annot.FPDF_ANNOT_SQUARE or fpdf_annot.FPDF_ANNOT_CIRCLE
            or fpdf_annot.FPDF_ANNOT_POLYGON or fpdf_annot.FPDF_ANNOT_POLYLINE => CommentKind.Shape,
        fpdf_annot.FPDF_ANNOT_STAMP => CommentKind.Stamp,
        fpdf_annot.FPDF_ANNOT_CARET => CommentKind.Other,
        _ => null,
    };

    /// <summary>
    /// Sets the points' bounding box grown by margin on every side: points (10,20) and (30,5) with
    /// margin 2 give left 8, right 32, bottom 3 and top 22. An empty collection returns false
    /// without touching the annotation.
    /// </summary>
    static bool SetRect(FpdfAnnotationT annotation,
        IReadOnlyCollection<(double X, double Y)> points, double margin)
    {
        if (points.Count == 0) return false;
        using var rect = new FS_RECTF_
        {
            Left = (float)(points.Min(p => p.X) - margin),
            Right = (float)(points.Max(p => p.X) + margin),
            Bottom = (float)(points.Min(p => p.Y) - margin),
            Top = (float)(points.Max(p => p.Y) + margin),
        };
        return fpdf_annot.FPDFAnnotSetRect(annotation, rect) != 0;
    }

    // ----- Comments -----

    static unsafe string AnnotString(FpdfAnnotationT annotation, string key)
        => ReadWide((buffer, length) => (int)fpdf_annot.FPDFAnnotGetStringValue(annotation, key, buffer, length));

    static bool SetAnnotString(FpdfAnnotationT annotation, string key, string value)
    {
        // The wide string's first element is passed by reference as the start of the buffer PDFium
        // reads.
        var wide = ToWide(value);
        return fpdf_annot.FPDFAnnotSetStringValue(annotation, key, ref wide[0]) != 0;
    }

    internal static string PdfDate(DateTimeOffset when)
    {
        var offset = when.Offset;
        char sign = offset < TimeSpan.Zero ? '-' : '+';
        offset = offset.Duration();
        // Clock time is written in the value's own offset, followed by the signed offset as
        // hours'minutes'; an offset of -05:30 ends the string with -05'30'.
        return FormattableString.Invariant($"D:{when:yyyyMMddHHmmss}{sign}{offset.Hours:00}'{offset.Minutes:00}'");
    }

    static string? NullIfEmpty(string text) => text.Length == 0 ? null : text;

    /// <summary>The comment's own colour, read back from its appearance objects.</summary>
    static InkColor AppearanceColor(FpdfAnnotationT annotation, CommentKind kind)
    {
        // At most 50 appearance objects are examined.
        int count = Math.Min(fpdf_annot.FPDFAnnotGetObjectCount(annotation), 50);
        for (int i = 0; i < count; i++)
        {
            var obj = fpdf_annot.FPDFAnnotGetObject(annotation, i);
            if (obj is null || obj.__Instance == IntPtr.Zero) continue;
            uint r = 0, g = 0, b = 0, a = 0;
            // Filled kinds report their fill colour and the rest their stroke. The first object
            // with a colour and nonzero alpha wins, and its alpha is dropped.
            bool fill = kind is CommentKind.Highlight or CommentKind.Stamp or CommentKind.Note;
            int found = fill ? fpdf_edit.FPDFPageObjGetFillColor(obj, ref r, ref g, ref b, ref a)
                             : fpdf_edit.FPDFPageObjGetStrokeColor(obj, ref r, ref g, ref b, ref a);
            if (found != 0 && a > 0) return new((byte)r, (byte)g, (byte)b);
        }
        // With no usable object, Highlight falls back to yellow and every other kind to black.
        return kind == CommentKind.Highlight ? new(255, 255, 0) : InkColor.Black;
    }

    // ----- Images -----

    public CompressResult CompressedCopy(int dpi, int quality, JpegEncoder jpeg,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        // Signed and password-protected files are refused before any work is done.
        if (GetSignatures().Count > 0)
            return CompressResult.Failure("This PDF is signed. Compressing it would change what was signed, so the signature would no longer be valid.", 0);
        if (IsPasswordProtected)
            return CompressResult.Failure("This PDF has a password. Remove it first (Protect a PDF), compress the copy, then protect that again.", 0);

        var original = SaveToBytes(true);
        if (original is null)
            return CompressResult.Failure("NorroNix couldn't read this PDF to compress it.", 0);

        // Takes the largest side over at most 10,000 pages; a page with no size counts as 0, and
        // 792 is used when there are no pages.
        double largestSide = Enumerable.Range(0, Math.Min(PageCount, 10_000))
            .Select(i => GetPageSize(i) is { } size ? Math.Max(size.Width, size.Height) : 0d)
            .DefaultIfEmpty(792d)
            .Max();
        // Gives the largest side in pixels at the clamped dpi: 792 points at 150 dpi is 792/72 ×
        // 150 = 1650.
        int maxSide = (int)Math.Ceiling(largestSide / 72d * Math.Clamp(dpi, 50, 600));
        // Used only as the progress total; a parse failure makes it 0.
        int total = CountImages(original);
        int done = 0;
        int shrunk = 0;
        progress?.Report((0, total));

        // Called once per stream: non-images go through ImageShrinker.Deflated, and images are
        // planned, rendered and re-encoded. The callback returns null whenever no JPEG replacement
        // is used.
        var compacted = Compactor.Compact(original, null, (cos, number, stream) =>
        {
            // Cancellation throws OperationCanceledException out of Compact, and this method does
            // not catch it.
            cancel.ThrowIfCancellationRequested();
            if (cos.Resolve(stream.Dictionary["Subtype"]) is not CosName { Value: "Image" })
                return ImageShrinker.Deflated(cos, stream);
            // Counted before planning, so images that Plan declines still move the progress on.
            progress?.Report((++done, total));

            if (ImageShrinker.Plan(cos, stream.Dictionary, maxSide) is not { } plan) return null;

            // The image is placed alone on a one-page PDF, opened and rendered at the planned
            // width; a failed open leaves single null, which the ?. handles.
            using var single = Open(ImageShrinker.AloneOnAPage(cos, number, stream)).Document;
            var page = single?.RenderPage(0, plan.Width);
            var encoded = page is null ? null : jpeg(page, plan.Grey, Math.Clamp(quality, 30, 95));
            // The JPEG is kept only if it is under 90% of the stream's stored length, so a
            // 100,000-byte stream needs one under 90,000 bytes. Its header must also show 1 or 3
            // components and exactly the rendered size.
            if (page is null || encoded is null || encoded.Length >= stream.DataLength * 0.9
                || JpegInfo.Read(encoded) is not { Components: 1 or 3 } info
                || info.Width != page.Width || info.Height != page.Height) return null;

            var dictionary = new CosDict
            {
                ["Type"] = new CosName("XObject"),
                ["Subtype"] = new CosName("Image"),
                ["Width"] = CosNumber.Of(page.Width),
                ["Height"] = CosNumber.Of(page.Height),
                ["ColorSpace"] = new CosName(info.Components == 1 ? "DeviceGray" : "DeviceRGB"),
                ["BitsPerComponent"] = CosNumber.Of(8L),
                ["Filter"] = new CosName("DCTDecode"),
            };
            // These entries are copied from the old image dictionary when present, so the soft
            // mask and tagging entries stay on the new image.
            foreach (var key in new[] { "SMask", "Interpolate", "Intent", "OC", "StructParent", "Metadata", "Alt" })
                if (stream.Dictionary[key] is { } value) dictionary[key] = value;
            shrunk++;
            return (dictionary, encoded);
        }, null, null, null);

        if (compacted is null)
            return CompressResult.Failure("NorroNix couldn't compress this PDF.", original.Length);
        var reopened = Open(compacted);
        // The compacted file must reopen and pass SameDocument before it is offered.
        if (!SameDocument(reopened))
            return CompressResult.Failure("The compressed copy didn't come out right, so it wasn't kept.", original.Length);
        // A copy that is not smaller comes back with null bytes and a message.
        if (compacted.Length >= original.Length)
            return new CompressResult(null, original.Length, compacted.Length, shrunk, "This PDF is already about as small as it can be without losing quality.");
        return new CompressResult(compacted, original.Length, compacted.Length, shrunk, null);
    }

    /// <summary>
    /// Walks object numbers from 1 up to the smaller of Size and MaxObjects and counts streams
    /// whose Subtype resolves to Image. Parse errors give 0.
    /// </summary>
    static int CountImages(byte[] pdf)
    {
        try
        {
            var cos = CosDocument.Load(new ReadOnlyMemory<byte>(pdf));
            int count = 0;
            for (int number = 1; number < Math.Min(cos.Size, CosDocument.MaxObjects); number++)
                if (cos.GetObject(number) is CosStream stream
                    && cos.Resolve(stream.Dictionary["Subtype"]) is CosName { Value: "Image" })
                    count++;
            return count;
        }
        catch (Exception ex) when (ex is CosException or FormatException or OverflowException
            or ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The A4 choice gives 595.276×841.89 points, and any other fixed choice gives 612×792, each
    /// with an 18-point margin. SameAsPicture uses 150 pixels per inch with no margin, so 3000
    /// pixels becomes 1440 points. Fixed sizes swap sides for landscape pictures, and every side is
    /// clamped to 72–14400 points. The written PDF is reopened, and its page count must equal the
    /// picture count.
    /// </summary>
    public static (byte[]? Pdf, string? Error) FromPictures(IReadOnlyList<PictureSource> pictures, PicturePageSize pageSize)
    {
        if (pictures.Count == 0) return (null, "Choose at least one picture.");
        if (pictures.Count > MaxPicturePages)
            return (null, $"That's more than {MaxPicturePages:N0} pictures. Make the PDF in parts, then combine them.");

        var pages = new List<(PictureData Picture, double Width, double Height, double Margin)>();
        for (int i = 0; i < pictures.Count; i++)
        {
            if (Prepare(pictures[i]) is not { } picture) return (null, $"Picture {i + 1} couldn't be read.");
            bool landscape = picture.Width > picture.Height;
            var (width, height, margin) = pageSize switch
            {
                PicturePageSize.A4 => (595.276, 841.89, 18d),
                PicturePageSize.SameAsPicture => (picture.Width * 72d / 150d, picture.Height * 72d / 150d, 0d),
                _ => (612d, 792d, 18d),
            };
            if (pageSize != PicturePageSize.SameAsPicture && landscape) (width, height) = (height, width);
            pages.Add((picture, Math.Clamp(width, 72d, 14400d), Math.Clamp(height, 72d, 14400d), margin));
        }

        var pdf = PictureBook.Write(pages);
        var check = Open(pdf).Document;
        if (check is null || check.PageCount != pictures.Count || !DisposeTrue(check))
            return (null, "NorroNix couldn't make a PDF from those pictures.");
        return (pdf, null);
    }

    /// <summary>
    /// Lets disposal happen inside the success condition.
    /// </summary>
    static bool DisposeTrue(PdfDocument document)
    {
        document.Dispose();
        return true;
    }

    /// <summary>
    /// A JPEG is kept as it is if its header shows 1 or 3 components and a positive size. Raw
    /// pixels are read as BGRA, composited onto white, reduced to one channel when every pixel has
    /// equal colour channels, and deflated.
    /// </summary>
    static PictureData? Prepare(PictureSource source)
    {
        if (source.Jpeg is { } jpeg)
        {
            if (JpegInfo.Read(jpeg) is not { Components: 1 or 3 } info || info.Width <= 0 || info.Height <= 0) return null;
            return new PictureData(jpeg, true, info.Width, info.Height, info.Components == 1);
        }

        var image = source.Pixels;
        if (image is null || image.Width <= 0 || image.Height <= 0) return null;

        bool gray = true;
        // The check stops at the first pixel whose three colour channels differ.
        for (int i = 0; i + 3 < image.Pixels.Length && gray; i += 4)
            gray = image.Pixels[i] == image.Pixels[i + 1] && image.Pixels[i + 1] == image.Pixels[i + 2];

        int channels = gray ? 1 : 3;
        var samples = new byte[image.Width * image.Height * channels];
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                int from = y * image.Stride + x * 4;
                int to = (y * image.Width + x) * channels;
                byte alpha = image.Pixels[from + 3];
                // Lightens by the missing alpha: value 100 at alpha 128 becomes 100 + 127 = 227,
                // and full transparency gives white.
                byte OnWhite(byte value) => (byte)Math.Min(255, value + (255 - alpha));
                if (gray)
                {
                    samples[to] = OnWhite(image.Pixels[from]);
                }
                else
                {
                    // Swaps the blue-first source order into red, green, blue.
                    samples[to] = OnWhite(image.Pixels[from + 2]);
                    samples[to + 1] = OnWhite(image.Pixels[from + 1]);
                    samples[to + 2] = OnWhite(image.Pixels[from]);
                }
            }
        }
        return new PictureData(PictureBook.Deflate(samples), false, image.Width, image.Height, gray);
    }
}
