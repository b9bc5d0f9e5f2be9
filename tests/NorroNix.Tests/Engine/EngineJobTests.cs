/*
 * Checks PdfDocument's reading side and the two calls that produce new files. It covers opening by
 * path or bytes and the password outcomes, rendering to pixels, text and search, bookmarks, notes
 * and form fields, a certificate signature, and saving to a path and to bytes. Each test opens a
 * fresh document from TestPdf bytes and disposes it before the test ends.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NorroNix.Engine;

namespace NorroNix.Tests.Engine;

public sealed class EngineJobTests
{
    /// <summary>
    /// Fails the test with the open result's message; the password is passed on, and it is null for
    /// an unlocked file.
    /// </summary>
    private static PdfDocument OpenBytes(byte[] pdf, string? password = null)
    {
        var result = PdfDocument.Open(pdf, password);
        Assert.True(result.Succeeded, result.Message);
        return result.Document;
    }

    [Fact]
    public void OpensFromPathAndBytesAndChecksPasswords()
    {
        var pdf = TestPdf.Pages("Hello world", "Second page");
        // TestPdf.Write puts the bytes in a new temporary folder and returns the file path.
        using (var fromPath = PdfDocument.Open(TestPdf.Write(pdf)).Document)
            Assert.Equal(2, fromPath.PageCount);

        byte[] locked;
        using (var plain = OpenBytes(pdf))
        {
            // ProtectedCopy leaves plain unlocked and returns the locked bytes, with error null on
            // success.
            var (bytes, error) = plain.ProtectedCopy("s3cret");
            Assert.Null(error);
            locked = bytes;
        }

        // Without a password the locked copy reports NeedsPassword; a wrong password reports
        // WrongPassword and says so in the message.
        Assert.Equal(OpenStatus.NeedsPassword, PdfDocument.Open(locked).Status);
        var wrong = PdfDocument.Open(locked, "nope");
        Assert.Equal(OpenStatus.WrongPassword, wrong.Status);
        Assert.Contains("password isn't right", wrong.Message);
        using (var right = OpenBytes(locked, "s3cret"))
            Assert.Contains("Hello world", right.GetPageText(0).Text);

        // Bytes that are not a PDF fail with a non-empty message; the exact status is not checked.
        var junk = PdfDocument.Open("not a pdf at all"u8.ToArray());
        Assert.False(junk.Succeeded);
        Assert.NotEmpty(junk.Message);
        Assert.Equal(OpenStatus.FileNotFound, PdfDocument.Open("/no/such/file.pdf").Status);
    }

    [Fact]
    public void RendersPageToPixelsOfTheAskedSize()
    {
        using var document = OpenBytes(TestPdf.Pages("Hello world"));
        // 306 is the asked pixel width, and the height follows the page's shape: 792 × 306 / 612 =
        // 396.
        var page = document.RenderPage(0, 306)!;

        Assert.Equal(306, page.Width);
        Assert.Equal(396, page.Height);
        // Rows may carry padding, so pixels are found through Stride and not Width × 4.
        Assert.True(page.Stride >= page.Width * 4);
        // White paper with black words: both kinds of pixel are present.
        var values = Enumerable.Range(0, page.Height).SelectMany(y =>
            Enumerable.Range(0, page.Width).Select(x => page.Pixels[y * page.Stride + x * 4])).ToHashSet();
        // Only the first byte of each pixel is gathered: white paper gives 255, and black type
        // gives values under 100.
        Assert.Contains((byte)255, values);
        Assert.Contains(values, v => v < 100);
    }

    [Fact]
    public void ReadsPageTextAndFindsWords()
    {
        using var document = OpenBytes(TestPdf.Pages("Hello world\nhello again", "Nothing here"));

        Assert.Contains("Hello world", document.GetPageText(0).Text);
        Assert.Contains("Nothing here", document.GetPageText(1).Text);
        // Find ignores case by default, so Hello and hello both match, and both are on page 0.
        var any = document.Find("hello");
        Assert.Equal(2, any.Count);
        Assert.All(any, m => Assert.Equal(0, m.PageIndex));
        // With matchCase only the capitalised Hello at the page's first character is left.
        var exact = Assert.Single(document.Find("Hello", matchCase: true));
        Assert.Equal(0, exact.StartChar);
        Assert.NotEmpty(exact.Rects);
    }

    [Fact]
    public void ReadsBookmarksCommentsAndFields()
    {
        // Objects are numbered 1 catalog, 2 page tree, 3 font, 4 and 5 for the first page and 6
        // and 7 for the second. The extras are therefore 8 the outline root, 9 the bookmark, 10 a
        // text note, and 11 a widget that is both the first page's annotation and the form's only
        // field.
        var pdf = TestPdf.Pages(["First", "Second"],
            catalog: "/Outlines 8 0 R /AcroForm << /Fields [11 0 R] >>",
            page: "/Annots [10 0 R 11 0 R]",
            "<< /Type /Outlines /First 9 0 R /Last 9 0 R /Count 1 >>",
            "<< /Title (Chapter two) /Parent 8 0 R /Dest [6 0 R /Fit] >>",
            "<< /Type /Annot /Subtype /Text /Rect [100 100 120 120] /Contents (Check this) /T (Ann) >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /V (Ada) /Rect [300 600 500 630] >>");
        using var document = OpenBytes(pdf);

        var bookmark = Assert.Single(document.GetBookmarks());
        Assert.Equal("Chapter two", bookmark.Title);
        // The bookmark's destination is object 6, the second page, which reads back as zero-based
        // page 1.
        Assert.Equal(1, bookmark.Page);
        // Filtered by text so only the note whose Contents is Check this is taken; its /T gives
        // the author.
        var comment = Assert.Single(document.GetComments(0), c => c.Text == "Check this");
        Assert.Equal("Ann", comment.Author);
        var field = Assert.Single(document.GetFormFields(), f => f.Name == "name");
        // /FT /Tx reads as a text field, and /V gives its value.
        Assert.Equal(FormFieldKind.Text, field.Kind);
        Assert.Equal("Ada", field.Value);
    }

    [Fact]
    public void ReportsSignatures()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Ada Lovelace", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Self-signed and valid from a day ago to thirty days ahead, so it is current when
        // signing.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        using var document = OpenBytes(TestPdf.Pages("Sign here"));
        Assert.Empty(document.GetSignatures());

        // Page 0, the signature's box, the certificate, a reason and a location.
        var signed = document.SignWithCertificate(new CertificateSignatureRequest(
            0, new PageRect(0.1, 0.7, 0.5, 0.8), certificate, "Approved", "London"));
        Assert.True(signed.Succeeded, signed.Message);

        // The signed file comes back as bytes in the result, and those bytes are reopened to read
        // the signature.
        using var reopened = OpenBytes(signed.SignedPdf!);
        var signature = Assert.Single(reopened.GetSignatures());
        Assert.Equal("Ada Lovelace", signature.SignerName);
        Assert.Equal("Approved", signature.Reason);
        // Nothing changed after signing, so the state must not report a change.
        Assert.NotEqual(SignatureState.ValidButChangedSince, signature.State);
    }

    [Fact]
    public void SavedFileReopensWithSamePagesAndText()
    {
        // A new temporary folder for each run.
        var folder = Directory.CreateTempSubdirectory("norronix").FullName;
        using var document = OpenBytes(TestPdf.Pages("Alpha", "Beta", "Gamma"));
        var path = Path.Combine(folder, "saved.pdf");

        Assert.True(document.Save(path).Succeeded);
        var bytes = document.SaveToBytes()!;

        // The file written to the path and the bytes from SaveToBytes must both reopen with three
        // pages and the last page's text.
        foreach (var copy in new[] { File.ReadAllBytes(path), bytes })
        {
            using var reopened = OpenBytes(copy);
            Assert.Equal(3, reopened.PageCount);
            Assert.Contains("Gamma", reopened.GetPageText(2).Text);
        }
    }
}
