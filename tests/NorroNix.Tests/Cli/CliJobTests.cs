/*
 * Exercises the command-line tool end to end, mostly in process through Cli.Run and, for exit
 * codes and the MCP server, as a separate dotnet process. Each test builds small PDFs with
 * TestPdf, writes them into a temporary folder owned by the test instance through Input, and names
 * results through Output. It then checks either the JSON the command printed or the written file,
 * reopened with PdfDocument or scanned as raw bytes. The extern alias reaches the app's
 * Imaging.Jpeg, used to make picture-only PDFs. One test swaps the static PdfTools.License and
 * puts it back, so that state is shared with anything else that runs at the same time.
 */
extern alias cli;

using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using NorroNix.Cli;
using NorroNix.Engine;
using NorroNix.Licensing;

namespace NorroNix.Tests.Cli;

/// <summary>
/// xUnit does not run tests in the same collection in parallel, which keeps the swapped
/// PdfTools.License in the licence test away from the other tests in this collection.
/// </summary>
[Collection("Environment")]
public sealed class CliJobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and its fixed
    /// file names can't clash with another test's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("norronix-cli").FullName;

    /// <summary>
    /// Five pages. The first holds two lines, which the find, redact and paragraph tests depend on,
    /// and "Page five" marks the end of the document.
    /// </summary>
    private static readonly byte[] Words = TestPdf.Pages(
        "Hello world\nThe secret code is 1234", "Page two", "Page three", "Page four", "Page five");

    /// <summary>A text field, a check box, a radio group of two and a combo box, with a comment.</summary>
    internal static byte[] Form() => TestPdf.Pages(["Application form"],
        catalog: "/AcroForm << /Fields [6 0 R 7 0 R 8 0 R 11 0 R] /DA (/Helv 12 Tf 0 g) /DR << /Font << /Helv 3 0 R >> >> >>",
        page: "/Annots [6 0 R 7 0 R 9 0 R 10 0 R 11 0 R 14 0 R]",
        "<< /Type /Annot /Subtype /Widget /FT /Tx /Ff 4096 /T (name) /V () /Rect [100 600 400 630] /DA (/Helv 12 Tf 0 g) /F 4 /P 4 0 R >>",
        "<< /Type /Annot /Subtype /Widget /FT /Btn /T (agree) /V /Off /AS /Off /Rect [100 550 120 570] /F 4 /P 4 0 R /AP << /N << /Yes 12 0 R /Off 13 0 R >> >> >>",
        "<< /FT /Btn /Ff 49152 /T (size) /V /Off /Kids [9 0 R 10 0 R] >>",
        "<< /Type /Annot /Subtype /Widget /Parent 8 0 R /AS /Off /Rect [100 500 120 520] /F 4 /P 4 0 R /AP << /N << /Small 12 0 R /Off 13 0 R >> >> >>",
        "<< /Type /Annot /Subtype /Widget /Parent 8 0 R /AS /Off /Rect [150 500 170 520] /F 4 /P 4 0 R /AP << /N << /Large 12 0 R /Off 13 0 R >> >> >>",
        "<< /Type /Annot /Subtype /Widget /FT /Ch /Ff 131072 /T (colour) /Opt [(Red) (Green) (Blue)] /V (Red) /Rect [100 400 300 430] /DA (/Helv 12 Tf 0 g) /F 4 /P 4 0 R >>",
        "<< /Type /XObject /Subtype /Form /BBox [0 0 20 20] /Length 15 >>\nstream\n0 0 20 20 re f\nendstream",
        "<< /Type /XObject /Subtype /Form /BBox [0 0 20 20] /Length 0 >>\nstream\n\nendstream",
        "<< /Type /Annot /Subtype /Text /Rect [400 700 420 720] /Contents (Please sign) /T (Grace) /M (D:20260301120000Z) >>");

    /// <summary>
    /// Writes the bytes under the given name and returns the path. A second call with the same name
    /// overwrites the file, so tests that need two inputs pass distinct names.
    /// </summary>
    private string Input(byte[] pdf, string name = "in.pdf")
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, pdf);
        return path;
    }

    /// <summary>
    /// Builds a path only and creates nothing, so a test can tell whether a command wrote the file.
    /// </summary>
    private string Output(string name = "out.pdf") => Path.Combine(_folder, name);

    /// <summary>
    /// Runs the command in process and parses everything it printed as one JSON document. Anything
    /// but exit code 0 fails the assertion, and refused commands throw PdfTools.ToolException
    /// instead of returning. Non-zero exit codes are therefore tested through Program.
    /// </summary>
    private static JsonElement Run(params string[] args)
    {
        var output = new StringWriter();
        Assert.Equal(0, NorroNix.Cli.Cli.Run(args, output));
        return JsonDocument.Parse(output.ToString()).RootElement;
    }

    /// <summary>
    /// Page texts are joined with "\n", but a page's own text can still contain "\r\n". The extract
    /// test expects "Page three\nHello world\r\nThe secret code is 1234" for that reason.
    /// </summary>
    private static string Text(string pdf, string? password = null)
    {
        using var document = PdfDocument.Open(pdf, password).Document;
        return string.Join("\n", Enumerable.Range(0, document.PageCount).Select(i => document.GetPageText(i).Text));
    }

    [Fact]
    public void Info()
    {
        // Form() yields five field entries: one per widget, so the two radio buttons count
        // separately. The page is US Letter, 612 by 792 points.
        var info = Run("info", Input(Form()));
        Assert.Equal(1, info.GetProperty("pages").GetInt32());
        Assert.Equal(5, info.GetProperty("formFields").GetInt32());
        Assert.StartsWith("612 x 792 points", info.GetProperty("firstPageSize").GetString());
    }

    [Fact]
    public void TextOfAllPagesAndOfAPageList()
    {
        var input = Input(Words);
        Assert.Equal(5, Run("text", input).GetProperty("pages").GetArrayLength());
        // Page lists are 1-based and ranges include both ends, so "1,3-5" selects pages 1, 3, 4
        // and 5, and some[0] is page 1.
        var some = Run("text", input, "1,3-5").GetProperty("pages").EnumerateArray().ToList();
        Assert.Equal([1, 3, 4, 5], some.Select(p => p.GetProperty("page").GetInt32()));
        Assert.Contains("secret code", some[0].GetProperty("text").GetString());
    }

    [Fact]
    public void Find()
    {
        // Both words sit on page 1, which gives a single match. The context puts a space where the
        // page text breaks its line after "Hello world".
        var match = Assert.Single(Run("find", Input(Words), "secret", "code").EnumerateArray());
        Assert.Equal(1, match.GetProperty("page").GetInt32());
        Assert.Equal("Hello world The secret code is 1234", match.GetProperty("context").GetString());
    }

    [Fact]
    public void FieldsAndComments()
    {
        var input = Input(Form());
        var fields = Run("fields", input).EnumerateArray().ToList();
        // The radio group "size" appears once for each widget, Small and then Large, which is why
        // index 4 is the combo box.
        Assert.Equal(["name", "agree", "size", "size", "colour"], fields.Select(f => f.GetProperty("name").GetString()));
        Assert.Equal(["Red", "Green", "Blue"], fields[4].GetProperty("options").EnumerateArray().Select(o => o.GetString()));
        var comment = Assert.Single(Run("comments", input).EnumerateArray());
        Assert.Equal("Please sign", comment.GetProperty("text").GetString());
        Assert.Equal("Grace", comment.GetProperty("author").GetString());
    }

    [Fact]
    public void Fill()
    {
        var output = Output();
        // Each argument is name=value. The name field has /Ff 4096, the multiline flag, so it can
        // take a value with a newline. "agree=yes" turns on the box whose on state is /Yes, and
        // "size=Large" picks the second radio widget.
        var done = Run("fill", Input(Form()), output, "name=1 High Street\nSpringfield", "agree=yes", "size=Large", "colour=Blue");
        Assert.All(done.GetProperty("fields").EnumerateArray(), f => Assert.True(f.GetProperty("done").GetBoolean()));

        using var filled = PdfDocument.Open(output).Document;
        var fields = filled.GetFormFields();
        // The stored line break may differ from "\n", so it is normalised before comparing.
        Assert.Equal("1 High Street\nSpringfield", fields[0].Value.ReplaceLineEndings("\n"));
        Assert.True(fields[1].IsChecked);
        Assert.False(fields[2].IsChecked);
        Assert.True(fields[3].IsChecked);
        Assert.Equal("Blue", fields[4].Value);
    }

    [Fact]
    public void Word()
    {
        // A bold heading, an italic line and a plain one, each in its own font.
        const string content = "BT /B 24 Tf 72 720 Td (Annual report) Tj ET BT /I 12 Tf 72 660 Td (Draft for review) Tj ET BT /R 12 Tf 72 600 Td (Plain words) Tj ET";
        var styled = TestPdf.Build([
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /B 5 0 R /I 6 0 R /R 7 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Oblique >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"]);
        var output = Output("out.docx");
        Run("word", Input(styled), output);
        using var zip = ZipFile.OpenRead(output);
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        var paragraphs = reader.ReadToEnd().Split("<w:p>");
        // Finds the one paragraph holding the text and returns whichever of the bold and italic
        // tags it contains. The expected triple means bold only, italic only, then neither.
        string Look(string text) => string.Concat(new[] { "<w:b/>", "<w:i/>" }.Where(paragraphs.Single(p => p.Contains(text)).Contains));
        Assert.Equal(("<w:b/>", "<w:i/>", ""), (Look("Annual report"), Look("Draft for review"), Look("Plain words")));
    }

    [Fact]
    public void ArchiveCopyIsPdfA2b()
    {
        // A PDF with a password gives a copy without one.
        var (locked, output) = (Output("locked.pdf"), Output());
        // A locked input, opened with --password, checks that the archive copy comes out without a
        // password: Text reads it with none.
        Run("protect", Input(Words), locked, "pw");
        Assert.Contains("PDF/A-2b", Run("archive", locked, output, "--password", "pw").GetProperty("message").GetString());
        // The identification is found by searching the raw file, so the check relies on the
        // metadata being stored uncompressed.
        var xmp = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(output));
        Assert.Contains("<pdfaid:part>2</pdfaid:part>", xmp);
        Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", xmp);
        Assert.Contains("Page five", Text(output));

        // A check box whose mark is three dingbats on two lines, over a picture whose rows are
        // predicted per RGB pixel (LZW, which an archive holds decoded).
        const string mark = "q 20 0 0 20 40 10 cm /Im Do Q BT /ZaDb 12 Tf 14 TL 2 24 Td (44) Tj T* (4) Tj ET";
        // In the check box's appearance, "44" is shown and then T* moves down by the leading of 14
        // to show "4". The picture is a 2 by 2 RGB image with PNG prediction (Predictor 15), where
        // Colors 3 and Columns 2 match its pixels.
        var marked = TestPdf.Pages(["Check"], catalog: "/AcroForm << /Fields [6 0 R] >>", page: "/Annots [6 0 R]",
            "<< /Type /Annot /Subtype /Widget /FT /Btn /T (ok) /V /Yes /AS /Yes /Rect [100 500 160 540] /F 4 /P 4 0 R /AP << /N << /Yes 7 0 R >> >> >>",
            $"<< /Subtype /Form /BBox [0 0 60 40] /Resources << /Font << /ZaDb 8 0 R >> /XObject << /Im 9 0 R >> >> /Length {mark.Length} >>\nstream\n{mark}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /ZapfDingbats >>",
            "<< /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter [/ASCIIHexDecode /LZWDecode] "
            + "/DecodeParms [null << /Predictor 15 /Colors 3 /Columns 2 >>] /Length 37 >>\nstream\n80005FE0000005FE000080000FF7FBFC0101>\nendstream");
        Run("archive", Input(marked, "marked.pdf"), Output("marked-a.pdf"));
        // The content of the archived copy may be compressed, so it is inflated before searching
        // for the drawing operators.
        var drawn = System.Text.Encoding.Latin1.GetString(PlainContent(Output("marked-a.pdf")));
        // In the archived copy each glyph is drawn under a 12-unit matrix, matching the font size,
        // at its own origin. The second glyph sits at 12.152, which is the start x of 2 plus one
        // glyph advance of 10.152 at 12 points.
        Assert.Contains("q 12 0 0 12 12.152 24 cm", drawn); // one check mark's width after the first
        // The glyph on the next line starts at x 2 again, and at y 24 minus the leading of 14,
        // which is 10.
        Assert.Contains("q 12 0 0 12 2 10 cm", drawn);      // and one leading below it
        // A form packed with LZW whose font is written inline: the font gets a stand-in and the form is repacked.
        var packed = TestPdf.Build(["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /XObject << /X1 5 0 R >> >> /Contents 4 0 R >>",
            "<< /Length 6 >>\nstream\n/X1 Do\nendstream",
            "<< /Subtype /Form /BBox [0 0 612 792] /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> "
            + "/Filter [/ASCIIHexDecode /LZWDecode] /Length 101 >>\nstream\n"
            + "80108A820179186220190D04054330806E32100DC603010150C82014140C26335994C820331BCE46D14880A86A10114A9010>\nendstream"]);
        // The output name holds a space and parentheses, passed as one argument.
        Run("archive", Input(packed, "packed.pdf"), Output("packed (archive).pdf"));
        Assert.Contains("Packed form", Text(Output("packed (archive).pdf")));
    }

    [Fact]
    public void CompressAtEachLevel()
    {
        // One page holding a large picture (375 dpi on Letter) saved at high quality.
        const int side = 3000;
        // RGBA pixels with alpha always 255. The colour bytes follow x times y divided by 97, plus
        // i mod 7, wrapping at 256 when cast to byte, so the JPEG has detail to lose. 3000 pixels
        // across 8.5 inches is about 353 dpi, and 3000 down 11 inches is about 273.
        var pixels = new byte[side * side * 4];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i % 4 == 3 ? 255 : (i / 4 % side) * (i / 4 / side) / 97 + i % 7);
        var picture = new RenderedPage(0, side, side, side * 4, pixels);
        var (pdf, error) = PdfDocument.FromPictures(
            [new PictureSource(cli::NorroNix.App.Imaging.Jpeg(picture, false, 98)!, picture)], PicturePageSize.Letter);
        Assert.Null(error);
        var input = Input(pdf!);

        var sizes = new List<long>();
        foreach (var level in new[] { "smallest", "standard", "high" })
        {
            var result = Run("compress", input, Output(level + ".pdf"), level);
            Assert.Contains("% smaller", result.GetProperty("message").GetString());
            sizes.Add(result.GetProperty("bytes").GetInt64());
        }
        // Each level must be strictly smaller than the next one up, and even "high" must be
        // smaller than the original.
        Assert.True(sizes[0] < sizes[1] && sizes[1] < sizes[2] && sizes[2] < pdf!.Length);

        // On a small page (192 points, so 256 pixels at 96 dpi) a picture still keeps 300 a side.
        var small = new RenderedPage(0, 400, 400, 1600, pixels[..640_000]);
        (pdf, _) = PdfDocument.FromPictures(
            [new PictureSource(cli::NorroNix.App.Imaging.Jpeg(small, false, 98)!, small)], PicturePageSize.SameAsPicture);
        Run("compress", Input(pdf!, "small.pdf"), Output("small-out.pdf"), "smallest");
        Assert.Contains("/Width 300", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Output("small-out.pdf"))));

        // A hybrid file: its table gives the font as free, the stream its /XRefStm names has it
        // in an object stream.
        const string font = "3 0 << /Type /Font /Subtype /Type1 /BaseFont /Courier >>";
        // The object stream holds one object. Its header "3 0 " is 4 characters, hence /First 4.
        // The xref stream has one-byte fields for object 3 only. Its entry 2, 6, 0 means
        // compressed, in object stream 6, at index 0.
        var hybrid = System.Text.Encoding.Latin1.GetString(TestPdf.Pages(["Hybrid"], "", "",
            $"<< /Type /ObjStm /N 1 /First 4 /Length {font.Length} >>\nstream\n{font}\nendstream",
            "<< /Type /XRef /W [1 1 1] /Index [3 1] /Size 8 /Length 3 >>\nstream\n\u0002\u0006\u0000\nendstream"));
        // The classic table's entry for object 3 is found by its 10-digit offset and marked free,
        // and the trailer gains /XRefStm pointing at object 7. The Courier font can then only be
        // found through the xref stream, which the final assertion checks.
        hybrid = hybrid.Replace($"{hybrid.IndexOf("3 0 obj"):D10} 00000 n", "0000000000 00000 f")
            .Replace("/Root 1 0 R >>", $"/Root 1 0 R /XRefStm {hybrid.IndexOf("7 0 obj")} >>");
        Run("compress", Input(System.Text.Encoding.Latin1.GetBytes(hybrid), "hybrid.pdf"), Output("hybrid-out.pdf"));
        Assert.Contains("/Courier", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Output("hybrid-out.pdf"))));
    }

    [Fact]
    public void ProtectAndOpenWithPassword()
    {
        var output = Output();
        // The password contains a space and is passed as one argument.
        Run("protect", Input(Words), output, "n3w pass");

        // Opening without a password must report NeedsPassword rather than fail.
        Assert.Equal(OpenStatus.NeedsPassword, PdfDocument.Open(output).Status);
        var text = Run("text", output, "1", "--password", "n3w pass");
        Assert.Contains("Hello world", text.GetProperty("pages")[0].GetProperty("text").GetString());
    }

    [Fact]
    public void RedactRemovesTheWords()
    {
        var output = Output();
        var result = Run("redact", Input(Words), output, "secret", "1234");

        // Each of the two words is found once on page 1, giving 2 places.
        Assert.Equal(2, result.GetProperty("places").GetInt32());
        Assert.DoesNotContain("secret", Text(output));
        Assert.Contains("Page two", Text(output));
        // Not just covered: the words are gone from the file's content too.
        using var document = PdfDocument.Open(output).Document;
        Assert.Empty(document.Find("1234"));
        Assert.DoesNotContain("secret", System.Text.Encoding.Latin1.GetString(PlainContent(output)));

        // A field with a widget on a blacked-out page and one on a kept page loses the words too.
        var form = TestPdf.Pages(["Page one", "The secret code"], catalog: "/AcroForm << /Fields [8 0 R] >>", page: "/Annots [9 0 R]",
            "<< /FT /Tx /T (code) /V (secret) /Kids [9 0 R 10 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /Parent 8 0 R /Rect [300 600 500 630] /P 4 0 R >>",
            "<< /Type /Annot /Subtype /Widget /Parent 8 0 R /Rect [300 600 500 630] /P 6 0 R >>");
        Run("redact", Input(form, "form.pdf"), Output("form-out.pdf"), "secret");
        // The value is replaced letter by letter, so the six letters of "secret" become "XXXXXX".
        Assert.Equal("XXXXXX", Assert.Single(Run("fields", Output("form-out.pdf")).EnumerateArray()).GetProperty("value").GetString());
    }

    /// <summary>
    /// Returns the file's bytes followed by every stream zlib can inflate. A search on the result
    /// therefore covers compressed content as well as plain content.
    /// </summary>
    private static byte[] PlainContent(string pdf)
    {
        // Every stream inflated where it can be, so words can't hide in compressed content.
        var bytes = File.ReadAllBytes(pdf);
        var all = new MemoryStream();
        all.Write(bytes);
        var text = System.Text.Encoding.Latin1.GetString(bytes);
        // Only a stream keyword followed by a bare LF is found. "endstream\n" matches too, and
        // what follows it fails to inflate and is skipped.
        for (int at = text.IndexOf("stream\n", StringComparison.Ordinal); at >= 0; at = text.IndexOf("stream\n", at + 7, StringComparison.Ordinal))
        {
            try
            {
                // Decoding starts right after the 7 characters of "stream\n" and may run on to the
                // end of the file.
                using var z = new ZLibStream(new MemoryStream(bytes, at + 7, bytes.Length - at - 7), CompressionMode.Decompress);
                var buffer = new byte[1 << 16];
                int n;
                while ((n = z.Read(buffer)) > 0) all.Write(buffer, 0, n);
            }
            catch (InvalidDataException) { }
        }
        return all.ToArray();
    }

    [Fact]
    public void ParagraphsAndEdit()
    {
        var input = Input(Words);
        // The two lines of page 1 form a single paragraph.
        var paragraph = Assert.Single(Run("paragraphs", input, "1").EnumerateArray());
        Assert.True(paragraph.GetProperty("canEdit").GetBoolean());
        Assert.Equal(2, paragraph.GetProperty("lines").GetInt32());

        var output = Output();
        // The arguments are page 1, paragraph index 0, and then the new words, which end up
        // separated by a space.
        Run("edit", input, output, "1", "0", "Goodbye", "world");
        Assert.Equal("Goodbye world", Run("paragraphs", output, "1")[0].GetProperty("text").GetString());
    }

    [Fact]
    public void RotateDeleteExtractAndCombine()
    {
        var input = Input(Words);
        // Turning page 1 by 90 degrees swaps its reported size to 792 by 612.
        Run("rotate", input, Output("turned.pdf"), "1,2", "90");
        Assert.StartsWith("792 x 612", Run("info", Output("turned.pdf")).GetProperty("firstPageSize").GetString());

        // Deleting 2-3 leaves pages 1, 4 and 5. Page 1 keeps its own "\r\n".
        Run("delete", input, Output("fewer.pdf"), "2-3");
        Assert.Equal(["Hello world\r\nThe secret code is 1234", "Page four", "Page five"],
            Run("text", Output("fewer.pdf")).GetProperty("pages").EnumerateArray().Select(p => p.GetProperty("text").GetString()));

        // Extracted pages keep the order given, so page 3 comes before page 1.
        Run("extract", input, Output("two.pdf"), "3,1");
        Assert.Equal("Page three\nHello world\r\nThe secret code is 1234", Text(Output("two.pdf")));

        // The output path comes first, then the inputs. Two pages plus one gives 3, and the form's
        // five fields survive the merge.
        var combined = Run("combine", Output("all.pdf"), Output("two.pdf"), Input(Form(), "form.pdf"));
        Assert.Contains("(3 pages)", combined.GetProperty("message").GetString());
        Assert.Equal(5, Run("info", Output("all.pdf")).GetProperty("formFields").GetInt32());
    }

    [Fact]
    public void OutputIsReplacedOnlyWithOverwrite()
    {
        var input = Input(Words);
        var output = Output();
        File.WriteAllText(output, "keep me");

        // A refused overwrite throws, and the existing file keeps its content.
        var refused = Assert.Throws<PdfTools.ToolException>(() => Run("delete", input, output, "1"));
        Assert.Contains("already exists", refused.Message);
        Assert.Equal("keep me", File.ReadAllText(output));

        Run("delete", input, output, "1", "--overwrite");
        // With --overwrite, one page is deleted from five, leaving 4.
        Assert.Equal(4, PdfDocument.Open(output).Document.PageCount);
    }

    [Fact]
    public void ReadOnlyLicenceRefusesChangesButNotReading()
    {
        // The delegate is saved so the finally block can restore it for the rest of the
        // collection.
        var before = PdfTools.License;
        var today = DateOnly.FromDateTime(DateTime.Now);
        // With this status, changing commands throw a message mentioning "Reading tools" while
        // info still works.
        PdfTools.License = () => LicenseStatus.Evaluate(new OrganizationInfo(OrganizationKind.Domain, "ACME"), null, null, today, today.AddDays(-31));
        try
        {
            var input = Input(Words);
            var refused = Assert.Throws<PdfTools.ToolException>(() => Run("delete", input, Output(), "1"));
            Assert.Contains("Reading tools", refused.Message);
            // A refused change writes no output file.
            Assert.False(File.Exists(Output()));
            Assert.Equal(5, Run("info", input).GetProperty("pages").GetInt32());
        }
        finally
        {
            PdfTools.License = before;
        }
    }

    /// <summary>
    /// Starts norronix-cli.dll from the test output folder with all three streams redirected, and
    /// returns the exit code, standard output and standard error.
    /// </summary>
    private static (int Exit, string Out, string Error) Program(string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "norronix-cli.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        // Standard error is drained in the background, so a full error pipe can't block the child
        // while the test reads standard output.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Flush();
        // A server answers while its input is open: the replies to the requests (lines with an
        // id) are read before the input is closed.
        var output = new System.Text.StringBuilder();
        // Only lines with an "id" are requests that get a reply; notifications get none. If there
        // are no such lines, standard input is closed at once.
        for (int replies = input.Split('\n').Count(l => l.Contains("\"id\"")); replies > 0 && process.StandardOutput.ReadLine() is { } line; replies--)
            output.AppendLine(line);
        process.StandardInput.Close();
        // After the input closes, whatever else the process prints is collected before waiting up
        // to 60 seconds for it to exit.
        output.Append(process.StandardOutput.ReadToEnd());
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output.ToString(), error.Result);
    }

    [Fact]
    public void WrongArgumentsAndBadRangesExitWithTheirCodes()
    {
        // Wrong arguments exit with 2 and print usage to standard error. A range that runs
        // backwards, like "5-3", exits with 1.
        var usage = Program("", "rotate", "only-one.pdf");
        Assert.Equal(2, usage.Exit);
        Assert.Contains("norronix-cli combine", usage.Error);

        var range = Program("", "text", Input(Words), "5-3");
        Assert.Equal(1, range.Exit);
        Assert.Contains("\"5-3\" isn't a page range", range.Error);
    }

    [Fact]
    public void McpServerOverStdio()
    {
        var missing = Path.Combine(_folder, "missing.pdf");
        // Requests are one per line, with a closing newline so the last one ends too. The
        // notification between them has no id.
        var requests = string.Join("\n",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 3, method = "tools/call", @params = new { name = "pdf_info", arguments = new { path = Input(Words) } } }),
            JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 4, method = "tools/call", @params = new { name = "pdf_info", arguments = new { path = missing } } })) + "\n";

        var (_, output, _) = Program(requests, "mcp");
        // Every output line must be a reply carrying an id and a result, otherwise the parse or
        // ToDictionary throws.
        var replies = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement).ToDictionary(r => r.GetProperty("id").GetInt32(), r => r.GetProperty("result"));

        Assert.Equal("NorroNix", replies[1].GetProperty("serverInfo").GetProperty("name").GetString());
        var tools = replies[2].GetProperty("tools").EnumerateArray().ToList();
        Assert.Equal(17, tools.Count);
        var combine = tools.Single(t => t.GetProperty("name").GetString() == "pdf_combine");
        Assert.True(combine.GetProperty("inputSchema").GetProperty("properties").TryGetProperty("paths", out _));
        // A tool's result is JSON text inside the first content item, so it is parsed a second
        // time.
        var info = JsonDocument.Parse(replies[3].GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;
        Assert.Equal(5, info.GetProperty("pages").GetInt32());
        // A missing file comes back as a tool result with isError, not as a JSON-RPC error;
        // otherwise the lookup of "result" above would have failed.
        Assert.True(replies[4].GetProperty("isError").GetBoolean());
        Assert.Contains("That file couldn't be found", replies[4].GetProperty("content")[0].GetProperty("text").GetString());
    }
}
