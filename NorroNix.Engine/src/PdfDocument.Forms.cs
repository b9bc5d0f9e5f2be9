using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using PDFiumCore;
using NorroNix.Engine.Cos;
using NorroNix.Engine.Signing;
using NorroNix.Engine.Security;
using NorroNix.Engine.Storage;

namespace NorroNix.Engine;

public sealed unsafe partial class PdfDocument
{
    /// <summary>Adds the signature and form boxes the person drew. All boxes are added in a single
    /// update of the file, and names already in the file are kept distinct from the new ones.
    /// Returns null when it worked, otherwise a message.</summary>
    public string? AddFormFields(IReadOnlyList<NewFormField> fields)
    {
        var boxes = fields.Where(f => !f.Box.IsEmpty && f.PageIndex >= 0 && f.PageIndex < PageCount).ToList();
        if (boxes.Count == 0) return "Draw a box for the field first.";
        if (IsPasswordProtected)
            return "Fields can't be added to a password-protected PDF. Remove the password first (Protect a PDF).";

        var taken = GetFormFields().Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        var placed = new List<PlacedField>();
        foreach (var box in boxes)
        {
            var label = string.IsNullOrWhiteSpace(box.Label) ? DefaultLabel(box.Kind) : box.Label.Trim();
            if (label.Length > MaxFieldLabelChars) label = label[..MaxFieldLabelChars];
            // Anything but letters, digits and hyphens becomes an underscore, and underscores at
            // either end are dropped; a label made only of symbols falls back to the default name.
            var baseName = new string(label.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray()).Trim('_');
            if (baseName.Length == 0) baseName = DefaultLabel(box.Kind).Replace(' ', '_');
            var name = baseName;
            // Names already in the file, and names given earlier in this same call, are taken; a
            // repeat gets _2, _3 and so on, e.g. "Signature", then "Signature_2".
            for (int n = 2; !taken.Add(name); n++) name = baseName + "_" + n;

            if (GetPageSize(box.PageIndex) is not { } size)
                return $"Page {box.PageIndex + 1} couldn't be read.";
            var (left, bottom, right, top, rotate) = WithPage(box.PageIndex, page =>
            {
                var a = DisplayToPage(page, size, box.Box.Left, box.Box.Top);
                var b = DisplayToPage(page, size, box.Box.Right, box.Box.Bottom);
                var rot = fpdf_edit.FPDFPageGetRotation(page) * 90;
                return (Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), rot);
            });
            // A box under 4 points wide or tall in page space is refused.
            if (right - left < 4 || top - bottom < 4) return "That box is too small for a field.";
            placed.Add(new PlacedField(PageIndex: box.PageIndex, Name: name, Label: label, Kind: box.Kind, Left: left, Bottom: bottom, Right: right, Top: top, Required: box.Required, PageRotation: rotate));
        }

        // All fields go in one update built on the current state, and the result is opened and
        // checked before the document in memory is replaced, so a failure leaves it as it was.
        var original = SaveToBytes(incremental: true);
        if (original is null) return "NorroNix couldn't read this PDF to add fields.";
        byte[] updated;
        try { updated = FormBuilder.Add(original, placed); }
        catch (Exception ex) when (ex is CosException or FormatException or ArgumentException or IndexOutOfRangeException)
        { return "NorroNix couldn't add fields to this PDF."; }

        var check = Open(updated).Document;
        if (check is null) return "The PDF with the new fields didn't open, so nothing was changed.";
        using (check)
        {
            var got = check.GetFormFields().Select(f => (f.Name, f.PageIndex)).ToHashSet();
            // Every new field must be found under its name on its page; a missing one means
            // nothing is kept.
            if (!placed.All(p => got.Contains((p.Name, p.PageIndex)))) return "The new fields didn't come out right, so nothing was changed.";
        }
        if (!ReplaceContents(updated, replaceFormCache: true)) return "NorroNix couldn't load the PDF with the new fields, so nothing was changed.";
        MarkModified();
        return null;
    }

    static string DefaultLabel(NewFieldKind kind) => kind switch
    {
        NewFieldKind.Checkbox => "Tick box",
        NewFieldKind.Signature => "Signature",
        _ => "Text",
    };

    /// <summary>Whether the page's width is greater than its height.</summary>
    public bool IsLandscape(int pageIndex) =>
        GetPageSize(pageIndex) is (var w, var h) && w > h;

    /// <summary>Sends one page, turned by whole quarter turns, to the given printer device
    /// context. The caller opens and closes the job and says where on the paper and how big the
    /// picture goes; PDFium takes it from there.</summary>
    [SupportedOSPlatform("windows")]
    public bool PrintPage(int pageIndex, nint deviceContext, int x, int y, int width, int height,
        int quarterTurns)
    {
        if (deviceContext == nint.Zero || width <= 0 || height <= 0) return false;
        return WithPage(pageIndex, page =>
        {
            // Negative turns are mapped into 0 to 3, so -1 becomes 3. Where PDFium can't print
            // (anywhere but Windows) nothing is sent and the page reports false.
            return NativePrinting.FPDF_RenderPage(deviceContext,
                page.__Instance, x, y, width, height,
                ((quarterTurns % 4) + 4) % 4, FlagPrinting | FlagAnnotations);
        });
    }

    /// <summary>Whether the file is protected with a password.</summary>
    public bool IsPasswordProtected => Pdfium.Run(() =>
        !_disposed && fpdfview.FPDF_GetSecurityHandlerRevision(_document) != -1);

    /// <summary>
    /// A copy protected with the given password. The returned bytes are checked to ask for the
    /// password when opened without it, and to open the same with it.
    /// </summary>
    public (byte[] Bytes, string? Error) ProtectedCopy(string password)
    {
        if (string.IsNullOrEmpty(password)) return (null!, "Type a password.");
        // The limit is counted in encoded bytes, not characters, so a shorter password with
        // multi-byte characters can still be refused.
        if (PdfEncryption.PasswordBytes(password).Length >= MaxPasswordBytes)
            return (null!, "That password is too long for a PDF. Use fewer than 127 characters.");
        // Encrypting rewrites every string and stream, which would break the bytes an existing
        // signature covers.
        if (GetSignatures().Count > 0)
            return (null!, "This PDF is signed. Protecting it would change what was signed, so the signature would no longer be valid.");

        var plain = PlainBytes();
        if (plain is null || Compactor.Compact(plain, PdfEncryption.Create(password, null, -4)) is not { } protectedBytes)
            return (null!, "NorroNix couldn't make a protected copy of this PDF.");

        // The copy must ask for a password when opened without one, and open with the same pages
        // and text when given it; otherwise it isn't returned.
        var asLocked = Open(protectedBytes);
        asLocked.Document?.Dispose();
        if (asLocked.Status != OpenStatus.NeedsPassword)
            return (null!, "The protected copy didn't ask for its password, so it wasn't saved.");
        if (!SameDocument(Open(protectedBytes, password)))
            return (null!, "The protected copy didn't open correctly with its password, so it wasn't saved.");
        return (protectedBytes, null);
    }

    /// <summary>A copy of this PDF with the password taken off, checked to open the same as
    /// this one.</summary>
    public (byte[] Bytes, string? Error) UnprotectedCopy()
    {
        if (!IsPasswordProtected)
            return (null!, "This PDF doesn't have a password.");
        if (GetSignatures().Count > 0)
            return (null!, "This PDF is signed. Removing its password would change what was signed, so the signature would no longer be valid.");
        var plain = SaveDecrypted();
        if (plain is null) return (null!, "NorroNix couldn't make a copy without the password.");
        // When compacting fails the decrypted bytes are used as they are.
        var result = Compactor.Compact(plain, encryption: null) ?? plain;
        if (!SameDocument(Open(result)))
            return (null!, "The copy without a password didn't open correctly, so it wasn't saved.");
        return (result, null);
    }

    /// <summary>The file's current contents, readable in memory. Through the usual save when this
    /// file isn't password protected; otherwise a decrypted copy is written to memory.</summary>
    byte[]? PlainBytes() =>
        !IsPasswordProtected ? SaveToBytes()
        : SaveDecrypted();

    bool SameDocument(OpenResult result)
    {
        var other = result.Document;
        if (other is null) return false;
        using (other)
            return other.PageCount == PageCount
                && Enumerable.Range(0, Math.Min(PageCount, 50)).All(i =>
                    other.GetPageText(i)?.Text == GetPageText(i)?.Text);
    }

    /// <summary>Every distinct word the marks or the redacted fields cover.</summary>
    HashSet<string> RedactedWords(IReadOnlyList<RedactionMark> marks)
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string word)
        {
            // Stray punctuation is trimmed and words under two characters are skipped, so single
            // letters don't get treated as redacted words.
            var trimmed = word.Trim(CleanDocument.WordNoise);
            if (trimmed.Length >= 2) words.Add(trimmed);
        }
        foreach (var mark in marks)
        {
            var page = GetPageText(mark.PageIndex);
            if (page is not null)
                foreach (var word in page.TextInside(mark.Box)) Add(word);
        }
        // A form field a mark covers is redacted too, with its whole value.
        foreach (var field in GetFormFields())
            if (field.Value.Length > 0 && marks.Any(m => m.PageIndex == field.PageIndex && Overlaps(m.Box, field.Rect)))
                Add(field.Value);
        return words;
    }

    static bool Overlaps(PageRect a, PageRect b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    /// <summary>
    /// Caps a redaction's picture width in pixels, so that neither side goes over 12000 pixels
    /// and the whole picture stays under 100 million pixels.
    /// </summary>
    internal static int RedactionWidth(double widthPoints, double heightPoints, int wanted)
    {
        if (widthPoints <= 0 || heightPoints <= 0) return wanted;
        // This is the height per unit of width. For a 612 by 792 page it is about 1.294, so the
        // width cap is min(12000, 12000/1.294 ≈ 9273) and the pixel cap is sqrt(1e8/1.294) ≈ 8791;
        // the smaller, less 1%, gives 8703.
        double heightPerWidth = heightPoints / widthPoints;
        double widthCap = Math.Min(MaxRenderSide, MaxRenderSide / heightPerWidth);
        double pixelCap = Math.Sqrt(MaxRenderPixels / heightPerWidth);
        double width = Math.Min(wanted, Math.Min(widthCap, pixelCap) * 0.99);
        return Math.Max(1, (int)Math.Floor(width));
    }

    static unsafe void BlackOut(RenderedPage picture, PageRect box)
    {
        // The box is in fractions of the picture; left and top round down and right and bottom
        // round up, so partly covered edge pixels are blacked out too.
        int left = Math.Clamp((int)Math.Floor(box.Left * picture.Width), 0, picture.Width);
        int right = Math.Clamp((int)Math.Ceiling(box.Right * picture.Width), 0, picture.Width);
        int top = Math.Clamp((int)Math.Floor(box.Top * picture.Height), 0, picture.Height);
        int bottom = Math.Clamp((int)Math.Ceiling(box.Bottom * picture.Height), 0, picture.Height);
        var pixels = picture.Pixels;
        for (int row = top; row < bottom; row++)
        {
            int line = row * picture.Stride;
            for (int column = left; column < right; column++)
            {
                int i = line + column * 4;
                // BGRA, fully opaque and black;
                pixels[i] = 0; pixels[i + 1] = 0; pixels[i + 2] = 0; pixels[i + 3] = 255;
            }
        }
    }

    static bool IsGray(RenderedPage picture)
    {
        // Sampling every seventh pixel rather than scanning the whole picture: it's a full page
        // at print resolution.
        const int step = 7 * 4;
        for (int i = 0; i + 3 < picture.Pixels.Length; i += step)
        {
            byte b = picture.Pixels[i], g = picture.Pixels[i + 1], r = picture.Pixels[i + 2];
            // A pixel whose channels differ by more than 6 counts as colour.
            if (Math.Abs(r - g) > 6 || Math.Abs(g - b) > 6) return false;
        }
        return true;
    }

    /// <summary>True when the in-memory document differs from what's saved on disk.</summary>
    public bool IsModified { get; private set; }

    void MarkModified()
    {
        IsModified = true;
        // Page indices keep their meaning, but text caches become stale.
        _textCache.Clear();
    }

    // PDFium's FPDF_INCREMENTAL, FPDF_NO_INCREMENTAL and FPDF_REMOVE_SECURITY.
    const ulong SaveIncremental = 1, SaveNoIncremental = 2, SaveRemoveSecurity = 3;

    /// <summary>
    /// Serializes the document to bytes. Incremental (the default) appends a small update to the
    /// original bytes that PDFium was opened with; non-incremental rewrites the whole file.
    /// </summary>
    /// <remarks>
    /// PDFium writes through a callback rather than filling a buffer, and there's no portable
    /// way to know the output size up front, so we collect it in a stream.
    /// FPDF_SaveAsCopy is synchronous: the delegate is kept alive until it returns.
    /// MarkContent also turns the marks tagging put on the pages into structure marks (see
    /// StructureMarks); a copy that can't be read for that gives null.
    /// </remarks>
    public byte[]? SaveToBytes(bool incremental = true, bool markContent = false)
    {
        var saved = SaveWith(incremental ? SaveIncremental : SaveNoIncremental);
        if (saved is null || !markContent) return saved;
        try { return StructureMarks.Apply(saved, MarkName); }
        catch (Exception ex) when (ex is CosException or FormatException or OverflowException
            or ArgumentException or IndexOutOfRangeException or InvalidDataException)
        { return null; }
    }

    /// <summary>
    /// Writes the current contents in full, without the file's encryption.
    /// </summary>
    internal byte[]? SaveDecrypted() => SaveWith(SaveRemoveSecurity);

    byte[]? SaveWith(ulong flags)
    {
        bool incremental = flags == SaveIncremental;
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Pending form edits are committed before saving so the bytes include what was typed but
        // not yet stored.
        CommitPendingFormEdits();
        var written = Pdfium.Run(() =>
        {
            if (_disposed) return null;
            using var output = new MemoryStream();
            bool failed = false;
            static int Write(nint data, ulong size, Stream output, ref bool failed)
            {
                try
                {
                    // A single block over int.MaxValue can't be wrapped in a span, and the running
                    // total is capped at MaxFileBytes; either case returns 0, which tells PDFium
                    // the write failed and makes the whole save return null.
                    if (size > int.MaxValue || output.Length + (long)size > MaxFileBytes)
                    { failed = true; return 0; }
                    output.Write(new ReadOnlySpan<byte>(data.ToPointer(), (int)size));
                    return 1;   // non-zero means success
                }
                catch (IOException) { failed = true; return 0; }
            }
            Delegates.Func_int___IntPtr___IntPtr_ulong block = (_, data, size) =>
                Write(data, size, output, ref failed);
            var fileWrite = new FPDF_FILEWRITE_ { Version = 1, WriteBlock = block };
            bool ok = fpdf_save.FPDF_SaveAsCopy(_document, fileWrite, flags) != 0;
            // The delegate and the struct hold the callback PDFium calls during the save; keeping
            // them alive past the call stops the collector from freeing them while native code
            // still uses them.
            GC.KeepAlive(block);
            GC.KeepAlive(fileWrite);
            if (!ok || failed) return null;
            var saved = output.ToArray();
            // Only an incremental save gets its cross-reference section rewritten against the
            // original length; full rewrites are returned as PDFium wrote them.
            return incremental ? StandardXref.Fix(saved, _length) : saved;
        });
        // For an incremental save the output is cut against the opened length after the xref is
        // fixed, so only the appended update differs from the bytes the file was opened with.
        return written is not null && incremental
            ? UpdateTrimmer.Trim(written, _length)
            : written;
    }

    /// <summary>Writes the file atomically. The original is never modified in place.</summary>
    public SaveResult Save(string path, bool incremental = true)
    {
        var bytes = SaveToBytes(incremental);
        if (bytes is null)
            return SaveResult.Failure("NorroNix couldn't write this PDF. Your file has not been changed.");

        if (!AtomicFile.TryWrite(path, bytes))
            return SaveResult.Failure("NorroNix couldn't save to that location. It may be read-only, full, or open in another program. Your file has not been changed.");

        IsModified = false;
        return SaveResult.Success(bytes.Length);
    }

    /// <summary>The file as saved cleanly, or the editable one when the clean copy doesn't open or
    /// when it changes anything. Kept as bytes rather than written.</summary>
    public (byte[]? Bytes, bool Changed) SaveCleanBytes()
    {
        var editable = SaveToBytes(incremental: true);
        if (editable is null) return (null, false);
        // If the clean copy doesn't open the same, the editable one is kept.
        if (Compactor.Compact(editable, null) is { } clean)
        {
            using var check = Open(clean).Document;
            if (check is not null
                && check.PageCount == PageCount
                && Enumerable.Range(0, Math.Min(PageCount, 50)).All(i =>
                    check.GetPageText(i)?.Text == GetPageText(i)?.Text))
                return (clean, true);
        }
        return (editable, false);
    }

    /// <inheritdoc cref="SaveCleanBytes" />
    public SaveResult SaveCleanCopy(string path)
    {
        var (bytes, changed) = SaveCleanBytes();
        if (bytes is null) return SaveResult.Failure("NorroNix couldn't write this PDF. Your file has not been changed.");
        if (!AtomicFile.TryWrite(path, bytes))
            return SaveResult.Failure("NorroNix couldn't save to that location. It may be read-only, full, or open in another program. Your file has not been changed.");
        // The saved file differs from what PDFium holds in memory, so it's reloaded to match.
        if (changed) ReplaceContents(bytes, replaceFormCache: true);
        IsModified = false;
        return SaveResult.Success(bytes.Length) with
        {
            Message = changed
                ? ""
                : "Saved, but NorroNix couldn't leave out earlier versions of this file's contents.",
        };
    }

    /// <summary>Draws the signature, seals it with the certificate and returns the signed
    /// file.</summary>
    public SigningResult SignWithCertificate(CertificateSignatureRequest request, DateTimeOffset? at = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var when = at ?? DateTimeOffset.Now;
        var certificate = request.Certificate;
        if (!certificate.HasPrivateKey)
            return SigningResult.Failure("That certificate can't sign: its private key isn't available on this computer.");
        if (when < certificate.NotBefore || when > certificate.NotAfter)
            return SigningResult.Failure($"That certificate isn't valid today. It is valid from {certificate.NotBefore:d} to {certificate.NotAfter:d}.");

        if (request.Box.IsEmpty || GetPageSize(request.PageIndex) is not (double w, double h))
            return SigningResult.Failure("Choose where on the page the signature should go.");

        var placement = WithPage(request.PageIndex, page =>
        {
            // All four corners are mapped because on a rotated page the display box's corners land
            // in different page corners; the min and max of the four give the box in page space.
            var corners = new[] { (0d, 0d), (1d, 0d), (0d, 1d), (1d, 1d) }
                .Select(c => DisplayToPage(page,
                    (w, h),
                    request.Box.Left + c.Item1 * request.Box.Width,
                    request.Box.Top + c.Item2 * request.Box.Height))
                .ToArray();
            // The rotation is put into 0 to 3 quarter turns first so a negative value still gives
            // 0, 90, 180 or 270.
            var rotation = ((fpdf_edit.FPDFPageGetRotation(page) % 4) + 4) % 4 * 90;
            return new IncrementalSigner.Placement(request.PageIndex,
                corners.Min(c => c.X), corners.Min(c => c.Y),
                corners.Max(c => c.X), corners.Max(c => c.Y),
                rotation);
        });
        if (placement is null) return SigningResult.Failure("That page couldn't be read, so it can't be signed.");

        var signerName = certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
        if (string.IsNullOrWhiteSpace(signerName)) signerName = certificate.Subject;

        // An incremental save comes first; a file that isn't signed yet may also be rewritten whole.
        var attempts = Pdfium.Run(() => _disposed ? 0 : fpdf_signature.FPDF_GetSignatureCount(_document)) > 0
            ? new[] { true }
            : new[] { true, false };

        foreach (var incremental in attempts)
        {
            var bytes = SaveToBytes(incremental: incremental);
            if (bytes is null) continue;
            try
            {
                return SigningResult.Success(IncrementalSigner.Sign(
                    bytes, placement, certificate, signerName,
                    request.Reason, request.Location, when));
            }
            catch (CosException ex) when (ex.Message == "encrypted")
            {
                return SigningResult.Failure(
                    "This PDF is password-protected. NorroNix can't sign protected PDFs yet. " +
                    "Save a copy without the password, then sign that.");
            }
            catch (CosException)
            {
                // A structure problem in one form of the saved bytes may not happen in the other,
                // so the full rewrite is tried next when it's allowed.
                continue;   // try the next way of saving the same state
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                return SigningResult.Failure("Windows couldn't sign with that certificate: " + ex.Message);
            }
        }
        return SigningResult.Failure("This PDF has an internal problem that stops NorroNix from signing it.");
    }

    /// <summary>
    /// Every signature on the file, each checked against the bytes the file was opened with.
    /// </summary>
    public IReadOnlyList<SignatureInfo> GetSignatures()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only the raw signature entries are read inside PDFium; the checking happens outside it.
        var raw = Pdfium.Run(() =>
        {
            var list = new List<(int[] Range, byte[] Contents, string Time, string Reason, string SubFilter)>();
            // At most 100 signatures are read, so a file with more shows only the first 100.
            int count = _disposed ? 0 : Math.Min(fpdf_signature.FPDF_GetSignatureCount(_document), 100);
            for (int i = 0; i < count; i++)
            {
                var signature = fpdf_signature.FPDF_GetSignatureObject(_document, i);
                if (signature is null || signature.__Instance == nint.Zero) continue;
                var (range, contents) = (ReadByteRange(signature), ReadContents(signature));
                // PDFium counts every signature field; one nobody has signed yet has neither.
                if (range.Length == 0 && contents.Length == 0) continue;
                list.Add((range, contents,
                    ReadAscii(signature, time: true), ReadReason(signature),
                    ReadAscii(signature, time: false)));
            }
            return list;
        });
        // Signatures are checked against the bytes the file was opened with, not a fresh save,
        // because a save would change the offsets the byte ranges point at.
        var file = OriginalBytes();
        return raw.Select((s, index) => Check(index, s.Range, s.Contents, s.Time, s.Reason, s.SubFilter, file)).ToList();
    }

    static SignatureInfo Check(int index, int[] range, byte[] contents, string time,
        string reason, string subFilter, byte[] file)
    {
        var signedAt = ParsePdfDate(time);
        // Two ranges, starting at the file's beginning and both inside the file.
        // Anything else is reported, not half-checked.
        if (range.Length != 4 || range[0] != 0 || range.Any(r => r < 0)
            || (long)range[2] + range[3] > file.Length || range[1] > range[2])
        {
            return new SignatureInfo(index, "Unknown", signedAt, reason, SignatureState.Invalid,
                false, "This signature's byte range is invalid, so the document can't be trusted.");
        }

        bool standard = subFilter is "adbe.pkcs7.detached" or "ETSI.CAdES.detached";
        if (!standard)
        {
            return new SignatureInfo(index, "Unknown", signedAt, reason, SignatureState.CannotCheck,
                false, $"This signature uses a format NorroNix can't check yet ({subFilter}).");
        }

        // The signed bytes are the two pieces joined: with the example range above that is 1000 +
        // 500 = 1500 bytes.
        var signed = new byte[range[1] + range[3]];
        file.AsSpan(0, range[1]).CopyTo(signed);
        file.AsSpan(range[2], range[3]).CopyTo(signed.AsSpan(range[1]));

        // The /Contents slot is zero-padded to a fixed size, so it isn't one DER value;
        // it's cut down to its first value before decoding.
        var cms = new System.Security.Cryptography.Pkcs.SignedCms(
            new System.Security.Cryptography.Pkcs.ContentInfo(signed), detached: true);
        try { cms.Decode(TrimDer(contents)); }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return new SignatureInfo(index, "Unknown", signedAt, reason, SignatureState.Invalid,
                false, "This signature is damaged.");
        }

        var signer = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0] : null;
        var certificate = signer?.Certificate;
        var name = certificate?.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
        name = name is { Length: > 0 } ? name : "Unknown signer";

        // Only the signature maths is checked here; whether the certificate chains to a trusted
        // root is checked separately, so an untrusted signer still reads as valid with a warning.
        try { cms.CheckSignature(verifySignatureOnly: true); }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return new SignatureInfo(index, name, signedAt, reason, SignatureState.Invalid,
                false, $"Signed by {name}, but the document has been altered since, or the signature doesn't match.");
        }

        bool trusted = certificate is not null && IsTrusted(certificate, signedAt);
        // When the second piece reaches the end of the file nothing was appended after signing; a
        // shorter range means later updates were added on top.
        bool unchanged = (long)range[2] + range[3] == file.Length;
        var warning = trusted ? ""
            : " The signer's certificate isn't from an authority this computer trusts, so check it's who you expect.";
        return unchanged
            ? new SignatureInfo(index, name, signedAt, reason, SignatureState.Valid,
                trusted, $"Signed by {name}. The document hasn't changed since it was signed.{warning}")
            : new SignatureInfo(index, name, signedAt, reason,
                SignatureState.ValidButChangedSince, trusted,
                $"Signed by {name}. The signed version is intact, but more was added afterwards " +
                $"(for example another signature or form entries).{warning}");
    }

    static bool IsTrusted(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
        DateTimeOffset? signedAt)
    {
        using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
        chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
        // The chain is judged at the signing time when one was read, so a certificate that has
        // expired since still counts if it was valid then. Revocation and downloads are off, so no
        // network is used.
        chain.ChainPolicy.VerificationTime = (signedAt ?? DateTimeOffset.Now).LocalDateTime;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        return chain.Build(certificate);
    }

    static byte[] TrimDer(byte[] contents)
    {
        try
        {
            System.Formats.Asn1.AsnDecoder.ReadEncodedValue(contents,
                System.Formats.Asn1.AsnEncodingRules.BER, out _, out _, out int consumed);
            // Only the first encoded value is kept; the zero padding after it would otherwise make
            // decoding fail. If the value can't be read, the bytes are passed on unchanged and
            // Decode reports the damage.
            return contents[..consumed];
        }
        catch (System.Formats.Asn1.AsnContentException) { return contents; }
    }

    static unsafe int[] ReadByteRange(FpdfSignatureT signature)
    {
        int discard = 0;
        ulong count = fpdf_signature.FPDFSignatureObjGetByteRange(signature, ref discard, 0);
        int[] range;
        // A count of zero or over 16 is treated as no range, which Check then reports as invalid;
        // this also keeps the array small before PDFium fills it.
        if (count > 16 || count == 0) return [];
        range = new int[count];
        fpdf_signature.FPDFSignatureObjGetByteRange(signature, ref range[0], count);
        return range;
    }

    static unsafe byte[] ReadContents(FpdfSignatureT signature)
    {
        ulong length = fpdf_signature.FPDFSignatureObjGetContents(signature, IntPtr.Zero, 0);
        // An empty slot, or one over a megabyte (far past any real signature), gives no bytes,
        // which Check then reports as a damaged signature.
        if (length is 0 or > 1 << 20) return [];
        var contents = new byte[length];
        fixed (byte* p = contents)
            fpdf_signature.FPDFSignatureObjGetContents(signature, (IntPtr)p, length);
        return contents;
    }

    static unsafe string ReadAscii(FpdfSignatureT signature, bool time)
    {
        ulong length = time
            ? fpdf_signature.FPDFSignatureObjGetTime(signature, (sbyte*)null, 0)
            : fpdf_signature.FPDFSignatureObjGetSubFilter(signature, (sbyte*)null, 0);
        // An empty or oversized string comes back as "", so a missing time parses as no date and a
        // missing subfilter is reported as a format that can't be checked.
        if (length is 0 or > 1000)
            return "";
        var buffer = new byte[length];
        fixed (byte* p = buffer)
        {
            if (!time) fpdf_signature.FPDFSignatureObjGetSubFilter(signature, (sbyte*)p, length);
            else fpdf_signature.FPDFSignatureObjGetTime(signature, (sbyte*)p, length);
        }
        // The length PDFium reports includes the closing zero, which is trimmed off here.
        return System.Text.Encoding.ASCII.GetString(buffer).TrimEnd('\0');
    }
}
